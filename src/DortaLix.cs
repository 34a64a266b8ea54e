using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;

namespace DortaLix {
	#region private classes

	// Holds the information about the installed application.
	// If an application was not installed, both fields will be
	// null.
	internal sealed class InstalledAppInformation {

		// The installed app version (not always present)
		internal String Version {
			get;
			set;
		}

		// The full path to the Uninstaller executable app (e.g. C:\Windows\System32\msiexec.exe)
		internal String UninstallApp {
			get;
			set;
		}

		// The parameters to the above uninstaller program
		internal string UninstallParms {
			get;
			set;
		}
	}

	#endregion

	internal static class Uninstaller {

		internal static List<String> AppsToUninstall;

		// The registry key which holds the Windows app uninstall strings.
		// This one is the native registry view
		internal const string REGISTRY_KEY_UNINSTALL =
		  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

		// The registry alt key which holds the Windows app uninstall strings.
		// This one is for 32-bit apps on a 64-bit OS
		internal const string REGISTRY_KEY_UNINSTALL_ALT =
				@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

		// The registry key value that displays the application name.
		// UNICODE encoded.
		internal const string REGISTRY_KEY_DISPLAYNAME = "DisplayName";

		//The registry value to retreive the version of the currently installed app
		internal const string DisplayVersion = "DisplayVersion";

		// The uninstallation string registry key value. This is the app and
		// its parameters only
		internal const string UninstallString = "UninstallString";

		// Extra parameters to use in the uninstallation process
		internal const string UninstallExtraParameters =
		" /qn /norestart";

		internal const string UninstallExeLocation = @"C:\Windows\System32\";

