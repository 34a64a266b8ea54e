/*
 * Integration tests that fill a private Mono registry with HKLM uninstall entries, start the built
 * DortaLix.exe under mono, and check its exit code and the arguments the stub msiexec logged. The
 * static constructor has to run before any Registry call, so the tests and the child process both
 * use the temp registry. Run wipes both uninstall views and the log first, so tests share only
 * Dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DortaLix.Tests {
	// Each test fills a Mono registry of the tests' own and starts DortaLix.exe as a user does.
	public class UninstallerTests {
		const string Native = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		const string Alt = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
		static readonly string Dir = Path.Combine(Path.GetTempPath(), "dortalix-tests-" + Guid.NewGuid());
		static readonly string Log = Path.Combine(Dir, "msiexec.log");
		/// <summary>
		/// Resolved four directories above the test binaries; its logged arguments are read back
		/// from Log.
		/// </summary>
		static readonly string Stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/msiexec"));

		static UninstallerTests() {
			// Mono reads this once, before the first Registry call; the started program inherits it.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
			Directory.CreateDirectory(Dir);
		}

		// Clears the previous test's entries and log, adds each entry as
		// { view, key, DisplayName, DisplayVersion, UninstallString }, and runs the program.
		static int Run(params string[][] entries) {
			// Passing false makes a missing key no error, so the first test starts on an empty
			// registry.
			Registry.LocalMachine.DeleteSubKeyTree(Native, false);
			Registry.LocalMachine.DeleteSubKeyTree(Alt, false);
			File.Delete(Log);
			foreach (string[] e in entries) {
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(e[0] + @"\" + e[1])) {
					key.SetValue("DisplayName", e[2]);
					if (e[3] != null)
						key.SetValue("DisplayVersion", e[3]);
					key.SetValue("UninstallString", e[4]);
				}
			}
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "DortaLix.exe") + "\"");
			start.UseShellExecute = false;
			start.WorkingDirectory = Dir;
			using (Process proc = Process.Start(start)) {
				// After 60 seconds a hung program is killed; the second WaitForExit waits for the
				// kill to finish so ExitCode can be read.
				if (!proc.WaitForExit(60000))
					proc.Kill();
				proc.WaitForExit();
				return proc.ExitCode;
			}
		}

		[Fact]
		public void UninstallsTheListedAppWithSilentSwitches() {
			// The lowercase name still matches, and the trailing "extra" does not reach the log.
			Assert.Equal(0, Run(new[] { Native, "{A1}", "message center PLUS", "2.1.0.4", Stub + " /X{A1} extra" }));
			Assert.Equal(new[] { "/X{A1} /qn /norestart" }, File.ReadAllLines(Log));
		}

		[Fact]
		public void UninstallsAnEntryWithoutDisplayVersion() {
			Assert.Equal(0, Run(new[] { Native, "{A2}", "Message Center Plus", null, Stub + " /X{A2}" }));
			Assert.Equal(new[] { "/X{A2} /qn /norestart" }, File.ReadAllLines(Log));
		}

		[Fact]
		public void ReadsThe32BitViewAndReturnsTheUninstallersExitCode() {
			// /bin/false exits 1, so a 1 here means the Wow6432Node entry ran and its code passed
			// through; the Native entry's other name leaves no log.
			Assert.Equal(1, Run(
				new[] { Native, "{B1}", "Another App", "1.0", Stub + " /X{B1}" },
				new[] { Alt, "{B2}", "Message Center Plus", "1.0", "/bin/false /X{B2}" }));
			Assert.False(File.Exists(Log));
		}

		[Fact]
		public void WaitsForAnUninstallerThatWritesMoreThanAPipeHolds() {
			Assert.Equal(1, Run(new[] { Native, "{D1}", "Message Center Plus", "1.0", "/bin/cat /bin/bash" }));
		}

		[Fact]
		public void ReturnsZeroAndRunsNothingWhenNoEntryMatches() {
			Assert.Equal(0, Run());
			Assert.False(File.Exists(Log));
		}

		[Fact]
		public void ReturnsMinusOneWhenTheUninstallStringHasNoSpace() {
			// -1 reads back as 255 because a Unix exit status keeps only its low 8 bits.
			Assert.Equal(255, Run(new[] { Native, "{C1}", "Message Center Plus", "1.0", Stub }));
		}
	}
}
