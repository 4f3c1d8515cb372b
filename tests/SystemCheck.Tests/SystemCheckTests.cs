/*
 * Runs SystemCheck.exe in silent mode from a fresh SystemCheckRun, whose defaults pass every check
 * it switches on, after changing one INI key or seeding Mono's registry, and asserts on log lines
 * and the exit code. Several tests run more than once inside one using block; the folder, INI and
 * registry persist between those runs, so a later run sees every earlier Set and seed, while
 * SeedRegistry replaces a key's values.xml whole.
 */
using System.IO;
using Xunit;

namespace SystemCheckNet.Tests
{
	public class SystemCheckTests
	{
		/// <summary>
		/// Ends in a backslash so a setup id can be appended to name its uninstall key.
		/// </summary>
		private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
		private const string OtherSetupId = "{5D0C7E52-2A55-4E8C-9A53-2C4A0F1B6E01}";

		[Fact]
		public void ReadsIniAndWritesLogWhereIniSays()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				string logFile = Path.Combine(run.Root, "check.log");
				run.Set("Log", "LogFilePath", logFile);

				Assert.Equal(0, run.Run());
				Assert.Contains("Checking INI configuration. Done.", run.Log);
				Assert.Contains("System Check. Done.", run.Log);
				// With LogFilePath set, nothing is written to the TEMP log that Run reads
				// otherwise.
				Assert.False(File.Exists(Path.Combine(run.Root, "temp", "IcoPrepareSystem.log")));
			}
		}

		[Fact]
		public void SilentRunWithoutLicenseAcceptanceIsLoggedAsFailed()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.Set("General", "SilentAcceptLicenseAgreement", "0");

				run.Run();
				Assert.Contains("Running is Silent Mode", run.Log);
				Assert.Contains("Failed. User has to accept License Agreement. Installation Check Failed.", run.Log);
			}
		}

		[Fact]
		public void PlatformBelowMinOsStopsUnlessSkipErrors()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.Set("Platform", "MinOs", "99.0");

				// A platform failure stops the checks yet still ends with exit code 0.
				Assert.Equal(0, run.Run());
				Assert.Contains("not supported on this Operating System", run.Log);
				Assert.DoesNotContain("Checking platform. Done.", run.Log);

				// SkipErrors lets the run go on past the failed platform check to its end.
				run.Set("Platform", "SkipErrors", "1");
				run.Run();
				Assert.Contains("Checking platform. Done.", run.Log);
				Assert.Contains("System Check. Done.", run.Log);
			}
		}

		[Fact]
		public void UnUpgradableVersionStopsTheRun()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.SeedRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\258B24D36FE720E4AAA4F57AA46CAF5D\InstallProperties", "DisplayVersion", "10.0.3");

				// The 10.0.3 under that installer product key is reported as an old version, again
				// with exit code 0.
				Assert.Equal(0, run.Run());
				Assert.Contains("old version of GALVINEX v10 products", run.Log);
				Assert.DoesNotContain("Checking for Un-Upgradable versions. Done.", run.Log);
			}
		}

		[Fact]
		public void InstallDirConflictEmptyAndSkipIfExist()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				string installDir = Path.Combine(run.Root, "install");
				// A recorded WorkingDir other than InstallDir makes the target path a conflict.
				run.SeedRegistry(@"SOFTWARE\GALVINEX\Installed", "WorkingDir", "/opt/GALVINEX");
				run.Set("Configuration", "InstallDirValidateBeforeStart", "1");
				run.Set("Configuration", "InstallDirStopIfBad", "1");
				run.Set("Configuration", "InstallDir", installDir);

				run.Run();
				Assert.Contains("There are products installed to /opt/GALVINEX. Can not install to " + installDir + ".", run.Log);
				Assert.DoesNotContain("Checking Target Path. Succeeded.", run.Log);

				// InstallDirSkipIfExist turns the same conflict into a continue.
				run.Set("Configuration", "InstallDirSkipIfExist", "1");
				run.Run();
				Assert.Contains("Resuming with that path.", run.Log);
				Assert.Contains("Checking Target Path. Succeeded.", run.Log);

				run.Set("Configuration", "InstallDir", "");
				Assert.Equal(0, run.Run());
				Assert.Contains("Path is not specified. Installation Check Failed.", run.Log);
				Assert.DoesNotContain("Checking Target Path. Succeeded.", run.Log);
			}
		}

		[Fact]
		public void OtherVersionsDecideWhetherSilentRunGoesOn()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.SeedRegistry(@"SOFTWARE\GALVINEX\Setups", OtherSetupId, "1");
				run.SeedRegistry(Uninstall + OtherSetupId, "DisplayName", "GALVINEX Server", "DisplayVersion", "12.0.0");
				// 12.0.0 is above the [Upgrade] CurrentVersion of 11.2.0, so the check cancels.
				run.Run();
				Assert.Contains("product of higher version installed", run.Log);
				Assert.Contains("Checking for mismatching versions. Canceled.", run.Log);

				// same major and minor version, higher build
				run.SeedRegistry(Uninstall + OtherSetupId, "DisplayName", "GALVINEX Server", "DisplayVersion", "11.2.5");
				// This seed replaces the 12.0.0 values in the same values.xml.
				run.Run();
				Assert.Contains("product of higher version installed", run.Log);

				run.SeedRegistry(Uninstall + OtherSetupId, "DisplayName", "GALVINEX Server", "DisplayVersion", "11.1.0");
				// 11.1.0 is below 11.2.0, so the product is only listed and the run finishes.
				run.Run();
				Assert.Contains("GALVINEX Server v11.1.0", run.Log);
				Assert.Contains("Checking for mismatching versions. Done.", run.Log);
				Assert.Contains("System Check. Done.", run.Log);

				// lower major version
				run.SeedRegistry(Uninstall + OtherSetupId, "DisplayName", "GALVINEX Server", "DisplayVersion", "10.5.0");
				run.Run();
				Assert.Contains("GALVINEX Server v10.5.0", run.Log);

				// With no name and value pairs the uninstall key's values are emptied; with
				// Upgrade=1 the check is then canceled as an upgrade.
				run.SeedRegistry(Uninstall + OtherSetupId);
				run.Set("Upgrade", "Upgrade", "1");
				run.Run();
				Assert.Contains("This is Upgrade.", run.Log);
				Assert.Contains("Checking for mismatching versions. Canceled.", run.Log);
			}
		}

		[Fact]
		public void SuccessFlagIsWrittenToRegistry()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.Run();
				string values = File.ReadAllText(Path.Combine(run.RegistryPath, "LocalMachine", "software", "galvinex", "installation", "values.xml"));
				// Mono writes the flag as an int value in the lower-case folder of its key.
				Assert.Matches("name=\"SystemCheckPrereqCanContinue\"\\s+type=\"int\">1<", values);
			}
		}

		[Fact]
		public void PendingRebootGivesExitCode3010()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				// Mono looks keys up by their lower-case folder names, and lists sub keys as their folders are named
				Directory.CreateDirectory(Path.Combine(run.RegistryPath, "LocalMachine", "software", "microsoft", "windows", "currentversion", "component based servicing", "RebootPending"));

				// a Linux exit status keeps the low 8 bits of 3010
				Assert.Equal(3010 & 0xFF, run.Run());
				Assert.Contains("Reboot is required.", run.Log);
			}
		}
	}
}