		// Returns the installed app information for the passed uninstall
		// program name. If the app is found the UninstallApp and
		// UninstallParms members will contain the uninstall app
		// name and arguments. If not found null is returned
		private static InstalledAppInformation GetAppInfo(
			String UninstallAppName, String uninstallRegKey)
		{
			// Stays null unless a DisplayName matches exactly, ignoring case. An exception after a
			// match still returns the partly filled info.
			InstalledAppInformation info = null;
			RegistryKey regKey = null;
			RegistryKey subKey = null;
			// displayVersion registry value entry
			string strTemp = null;
			// registry UninstallString value entry
			string strUninstall = null;
			string[] split;

			try {
				// Open the uninstall key branch for this machine. No write access required.
				// If the key does not exist throw and return null to indicate that the
				// app is not installed on this machine.
				regKey = Registry.LocalMachine.OpenSubKey(uninstallRegKey);

				// See if the app is installed on this machine by looking for it in the subkeys
				// of the uninstall branch.
				if (regKey != null) {
					foreach (String keyName in regKey.GetSubKeyNames()) {
						// Each subkey is opened from the root path rather than from regKey. Only
						// one subKey is held at a time, so it must be closed before the loop moves
						// on.
						subKey = Registry.LocalMachine.OpenSubKey(uninstallRegKey + @"\" + keyName);

						if (subKey != null) {
							string nameTemp = subKey.GetValue(REGISTRY_KEY_DISPLAYNAME) as string;
							if (nameTemp != null &&
								(nameTemp.Equals(
								   UninstallAppName, StringComparison.OrdinalIgnoreCase))) {
								info = new InstalledAppInformation();

								strTemp = subKey.GetValue(DisplayVersion) as string;

								// Set the version if it is found (not always)
								if (!string.IsNullOrEmpty(strTemp)) {
									info.Version = strTemp;
								}

								if ((strUninstall = subKey.GetValue(
								   UninstallString) as string) != null) {
									// Only the first two space-separated tokens are used.
									// "MsiExec.exe /X{id}" gives app
									// C:\Windows\System32\MsiExec.exe and parms "/X{id}"; any
									// later tokens are dropped. With no space, both fields stay
									// null.
									split = strUninstall.Split(' ');
									if (split.Count() > 1) {
										// Path.Combine returns split[0] unchanged when it is
										// already rooted, so the System32 prefix applies only to
										// bare file names.
										info.UninstallApp = Path.Combine(
										  UninstallExeLocation, split[0]);
										info.UninstallParms = split[1];
									}
								}
								// The matching subKey is left open here; the finally block closes
								// it.
								break;
							}

							// Gotta close the key before we open the next one
							subKey.Close();
							subKey = null;
						}
					}

					regKey.Close();
					regKey = null;
				}
			}
			catch {
				// App not found (usually means it is not installed). An uninstall
				// key or subkey is missing. Essentially "no worries".
			}
			finally {
				if (regKey != null)
					regKey.Close();
				if (subKey != null)
					subKey.Close();
			}

			return info;
		}

		// Combines the uninstall parameters with the extra parameters
		private static string FormUninstallParms(string p1, string p2) {
			// If either part is null the result is empty, not just the other part. For example,
			// "/X{id}" + " /qn /norestart" gives "/X{id} /qn /norestart".
			string ResultString = String.Empty;

			if (p1 != null && p2 != null)
				ResultString = p1 + p2;

			return ResultString;
		}

		// One method to launch 32- and 64-bit apps without a window
		// (UAC elevation currently not supported but calling process must
		// be running under credentials sufficient to run the target process)
		internal static int RunProgramNoWindow(string filename, string arguments, string version, bool Wait = true) {
			// -1 means the process did not start or an exception was thrown. 0 is returned without
			// waiting when Wait is false.
			int ExitCode = -1;

			try {
				using (Process proc = new Process()) {
					proc.EnableRaisingEvents = true;
					proc.StartInfo = new System.Diagnostics.ProcessStartInfo();
					proc.StartInfo.RedirectStandardOutput = true;
					proc.StartInfo.RedirectStandardError = true;
					// UseShellExecute must be false for the stream redirection and CreateNoWindow
					// to take effect.
					proc.StartInfo.UseShellExecute = false;
					proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
					proc.StartInfo.CreateNoWindow = true;

					// Start the child process.
					proc.StartInfo.FileName = filename;

					// Pass arguments if any
					if (arguments != null)
						proc.StartInfo.Arguments = arguments;

					// Start it
					if (proc.Start()) {
						// Are we going to wait for exit? (not always a good idea
						// with MSP uninstalls)
						if (Wait) {
							// Drain the redirected streams, or a child that fills a pipe blocks
							// and never exits.
							proc.BeginOutputReadLine();
							proc.BeginErrorReadLine();
							// A timeout of -1 waits with no limit, so ExitCode is valid once this
							// returns.
							proc.WaitForExit(-1);
							ExitCode = proc.ExitCode;
						}
						else {
							ExitCode = 0;
						}
					}
				}
			}
			catch {
			}

			return ExitCode;
		}

		/// <summary>
		/// Returns 0 when no listed app is found; otherwise it returns the code of the last app
		/// run.
		/// </summary>
		private static int Main(string[] args) {
			// No error
			int UninstallResult = 0;
			AppsToUninstall = new List<string>();
			AppsToUninstall.Add("Message Center Plus");
			

			// See if one or more of our known applications is installed on
			// The local machine
			foreach (String appFriendlyName in AppsToUninstall) {
				// Registry will be checked for the uninstall string
				InstalledAppInformation app =
				GetAppInfo(appFriendlyName, REGISTRY_KEY_UNINSTALL);
				// The 32-bit view is tried only when the native view has no match.
				if (app == null) {
					//try the alternative regkey
					app = GetAppInfo(appFriendlyName, REGISTRY_KEY_UNINSTALL_ALT);
				}

				//No matter what, we are uninstalling (again)
				if (app != null) {
					// Combine the uninstall string parameters with the silent/immediate
					// reboot suppression switch.
					string uninstallParms = FormUninstallParms(app.UninstallParms, UninstallExtraParameters);
					UninstallResult = RunProgramNoWindow(app.UninstallApp, uninstallParms, app.Version);

				}
			}

			// Only the result of the last uninstall survives, because each run overwrites
			// UninstallResult.
			return UninstallResult;
		}
	}
}
