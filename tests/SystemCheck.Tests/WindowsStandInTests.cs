/*
 * Runs the checks that call Windows with the Win32 library and Dism.exe from stubs/, reached
 * through PATH, LD_PRELOAD and the accounts and features files that UseWindowsStandIns writes.
 * Between runs a test edits one INI key, the features file or a WIN32_STUB_ variable, then reads
 * the outcome from the log, the exit code or the features file that the Dism stub rewrites.
 */
using System.IO;
using Xunit;

namespace SystemCheckNet.Tests
{
	/// <summary>Jobs that reach Windows, run with the stand-ins of stubs/ for the Win32 calls and Dism.exe</summary>
	public class WindowsStandInTests
	{
		private static SystemCheckRun UserRun(string password)
		{
			SystemCheckRun run = new SystemCheckRun();
			// One account with its password and both features enabled, so the default run passes.
			run.UseWindowsStandIns(@"GALVINEX\setupuser=Setup-Passw0rd", "NetFx3=Enabled\nRemoteServerAdministrationTools-Roles-AD-Powershell=Enabled");
			run.Set("Configuration", "UserValidateBeforeStart", "1");
			// Domain and user name differ in case from the accounts line, and the run is expected
			// to match them anyway.
			run.Set("Configuration", "UserDomainOrServerName", "galvinex");
			run.Set("Configuration", "UserName", "SetupUser");
			run.Set("Configuration", "UserPassword", password);
			return run;
		}

		[Fact]
		public void UserCheckAcceptsListedPasswordAndStopsOnWrongOne()
		{
			using (SystemCheckRun run = UserRun("Setup-Passw0rd"))
			{
				run.Run();
				Assert.DoesNotContain("Installation Check Failed.", run.Log);
				Assert.Contains("Checking User Credentials. Done.", run.Log);

				run.Set("Configuration", "UserPassword", "wrong");
				// UserStopIfBad is set only for the wrong password, so that run stops at the
				// credential check.
				run.Set("Configuration", "UserStopIfBad", "1");
				run.Run();
				Assert.Contains("Invalid credentials. The password might be incorrect or the account is disabled or the domain is not valid. Installation Check Failed.", run.Log);
				Assert.DoesNotContain("Checking User Credentials. Done.", run.Log);
			}
		}

		[Fact]
		public void EmptyUserFieldsAreLogged()
		{
			using (SystemCheckRun run = UserRun("Setup-Passw0rd"))
			{
				run.Set("Configuration", "UserName", "");
				run.Run();
				Assert.Contains("User Name is empty. Installation Check Failed.", run.Log);

				// Turning on new user creation logs a separate check that reports the same empty
				// name.
				run.Set("Configuration", "UserCreateNewUser", "1");
				run.Set("Configuration", "NewUserDomainOrServerName", "GALVINEX");
				run.Run();
				Assert.Contains("Checking New User Creation.", run.Log);
				Assert.Contains("User Name is empty. Installation Check Failed.", run.Log);
			}
		}

		[Fact]
		public void MsaNeedsTheActiveDirectoryFeature()
		{
			// No password: with UseMsa the credential check passes as long as the AD PowerShell
			// feature is enabled.
			using (SystemCheckRun run = UserRun(""))
			{
				run.Set("Configuration", "UseMsa", "1");
				run.Run();
				Assert.DoesNotContain("Installation Check Failed.", run.Log);
				Assert.Contains("Checking User Credentials. Done.", run.Log);

				// Dropping that feature from the state file makes the same run fail.
				File.WriteAllText(run.FeaturesFile, "NetFx3=Enabled\n");
				run.Run();
				Assert.Contains("requires activating RemoteServerAdministrationTools-Roles-AD-Powershell Windows Feature. Please download RSAT", run.Log);
			}
		}

		[Fact]
		public void ServerOnlyAndHomeEditionFollowTheWindowsVersion()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.UseWindowsStandIns("", "NetFx3=Enabled");
				run.Set("Platform", "ServerOnly", "1");
				run.Run();
				Assert.Contains("recommended for server-class operating systems only.", run.Log);

				// The test expects product type 3 to satisfy ServerOnly.
				run.Variables["WIN32_STUB_PRODUCT_TYPE"] = "3";
				run.Run();
				Assert.Contains("Checking platform. Done.", run.Log);

				// Adding this suite mask makes the platform check report a Home Edition.
				run.Variables["WIN32_STUB_SUITE_MASK"] = "0x200";
				run.Run();
				Assert.Contains("not supported on Windows Home Edition.", run.Log);
			}
		}

		[Fact]
		public void DisabledNetFx3IsEnabledAndAPendingOneNeedsReboot()
		{
			using (SystemCheckRun run = new SystemCheckRun())
			{
				run.UseWindowsStandIns("", "NetFx3=Disabled");
				// Enabling a disabled NetFx3 still ends with exit code 0, and the stub records it
				// as Enabled.
				Assert.Equal(0, run.Run());
				Assert.Contains("NetFx3 is activated successfully.", run.Log);
				Assert.Contains("NetFx3=Enabled", File.ReadAllText(run.FeaturesFile));

				// The ;restart mark makes enabling need a reboot, which the run reports with exit
				// code 3010.
				File.WriteAllText(run.FeaturesFile, "NetFx3=Disabled;restart\n");
				// a Linux exit status keeps the low 8 bits of 3010
				Assert.Equal(3010 & 0xFF, run.Run());
				Assert.Contains("NetFx3 is activated. Requires a reboot.", run.Log);
			}
		}
	}
}
