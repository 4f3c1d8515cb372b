/*
 * Runs a fixed sequence of pre-installation checks and returns a process exit code: 0 when it
 * finishes or stops early, 3010 when a reboot is needed. Settings come from a setup INI two
 * directories above the working directory and, optionally, from a saved-configuration INI under
 * the common application data folder. Main calls RunAllChecks, which runs these steps in order: a
 * single-instance mutex, argument parsing, INI and log setup, platform and installed-version
 * checks, user, SQL and target-path validation, enabling Windows features through DISM, writing a
 * registry flag, and detecting a pending reboot. Every step appends to one shared log buffer
 * through UpdateLogText, which may also show a message box unless silent mode is on. Main writes
 * that buffer to disk at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SystemCheckNet
{
	/// <summary>
	/// All state is held in static fields shared by the check methods. Several of them, such as
	/// silent, isWin61, UpdVersions and the installation lists, are set by one step and read by
	/// later ones, so the order of calls in RunAllChecks matters.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Product type values compared with OSVERSIONINFOEX.wProductType; IsWorkstation tests
		/// against VER_NT_WORKSTATION.
		/// </summary>
		private const Int32 VER_NT_WORKSTATION = 0x0000001;
		private const Int32 VER_NT_DOMAIN_CONTROLLER = 0x0000002;
		private const Int32 VER_NT_SERVER = 0x0000003;
		/// <summary>
		/// Suite mask bit flags for OSVERSIONINFOEX.wSuiteMask; IsHomeEditionOs tests the
		/// VER_SUITE_PERSONAL bit.
		/// </summary>
		private const Int32 VER_SUITE_SMALLBUSINESS = 0x0000001;
		private const Int32 VER_SUITE_ENTERPRISE = 0x0000002;
		private const Int32 VER_SUITE_TERMINAL = 0x0000010;
		private const Int32 VER_SUITE_DATACENTER = 0x0000080;
		private const Int32 VER_SUITE_SINGLEUSERTS = 0x0000100;
		private const Int32 VER_SUITE_PERSONAL = 0x0000200;
		private const Int32 VER_SUITE_BLADE = 0x0000400;

		/// <summary>
		/// Name of the system-wide mutex used by IsSingleInstance, so two processes with this value
		/// cannot both pass the single-instance check.
		/// </summary>
		private static string myID = "IcoSystemCheck";
		/// <summary>
		/// Display name used in message box captions, the log header and the final log line.
		/// </summary>
		private static string myName = "System Check";

		private static string customSetupIniName = "CustomSetup.ini";
		/// <summary>
		/// Resolved once, when the class is first used, from the current directory at that moment,
		/// two levels up; for example, a current directory of C:\a\b\c gives C:\a\CustomSetup.ini.
		/// </summary>
		private static FileInfo iniSetupFile = new FileInfo(Path.Combine (new DirectoryInfo (Environment.CurrentDirectory).Parent.Parent.FullName, customSetupIniName));
		/// <summary>
		/// Reader for the setup INI; almost every check reads its settings through this instance.
		/// </summary>
		private static IniFile iniSetupReader = new IniFile(iniSetupFile.FullName);

		private static string savedSetupIniName = "IcoCustomSetup.ini";
		/// <summary>
		/// Saved-configuration INI; IsUserValid and IsSqlValid read it only when their
		/// UseSavedValues option is 1 and the file exists.
		/// </summary>
		private static FileInfo iniSavedFile = new FileInfo(System.IO.Path.Combine(System.Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData),"GALVINEX",savedSetupIniName));
		private static IniFile iniSavedReader = new IniFile(iniSavedFile.FullName);

		/// <summary>
		/// Milliseconds to wait before the single retry of a failed INI read in CheckIni and
		/// SetCurrentVersion.
		/// </summary>
		private static int iniReadDelay = 2000;

		#region Log stuff
		/// <summary>
		/// Starts as true, so the log is still written when the run ends before SetLogFile can read
		/// the DoLog setting, for example when another instance is already running.
		/// </summary>
		private static bool doLog = true;
		private static string logFileName = "IcoPrepareSystem.log";
		/// <summary>
		/// Default log location in the TEMP folder; SetLogFile may replace it with the configured
		/// LogFilePath.
		/// </summary>
		private static string logFilePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), logFileName);
		#endregion

		/// <summary>
		/// Kept in a static field so the named mutex stays referenced for the whole run after
		/// IsSingleInstance acquires it.
		/// </summary>
		private static System.Threading.Mutex mutex;
		/// <summary>
		/// Created by GenerateLogTextHeader; UpdateLogText appends to it without a null check, so
		/// the header must be generated before any other logging.
		/// </summary>
		private static StringBuilder logText;

		/// <summary>
		/// Selects the suffix UpdateLogText appends to each log line: " Success", " Installation
		/// Check Failed." or nothing for Neutral.
		/// </summary>
		public enum TaskResultEnum
		{
			Fail = 0,
			Success = 1,
			Neutral = 2,
		}

		/// <summary>
		/// Filled by the UserHelper validators in IsUserValid; any non-empty value there is turned
		/// into an exception and logged as a failure.
		/// </summary>
		private static string errDescr = null;

		/// <summary>
		/// Set only by ParseArguments; when true, message boxes are suppressed, and in
		/// CheckOtherVersions the conflict dialogs are replaced by fixed decisions.
		/// </summary>
		private static bool silent = false;
		/// <summary>
		/// Exit code for both a completed run and every early stop.
		/// </summary>
		private static int retNeutral = 0;
		/// <summary>
		/// Exit code returned when IsPendingReboot reports a pending reboot or DISM reported that a
		/// reboot is needed; 3010 is the usual Windows Installer code for success with a reboot
		/// required.
		/// </summary>
		private static int retReboot = 3010;

		/// <summary>
		/// Set by EnableWinFeatures on Windows 6.1 and read by EnableFeature to choose the DISM
		/// arguments, so EnableFeature depends on EnableWinFeatures having run first.
		/// </summary>
		private static bool isWin61 = false;

		#region registry stuff

		/// <summary>
		/// Full key path, hive included, as Registry.SetValue expects in SaveSuccessToReg; that
		/// method writes the DWORD 1 under regVarName when the checks get that far.
		/// </summary>
		private static string regKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\GALVINEX\Installation";
		private static string regVarName = "SystemCheckPrereqCanContinue";
		#endregion

		// used by CheckOtherVersions mechanism
		private static string OemName = "GALVINEX";
		/// <summary>
		/// Versions this setup updates, parsed by SetUpdVersions; null until then.
		/// Set_AdjustedOldSetups uses it to leave out past installations that match on major, minor
		/// and build.
		/// </summary>
		private static List<Version> UpdVersions;

		/// <summary>
		/// Readable list such as "v10.1.200, v10.2.0" built by SetUpdVersions and inserted into the
		/// upgrade messages.
		/// </summary>
		private static string UpgradeVersionsStr;
		/// <summary>
		/// PastSetups, FutureSetups and CurrentSetups hold installations sorted by
		/// Installation.Status; they are filled from the known ids and from the registry, and
		/// CheckOtherVersions rebuilds the first two on each call.
		/// </summary>
		private static List<Installation> PastSetups = new List<Installation>();
		private static List<Installation> FutureSetups = new List<Installation>();
		private static List<Installation> CurrentSetups = new List<Installation>();
		/// <summary>
		/// Installation ids that SetOldKnownSetupsProperties passes to
		/// Installation.TryParseInstallation to seed PastSetups before the registry is scanned.
		/// </summary>
		private static string[] knownOldSetupsIds = new string[]
		{
			"{2BB20848-2C9B-4CC0-8FB0-B5DA259A26DB}",
			"{61C57A6C-645E-4D5A-A95D-F574316E365E}",
			"{F0BBC251-FE10-4615-98EF-158F01283F64}",
			"{386DB158-1946-4C4D-B57C-54AE324EE320}",
			"{28645C85-1BCA-41FA-A0D2-90E2F60D00F0}",
			"{3D42B852-7EF6-4E02-AA4A-5FA74AC6FAD5}",
			"{3CD4DEC9-04C2-4944-BE59-83AF0E93D35B}",
			"{E42638D2-495A-41FB-882D-EE6855E94401}",
			"{2D848120-269E-44E3-A8F6-86CD2B5CBC4C}",
			"{20D703C9-2122-47DC-A4E5-8A20CF1417D1}",
			"{4BF8883D-983B-4BC0-A327-AC81CE7DAF06}",
			"{CEF7D0F2-0E41-444F-92A1-86BC4F3D21A1}",
			"{EAA48AD8-D8F7-4C57-8C97-A0E7109BBE53}",
			"{C66D2A92-4047-4C95-BD9B-6E62D811C99C}",
			"{0958E380-1951-4AD1-B87F-69A8DFAC1A38}",
			"{06888044-CC31-4AAA-A73A-68E268148160}",
			"{91E607F7-6557-4052-8116-E841707A61E2}",
			"{96DAC874-7A18-4C04-80B1-70605B8677C5}",
			"{4C04BDE0-8049-44A7-A1D8-0129521DE51E}",
			"{D042D781-EE29-4E70-920F-10EBF0ABC8EA}",
			"{B588DD71-11C7-4176-B471-3BB6EFE79252}",
			"{82EAC1F5-FA56-4F45-86A9-D61F105437E5}",
			"{4E354E4B-8192-4783-8F6B-B9536A6AFE6B}",
			"{2B4F7A20-D680-41ED-85A1-50DCEB35AF81}",
			"{BB6B9011-13F8-4F3D-8737-EE31C04C22F3}",
			"{4B90FC9D-3067-4F6D-9267-CB819AB80BE5}",
			"{10A3918A-D12B-4D32-864F-75624AF0123E}",
			"{3A48AB03-1708-4608-9B17-AF14AD6070F3}",
			"{1E6C9DF8-A6BD-4BC9-BE8E-A07489A37D35}",
			"{A41429CA-8552-4FAE-994F-00D84C81EFA4}",
			"{CB261A7B-35B2-44CA-80E2-B706BE6EEEB5}",
			"{1E20967D-B2E7-4BA4-B127-8B4FF5AB36C5}",
			"{8ED38486-1B51-4EF5-AEF6-CDF9165478B0}",
			"{79B6489C-CB28-4FEB-820A-AF4FA61C403D}",
			"{6EA340F0-8219-4810-B2E8-13606156F340}",
			"{47E685EE-6125-4DFA-8E59-3DA439B1BC7B}",
			"{EB9A9920-3A74-4B55-B334-B07E7559AEB4}",
			"{0C270337-2095-41DA-B417-C50975A0277B}",
			"{6CE1BFCD-83B9-457E-9AFA-CC98AF293D8C}",
			"{D8054606-ECEF-4C13-9DA0-1E68B4F2797C}",
			"{AD949583-3264-4DFE-B4FD-16299F261C79}",
			"{E94AA70D-6FFA-4920-B5EE-998F04F416BD}",
			"{34A17239-0F54-48B8-B00F-12FD1F4261A7}",
			"{C852B65B-A389-413B-8D14-127F3EDE2D6D}",
			"{770B68BB-013A-468C-9A9E-5D59E555FA4D}",
			"{2A2E887C-84FE-4FF4-BBC7-49E5D1915196}",
			"{8E78A2AC-C6EE-47E4-81F2-07C2248536A6}",
			"{E33CF19F-8FAF-466F-9399-580D5B960DD5}",
			"{7DFA8C71-E61E-4C84-9A8F-3FAA04333F71}",
			"{0A762661-E90C-4631-AA86-E9A4B585336A}",
			"{C2DCDD2D-3CBF-45D7-9B30-1CC4CF6774FD}",
			"{E190DFF6-2442-4E51-8EA0-FDA1973E4F57}",
			"{DDB9B861-56F6-475D-86A5-92F732E9F482}",
			"{85132F53-A3A6-4EE5-85E3-7759BFD0AC63}",
			"{0BF8EC91-8FEE-4B6B-A104-549453D06D95}",
			"{38F2308C-B75A-496A-8CED-D50F2CC432D0}",
			"{94DFC9BD-CF65-4898-A5D9-8B6D96CB1044}",
			"{56537FA0-0170-40BA-B86E-34681791028B}"
		};

		/// <summary>
		/// Fills OSVERSIONINFOEX from the native API; the caller must set dwOSVersionInfoSize
		/// first, as IsHomeEditionOs and IsWorkstation do.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

		/// <summary>
		/// Captured once, when the class is initialised; EnableWinFeatures branches on its Major
		/// and Minor values.
		/// </summary>
		private static Version osVersion = System.Environment.OSVersion.Version;
		/// <summary>
		/// Set by SetIsUpgrade from the [Upgrade] Upgrade setting; false until CheckOtherVersions
		/// calls it.
		/// </summary>
		private static bool IsUpgrade = false;

		/// <summary>
		/// Runs all checks, then writes the log if logging is still enabled; the log is saved
		/// whichever step ended the run.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Returns either retNeutral or retReboot; every early stop inside also returns
			// retNeutral.
			int retVal = RunAllChecks(args);

			if(doLog)
				SaveLogToFile();

			return retVal;
		}

		/// <summary>
		/// Steps run in a fixed order and most failures only add log lines. The run stops early,
		/// returning 0, only for another running instance, an unsupported platform without
		/// SkipErrors, an un-upgradable installed version, a failed user, SQL or path check whose
		/// StopIfBad option is 1, or a CheckOtherVersions result of false.
		/// </summary>
		private static int RunAllChecks(string[] args)
		{
			// Must come first because every later step appends to logText.
			GenerateLogTextHeader();

			// only one instance allowed
			if(!IsSingleInstance())
			{
				UpdateLogText("Another instance of " + Program.myName + " is running. ", TaskResultEnum.Fail, true);
				return retNeutral;
			}

			// is Silent?
			UpdateLogText("Parsing Arguments.", TaskResultEnum.Neutral, false);
			// Runs before the checks that may show message boxes, since those consult the silent
			// flag it sets.
			ParseArguments(ref args);
			UpdateLogText("Parsing Arguments. Done.", TaskResultEnum.Neutral, false);

			// assure INI
			UpdateLogText("Checking INI configuration.", TaskResultEnum.Neutral, false);

			// assure proper [Configuration] tasks
			if(CheckIni())
				UpdateLogText("Checking INI configuration. Done.", TaskResultEnum.Neutral, false);
			else
				UpdateLogText("Checking INI configuration. Failed.", TaskResultEnum.Fail, false);

			// set log flag and path
			UpdateLogText("Setting Log File.", TaskResultEnum.Neutral, false);
			// Runs after CheckIni and before the remaining steps; it can turn off doLog and change
			// logFilePath, and Main reads both after RunAllChecks returns.
			if(SetLogFile())
				UpdateLogText("Setting Log File. Done.", TaskResultEnum.Neutral, false);
			else
				UpdateLogText("Setting Log File. Failed.", TaskResultEnum.Neutral, false);

			// if silent user should have accepted License agreement
			if(silent)
			{
				// In silent mode [General] SilentAcceptLicenseAgreement must be exactly "1"; any
				// other value is recorded as a failure line in the log.
				if(string.Compare(iniSetupReader.IniReadValue("General", "SilentAcceptLicenseAgreement"), "1") != 0)
					UpdateLogText("Failed. User has to accept License Agreement.", TaskResultEnum.Fail, false);
			}

			// determine Setup type
			OemName = iniSetupReader.IniReadValue("Upgrade", "OemName");

			// check platform
			bool ignorPlatformErrors = true;
			// SkipErrors=1 makes platform failures non-fatal; IsPlatformSupported is still
			// evaluated first below, so its log lines and messages appear either way.
			ignorPlatformErrors = string.Compare(iniSetupReader.IniReadValue("Platform", "SkipErrors"), "1") == 0;
			UpdateLogText("Checking platform.", TaskResultEnum.Neutral, false);
			if(!IsPlatformSupported() && !ignorPlatformErrors)
			{
				UpdateLogText("Checking platform.", TaskResultEnum.Fail, false);
				return retNeutral;
			}
			UpdateLogText("Checking platform. Done.", TaskResultEnum.Neutral, false);

			// check if an incompatible version is installed
			UpdateLogText("Checking for Un-Upgradable versions.", TaskResultEnum.Neutral, false);
			// A true result ends the run with exit code 0; IsUnUpgradeableVersionInstalled has
			// already logged and shown the reason.
			if(IsUnUpgradeableVersionInstalled())
			{
				UpdateLogText("Checking for Un-Upgradable versions.", TaskResultEnum.Fail, false);
				return retNeutral;
			}
			UpdateLogText("Checking for Un-Upgradable versions. Done.", TaskResultEnum.Neutral, false);

			// are user, sql & installDir configured ?
			// user IniFile exist, already checked
			UpdateLogText("Checking configuration from INI.", TaskResultEnum.Neutral, false);
			// The field initialiser already created this reader, so this only recreates it if the
			// field was cleared.
			if(iniSavedReader == null) iniSavedReader = new IniFile(iniSavedFile.FullName);

			// user check
			if(TakeConfigurationFromIni("UserValidateBeforeStart"))
			{
				UpdateLogText("Checking User Credentials.", TaskResultEnum.Neutral, false);
				// A failed user check stops the run only when UserStopIfBad is 1; otherwise
				// execution continues to the next check.
				if(!IsUserValid())
				{
					UpdateLogText("Checking User Credentials.", TaskResultEnum.Fail, false);
					if(TakeConfigurationFromIni("UserStopIfBad"))
						return retNeutral;
				}
				UpdateLogText("Checking User Credentials. Done.", TaskResultEnum.Neutral, false);
			}
			else
				UpdateLogText("Checking User Credentials. Skipped.", TaskResultEnum.Neutral, false);

			// sql check
			if(TakeConfigurationFromIni("SqlValidateBeforeStart"))
			{
				UpdateLogText("Checking SQL Server.", TaskResultEnum.Neutral, false);
				// A failed SQL check stops the run only when SqlStopIfBad is 1.
				if(!IsSqlValid())
				{
					UpdateLogText("Checking SQL Server.", TaskResultEnum.Fail, false);
					if(TakeConfigurationFromIni("SqlStopIfBad"))
						return retNeutral;
				}
				UpdateLogText("Checking SQL Server. Done.", TaskResultEnum.Neutral, false);
			}
			else
				UpdateLogText("Checking SQL Server. Skipped.", TaskResultEnum.Neutral, false);

			// path check
			if (TakeConfigurationFromIni("InstallDirValidateBeforeStart"))
			{
				UpdateLogText("Checking Target Path.", TaskResultEnum.Neutral, false);
				// A failed path check stops the run only when InstallDirStopIfBad is 1.
				if(!IsPathValid())
				{
					UpdateLogText("Checking Target Path.", TaskResultEnum.Fail, false);
					if(TakeConfigurationFromIni("InstallDirStopIfBad"))
						return retNeutral;
				}
				UpdateLogText("Checking Target Path. Succeeded.", TaskResultEnum.Neutral, false);
			}
			else
				UpdateLogText("Checking Target Path. Skipped.", TaskResultEnum.Neutral, false);
			UpdateLogText("Checking configuration from INI. Done.", TaskResultEnum.Neutral, false);

			// check for mismatching versions
			UpdateLogText("Checking for mismatching versions", TaskResultEnum.Neutral, false);
			// False means a version conflict was found or the user chose to stop; the run ends
			// before the registry flag is written.
			if(!CheckOtherVersions())
			{
				UpdateLogText("Checking for mismatching versions. Canceled.", TaskResultEnum.Neutral, false);
				return retNeutral;
			}
			else
				UpdateLogText("Checking for mismatching versions. Done.", TaskResultEnum.Neutral, false);

			// enable Windows Features
			UpdateLogText("Enabling basic Windows Features.", TaskResultEnum.Neutral, false);
			// Assigned here because the catch below can skip the call; EnableWinFeatures also sets
			// it to false at its start.
			bool needReboot = false;
			// Failures while enabling features are logged but never stop the run; the registry
			// flag and reboot check still follow.
			try
			{
				UpdateLogText("Enabling Windows Fetures.", TaskResultEnum.Neutral, false);
				if(EnableWinFeatures(out needReboot))
					UpdateLogText("Enabling Windows Features. Done.", TaskResultEnum.Neutral, false);
				else
					UpdateLogText("Enabling Windows Features has errors.", TaskResultEnum.Fail, false);
			}
			catch(Exception ex)
			{
				UpdateLogText("Enabling Windows Features has errors. " + ex.Message, TaskResultEnum.Fail, false);
			}

			#region save results to usual place and run
			UpdateLogText("Saving result to Registry.", TaskResultEnum.Neutral, false);
			// A failed registry write is logged, with a message box unless silent, and the run
			// continues.
			if(!SaveSuccessToReg()) UpdateLogText("Saving result to Registry. Failed.", TaskResultEnum.Fail, false);
			UpdateLogText("Saving result to Registry. Done.", TaskResultEnum.Neutral, false);
			
			#region check if reboot is needed
			UpdateLogText("Checking for pending reboot.", TaskResultEnum.Neutral, false);
			// Either source of a reboot requirement changes the exit code from 0 to 3010.
			if(IsPendingReboot() || needReboot)
			{
				UpdateLogText("Reboot is required.", TaskResultEnum.Neutral, false);

				return retReboot;
			}
			#endregion

			UpdateLogText(myName +". Done.", TaskResultEnum.Neutral, false);

			return retNeutral;
			#endregion
		}

		/// <summary>
		/// Looks for any argument containing "mode" in any case, splits it on '=', and compares the
		/// second part with "Silent", ignoring case. For example, "/Mode=silent" splits into
		/// "/Mode" and "silent" and sets silent; "/SilentMode" has no '=' and is skipped. Other
		/// arguments are ignored.
		/// </summary>
		private static void ParseArguments(ref string[] args)
		{
			// silent mode means no dialog boxes and no prompts

			if (args == null || args.Length == 0)
				return;

			foreach (string arg in args)
			{
				if (arg.IndexOf("mode", StringComparison.InvariantCultureIgnoreCase) == -1)
					continue;

				string[] values = arg.Split(new char[] { '=' });
				if (values == null || values.Length < 2)
					continue;

				if (string.Compare(values[1], "Silent", true) == 0)
				{
					silent = true;
					UpdateLogText("Running is Silent Mode", TaskResultEnum.Neutral, false);
				}
			}
		}

		/// <summary>
		/// Queries each feature's state through DISM and tries to enable it when it is disabled or
		/// pending. A reboot requirement reported by any feature is combined into needReboot. Only
		/// an unrecognised or unknown state, or an exception, counts as an error; the return value
		/// of EnableFeature is not used.
		/// </summary>
		private static bool EnableWinFeatures(out bool needReboot)
		{
			needReboot = false;

			UpdateLogText("Detected OS version: " + osVersion.ToString() , TaskResultEnum.Neutral, false);

			// NetFx3 works only from WIn7/2008, Whidbey is already out of Windows
			if(osVersion.Major < 6)
				return false;

			bool hasErrors = false;

			string[] features = null;
			// Version 6.0 returns false with nothing attempted, 6.1 (Windows 7 / Server 2008 R2)
			// sets isWin61, and 6.2 and later, including 10.x, take the last branch.
			if (osVersion.Major == 6 && osVersion.Minor == 0)
			{
				return false;
			}
			else if (osVersion.Major == 6 && osVersion.Minor == 1)
			{
				// different directory structure in Windows 7 and Windows 2008
				isWin61 = true;
				features = new[] { "NetFx3" };
			}
			else
			{
				features = new[] { "NetFx3" };
			}

			foreach (string feature in features)
			{
				bool localNeedReboot = false;
				string output = null;
				try
				{
					// An exception for one feature is caught inside the loop, so the remaining
					// features are still processed.
					var featureState = CheckWindowsFeatureState(feature);
					switch (featureState)
					{
						case WinFeatureStateEnum.Enabled:
							UpdateLogText(feature + " is already enabled.", TaskResultEnum.Success, false);
							break;
						case WinFeatureStateEnum.Disabled:
							UpdateLogText(feature + " is disabled. Trying to enable...", TaskResultEnum.Neutral, false);
							EnableFeature(feature, out localNeedReboot, out output);
							if (localNeedReboot)
								needReboot = true;
							break;
						// Both pending states still lead to an enable attempt, whose outcome may
						// set needReboot.
						case WinFeatureStateEnum.EnablePending:
						case WinFeatureStateEnum.DisablePending:
							UpdateLogText(feature + " requires a reboot. Trying to enable anyway", TaskResultEnum.Neutral, false);
							EnableFeature(feature, out localNeedReboot, out output);
							if (localNeedReboot)
								needReboot = true;
							break;
						case WinFeatureStateEnum.NotRecognized:
							UpdateLogText(feature + " is not recognized.", TaskResultEnum.Fail, false);
							hasErrors = true;
							break;
						default:
							UpdateLogText(feature + " has unknown activation status.", TaskResultEnum.Fail, false);
							hasErrors = true;
							break;
					}
				}
				catch (Exception ex)
				{
					UpdateLogText(ex.Message, TaskResultEnum.Fail, false);
					hasErrors = true;
					continue;
				}
			}

			return !hasErrors;
		}

		/// <summary>
		/// Runs DISM /Enable-Feature, omitting /All on 6.1 and adding it otherwise. It treats
		/// "successfully" in the output as success; without that word it re-queries the feature
		/// state to decide the result. /English keeps the output text matchable regardless of
		/// system language.
		/// </summary>
		private static bool EnableFeature(string feature, out bool needReboot, out string output)
		{
			needReboot = false;

			if (isWin61)
				Helper.RunWinApp("Dism.exe", "/Online /English /NoRestart /Enable-Feature /FeatureName:" + feature, out output);
			else
				Helper.RunWinApp("Dism.exe", "/Online /English /NoRestart /Enable-Feature /FeatureName:" + feature + " /All", out output);

			// The search ignores case, so "Successfully" and "successfully" both count.
			if (output.IndexOf("successfully", 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
			{
				UpdateLogText(feature + " is activated successfully.", TaskResultEnum.Success, false);
				return true;
			}

			// set status, when nothing found
			switch (CheckWindowsFeatureState(feature))
			{
				// An enable that is still pending counts as success but sets needReboot, which
				// turns the final exit code into 3010.
				case WinFeatureStateEnum.EnablePending:
					UpdateLogText(feature + " is activated. Requires a reboot.", TaskResultEnum.Success, false);
					needReboot = true;
					return true;
				case WinFeatureStateEnum.Enabled:
					UpdateLogText(feature + " is activated successfully.", TaskResultEnum.Success, false);
					return true;
				// A pending disable means the feature could not be turned on now; the result is
				// failure, and needReboot is still set.
				case WinFeatureStateEnum.DisablePending:
					UpdateLogText(feature + " could not be activated. Please reboot and activate it manually.", TaskResultEnum.Fail, false);
					needReboot = true;
					return false;
				case WinFeatureStateEnum.NotRecognized:
				case WinFeatureStateEnum.Unknown:
				default:
					UpdateLogText(feature + " could not be activated. Please activate it manually.", TaskResultEnum.Fail, false);
					return false;
			}
		}

		/// <summary>
		/// Mirrors the "State : ..." lines DISM prints for a feature, with NotRecognized for a bad
		/// feature name and Unknown for null or unmatched output.
		/// </summary>
		private enum WinFeatureStateEnum
		{
			NotRecognized = 0,
			Enabled = 1,
			Disabled = 2,
			EnablePending = 3,
			DisablePending = 4,
			Unknown = 5
		}

		/// <summary>
		/// Matches literal English substrings of the DISM /Get-FeatureInfo output, which /English
		/// makes predictable. For example, output containing "State : Enable Pending" does not
		/// contain "State : Enabled", so the checks do not overlap.
		/// </summary>
		private static WinFeatureStateEnum CheckWindowsFeatureState(string featureName)
		{
			string stdOut = null;
			Helper.RunWinApp("Dism.exe", "/Online /English /NoRestart /Get-FeatureInfo /FeatureName:" + featureName, out stdOut);

			if (stdOut == null)
				return WinFeatureStateEnum.Unknown;
			if (stdOut.Contains("State : Enabled"))
				return WinFeatureStateEnum.Enabled;
			if (stdOut.Contains("State : Disabled"))
				return WinFeatureStateEnum.Disabled;
			if (stdOut.Contains("State : Enable Pending"))
				return WinFeatureStateEnum.EnablePending;
			if (stdOut.Contains("not recognized"))
				return WinFeatureStateEnum.NotRecognized;

			return WinFeatureStateEnum.Unknown;
		}

		/// <summary>
		/// Compares this setup's version with installations found for the same vendor and decides
		/// whether to continue (true) or stop (false). Higher-version installations prompt a
		/// warning. Otherwise an upgrade requires at least one prior installation, and prior
		/// installations not covered by UpdVersions either block an upgrade or trigger an
		/// acknowledge-or-cancel warning. Unexpected exceptions are logged, and the method returns
		/// true.
		/// </summary>
		private static bool CheckOtherVersions()
		{
			StringBuilder setupsStr;
			string message;

			try
			{
				// Installation.CurrentVersion must be set before any installation is parsed;
				// without it the method returns false, which RunAllChecks treats as a cancel.
				if (!SetCurrentVersion())
				{
					UpdateLogText("Unable to retrieve current version.", TaskResultEnum.Fail, false);
					return false;
				}
				// Fresh lists keep repeated calls from accumulating entries; known ids go in
				// before the registry scan, so registry entries with the same id are skipped as
				// duplicates.
				PastSetups = new List<Installation>();
				SetOldKnownSetupsProperties();

				FutureSetups = new List<Installation>();
				try
				{
					// Registry errors are ignored; whatever was collected before the error is
					// kept.
					CheckPropertiesFromRegistry();
				}
				catch
				{
				}

				message = null;
				if (FutureSetups != null && FutureSetups.Count > 0)
				{
					GenerateProductsList(FutureSetups, out setupsStr);
					// An empty string means every higher-version installation lacked a display
					// name, so nothing is reported and the run continues.
					if (setupsStr.Length == 0)
						return true;

					message = "Setup has detected that you have at least one " + OemName + " product of higher version installed. " + OemName + " requires that you uninstall all of these products at the same time in order to avoid any version mismatch conflicts and/or unpredictable behavior.\n\nThe following " + OemName + " products should be uninstalled : " + setupsStr.ToString() + ".\n\nTo continue at your own risk click No.";
					UpdateLogText(message , TaskResultEnum.Neutral, false);
					// Without a user to answer, silent mode stops the run.
					if (silent)
						return false;

					// The prompt tells the user to click No to continue, so No returns true and
					// Yes returns false.
					if (MessageBox.Show(message, "System Check", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
						return true;
					else
						return false;
				}
				else
				{
					try
					{
						// These settings are read only on this branch, because the higher-version
						// branch above always returns.
						SetUpdVersions();
						SetIsUpgrade();

						// An upgrade requires that a prior installation was found; if none was,
						// the thrown message is shown and the method returns false.
						if ((PastSetups == null || PastSetups.Count == 0) && IsUpgrade)
						{
							message = "This Setup updates " + OemName + " Products " + UpgradeVersionsStr + ".\nPlease install " + OemName + " Products " + UpgradeVersionsStr + " first.";
							throw new Exception(message);
						}
					}
					catch(Exception upgradeEx)
					{
						if(!silent)
							MessageBox.Show(upgradeEx.Message, "System Check", MessageBoxButtons.OK, MessageBoxIcon.Information);
						return false;
					}
				}

				List<Installation> adjustedOldSetups;
				if (PastSetups != null && PastSetups.Count > 0)
				{
					// Leaves out past installations whose versions this setup updates, so only the
					// others are reported.
					Set_AdjustedOldSetups(out adjustedOldSetups);
					GenerateProductsList(adjustedOldSetups, out setupsStr);
					// An empty string here means no remaining installation has a display name, so
					// the run continues.
					if (setupsStr.Length == 0)
						return true;
					if (adjustedOldSetups != null && adjustedOldSetups.Count > 0)
					{
						// For an upgrade, prior versions outside UpdVersions must be uninstalled
						// first, so the run stops.
						if (IsUpgrade)
						{
							message = "Setup has detected that you have at least one " + OemName + " product of previous version installed: " + setupsStr.ToString() + ".\n\nThis Setup updates " + OemName + " Products " + UpgradeVersionsStr + ".\nPlease uninstall " + setupsStr.ToString() + " first.";
							UpdateLogText(message, TaskResultEnum.Neutral, false);
							if (!silent)
								MessageBox.Show(message, "System Check", MessageBoxButtons.OK, MessageBoxIcon.Information);
							return false;
						}
						else
						{

							message = "Setup has detected that you have at least one " + OemName + " product of previous version installed. " + OemName + " requires that you upgrade all of these products at the same time in order to avoid any version mismatch conflicts and/or unpredictable behavior.\n\nThe following " + OemName + " products will be uninstalled at this time: " + setupsStr.ToString() + ". Please use the product installation DVDs to upgrade these products.\n\nPlease click OK to acknowledge this warning and continue with the upgrade.";
							UpdateLogText(message, TaskResultEnum.Neutral, false);
							// For a full install, silent mode continues; interactively, OK
							// continues and Cancel stops.
							if (silent)
								return true;
							if (MessageBox.Show(message, "System Check", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
								return false;
						}
					}
				}
			}
			catch(Exception ex)
			{
				// Exceptions reaching here are only logged, and the method falls through to return
				// true.
				UpdateLogText(ex.Message, TaskResultEnum.Fail, false);
			}

			return true;
		}

		private static void Set_AdjustedOldSetups(out List<Installation> adjustedOldSetups)
		{
			adjustedOldSetups = new List<Installation>();
			if (UpdVersions == null || UpdVersions.Count == 0)
			{
				adjustedOldSetups = PastSetups;
			}
			else
			{
				bool updFound;
				foreach (Installation setup in PastSetups)
				{
					updFound = false;
					foreach (Version v in UpdVersions)
					{
						if (setup.DisplayVersion.Major == v.Major && setup.DisplayVersion.Minor == v.Minor && setup.DisplayVersion.Build == v.Build)
						{
							updFound = true;
							break;
						}
					}

					if (!updFound)
						adjustedOldSetups.Add(setup);
				}
			}
		}

		private static void SetUpdVersions()
		{
			string UpdVersionsStr = iniSetupReader.IniReadValue("Upgrade", "UpdVersions");
			UpdateLogText("UpdVersionsStr=" + UpdVersionsStr, TaskResultEnum.Neutral, false);

			if (string.IsNullOrWhiteSpace(UpdVersionsStr))
				return;

			StringBuilder sb = new StringBuilder();

			// trim the end, should be trimmed, is correct. Still check it
			UpdVersionsStr = UpdVersionsStr.TrimEnd(new char[]{';'});
			string[] updVersions = UpdVersionsStr.Split(new char[] { ';' });
			if (updVersions == null || updVersions.Length == 0)
				throw new Exception("Unable to parse CustomSetup.INI, [Upgrade], BackwardCompatibleVersions value. Proper format is BackwardCompatibleVersions=version1;version2;");

			// The list is created before parsing, so a value with only unparsable entries leaves
			// an empty list, which Set_AdjustedOldSetups treats the same as having no update
			// versions.
			UpdVersions = new List<Version>();
			foreach (string v in updVersions)
			{
				try
				{
					Version version = new Version(v);
					UpdVersions.Add(version);

					if (sb.Length != 0)
						sb.Append(", ");
					sb.Append("v" + version.Major + "." + version.Minor + "." + version.Build);
				}
				catch (Exception ex)
				{
					// A bad entry is logged and skipped; the remaining entries are still parsed.
					UpdateLogText("Unable to convert string " + v + " into Version. " + ex.Message, TaskResultEnum.Fail, false);
				}
			}

			// SET
			if (sb.Length != 0)
				UpgradeVersionsStr = sb.ToString();
		}

		/// <summary>
		/// IsUpgrade is true only when [Upgrade] Upgrade equals "1" after trimming, for example " 1
		/// ".
		/// </summary>
		private static void SetIsUpgrade()
		{
			string Upgrade = iniSetupReader.IniReadValue("Upgrade", "Upgrade");
			if (string.IsNullOrWhiteSpace(Upgrade))
			{
				IsUpgrade = false;
			}
			else
			{
				Upgrade = Upgrade.Trim();
				if (string.Compare(Upgrade, "1", true) == 0)
				{
					IsUpgrade = true;
					UpdateLogText("This is Upgrade.", TaskResultEnum.Neutral, false);
				}
				else
					IsUpgrade = false;
			}
		}

		/// <summary>
		/// Each known id that Installation.TryParseInstallation accepts is added to PastSetups,
		/// whatever status the parsed installation has.
		/// </summary>
		private static void SetOldKnownSetupsProperties()
		{
			// known Old setups
			if (knownOldSetupsIds != null && knownOldSetupsIds.Length > 0)
			{
				Installation pastSetup;
				foreach (string knownOldSetupId in knownOldSetupsIds)
				{
					if (PastSetups.Where(x => string.Compare(x.ID, knownOldSetupId, true) == 0) == null)
						continue;

					pastSetup = new Installation();
					if (Installation.TryParseInstallation(knownOldSetupId, out pastSetup))
						PastSetups.Add(pastSetup);
				}
			}
		}

		private static bool SetPropertiesFromIni()
		{
			if (iniSetupFile.Exists)
			{
				string section = "Upgrade";

				// used by CheckOtherVersions mechanism
				OemName = iniSetupReader.IniReadValue(section, "OemName");
				string IdsStr = iniSetupReader.IniReadValue(section, "Versions");
				string[] IDs = IdsStr.Split(new char[] { ',' });
				if (IDs == null || IDs.Length == 0)
					return true;

				string IDstr;
				string[] someStrs;
				foreach (string ID in IDs)
				{
					IDstr = iniSetupReader.IniReadValue(section, ID);
					if (IDstr.Length == 0)
						continue;
					someStrs = IDstr.Split(new char[] { ',' });
					if (someStrs == null || someStrs.Length == 0)
						continue;
					foreach (string Id2 in someStrs)
					{
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Reads [Upgrade] CurrentVersion, retrying once after iniReadDelay if the read throws, and
		/// parses it straight into Installation.CurrentVersion. A null or malformed value, such as
		/// "10.x", makes Version.TryParse fail, and the method returns false.
		/// </summary>
		private static bool SetCurrentVersion()
		{
			// parse version
			string currentVersionStr = null;
			string iniSection = "Upgrade";
			try
			{
				currentVersionStr = iniSetupReader.IniReadValue(iniSection, "CurrentVersion");
			}
			catch
			{
				Thread.Sleep(iniReadDelay);
				try
				{
					currentVersionStr = iniSetupReader.IniReadValue(iniSection, "CurrentVersion");
				}
				catch { }
			}

			if (!Version.TryParse(currentVersionStr, out Installation.CurrentVersion))
				return false;

			return true;
		}

		/// <summary>
		/// Scans the Setups key in the process's default registry view and, in a 64-bit process,
		/// also in the 32-bit view, so entries written by 32-bit installers are included.
		/// Duplicates are removed by id in SetSetupPropertiesFromRegistry.
		/// </summary>
		private static void CheckPropertiesFromRegistry()
		{
			string setupsSubKey = "SOFTWARE\\GALVINEX\\Setups";
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(setupsSubKey);
			if (regKey != null)
				SetSetupPropertiesFromRegistry(regKey);

			if (System.Environment.Is64BitProcess)
			{
				RegistryKey regKey32Bits = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
				if (regKey32Bits != null)
				{
					regKey = regKey32Bits.OpenSubKey(setupsSubKey);
					if (regKey != null)
						SetSetupPropertiesFromRegistry(regKey);
				}
			}
		}

		/// <summary>
		/// Treats each value name under the key as an installation id. Parsed installations are
		/// sorted into the Past, Future or Present list by Status, unless that list already holds
		/// the same id, compared without case. Names that fail to parse, or that throw, are skipped
		/// individually.
		/// </summary>
		private static void SetSetupPropertiesFromRegistry(RegistryKey otherSetupsKey)
		{
			Installation anInstallation;
			List<Installation> someInstallations;
			foreach (string instIdKey in otherSetupsKey.GetValueNames())
			{
				// all these keys should be GUIDs which can be Parsed to Installation structures!
				try
				{
					anInstallation = null;
					if (Installation.TryParseInstallation(instIdKey, out anInstallation))
					{
						if (anInstallation == null)
							continue;

						if (anInstallation.Status == Installation.InstStatusEnum.Past)
						{
							someInstallations = PastSetups.Where(x => string.Compare(x.ID, instIdKey, true) == 0).ToList();
							if (someInstallations == null || someInstallations.Count == 0)
								PastSetups.Add(anInstallation);
						}
						else if (anInstallation.Status == Installation.InstStatusEnum.Future)
						{
							someInstallations = FutureSetups.Where(x => string.Compare(x.ID, instIdKey, true) == 0).ToList();
							if (someInstallations == null || someInstallations.Count == 0)
								FutureSetups.Add(anInstallation);
						}
						else if (anInstallation.Status == Installation.InstStatusEnum.Present)
						{
							someInstallations = CurrentSetups.Where(x => string.Compare(x.ID, instIdKey, true) == 0).ToList();
							if (someInstallations == null || someInstallations.Count == 0)
								CurrentSetups.Add(anInstallation);
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Builds a comma-separated "name vversion" list, for example "A v1.2.3, B v4.5.6". Entries
		/// without a display name are skipped, and an exception for one entry skips only that
		/// entry.
		/// </summary>
		private static void GenerateProductsList(List<Installation> setups, out StringBuilder setupsStr)
		{
			setupsStr = new StringBuilder();
			foreach (Installation setup in setups)
			{
				try
				{
					if (string.IsNullOrEmpty(setup.DisplayName))
					{
						continue;
					}

					if (setupsStr.Length > 0)
						setupsStr.Append(", ");
					setupsStr.Append(setup.DisplayName + " v" + setup.DisplayVersion.ToString());
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Reads DisplayVersion from the InstallProperties of the Windows Installer products
		/// registered under the LocalSystem (S-1-5-18) user data keys listed below. The first
		/// product with a non-empty version is evaluated, and a true result logs the problem and
		/// shows a message box unless silent.
		/// </summary>
		private static bool IsUnUpgradeableVersionInstalled()
		{
			string[] guids = new string[]
			{
				@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\C6A75C16E546A5D49AD55F4713E663E5\InstallProperties",
				@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\258B24D36FE720E4AAA4F57AA46CAF5D\InstallProperties",
				@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\152CBB0F01EF516489FE51F81082F346\InstallProperties"
			};

			string key;
			string oldVersionStr;
			Version oldVersion;
			Version oldVersionLowered;
			string errStr;
			foreach (string guid in guids)
			{
				key = guid;
				oldVersionStr = GetOldVersion(key);
				if (!string.IsNullOrEmpty(oldVersionStr))
				{
					oldVersion = new Version(oldVersionStr);
					oldVersionLowered = new Version(oldVersion.Major.ToString() + "." + oldVersion.Minor.ToString());
					if (oldVersionLowered <= oldVersion)
					{
						errStr = "Setup has detected old version of GALVINEX v10 products installed on this computer. Please uninstall all older versions of GALVINEX v10 Products and run the setup again to install this version.";
						UpdateLogText(errStr, TaskResultEnum.Fail, true);
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Registry.GetValue returns null when the key is missing and the empty default when only
		/// the value is missing; a failed read or cast is swallowed and also gives null.
		/// </summary>
		private static string GetOldVersion(string key)
		{
			string oldVersion = null;
			try
			{
				oldVersion = (string)Registry.GetValue(key, "DisplayVersion", string.Empty);
			}
			catch { }

			return oldVersion;
		}

		/// <summary>
		/// Checks several reboot markers in turn and returns true at the first hit: the servicing
		/// RebootPending subkey, the Windows Update RebootRequired subkey, pending file rename
		/// operations, any HKLM RunOnce value, and HKCU RunOnce values other than ones containing
		/// "ISSetupPrereq". Each check has its own try block, so a missing key only moves on to the
		/// next check.
		/// </summary>
		private static bool IsPendingReboot()
		{
			#region Win7/2k8 way
			RegistryKey rk;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing");
				if (rk != null)
				{
					string[] subkeys = rk.GetSubKeyNames();
					if (subkeys.Contains("RebootPending"))
						return true;
				}
			}
			catch { }
			#endregion

			#region WinXP and Win Vista way
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update");
				if (rk != null)
				{
					string[] subkeys = rk.GetSubKeyNames();
					if (subkeys.Contains("RebootRequired"))
						return true;
				}
			}
			catch { }
			#endregion

			#region other method
			string[] subKeys;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
				// Only the first pending rename entry is inspected. If "Setup.exe" appears in it
				// after position 1, such as in "\??\C:\Temp\Setup.exe", no reboot is reported; if
				// it is absent or sits at position 0 or 1, the method returns true.
				subKeys = (string[])rk.GetValue("PendingFileRenameOperations");
				if(subKeys != null && subKeys.Length > 0)
				{
					// removed = sometimes is ok (eg. chmsqlx dll)
					// when no msi reboot required
					string pendingOpExpr = "Setup.exe";
					int posn = subKeys[0].IndexOf(pendingOpExpr, StringComparison.CurrentCultureIgnoreCase);
					if(posn > 1)
					{
						// indicates that Setup.exe was not copied yet => Setup is working
						// not rebbot pending
					}
					else
						return true;
				}
			}
			catch{}
			#endregion
			
			#region Win7/2k8 way
			string[] runOnceValues = null;
			try
			{
				// Any value in the machine-wide RunOnce key counts as a pending reboot.
				rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
				runOnceValues = rk.GetValueNames();
				if (runOnceValues != null && runOnceValues.Length != 0)
					return true;
			}
			catch { }

			// check in Current User
			try
			{
				rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
				runOnceValues = rk.GetValueNames();
				if (runOnceValues != null && runOnceValues.Length != 0)
				{
					foreach (string setupName in runOnceValues)
					{
						if (string.IsNullOrEmpty(setupName))
							continue;
						// Entries whose name contains "ISSetupPrereq" are skipped, and the first
						// other non-empty name counts as a pending reboot.
						if (setupName.Contains("ISSetupPrereq"))
							continue;
						return true;
					}
				}
			}
			catch { }
			#endregion
			
			return false;
		}

		/// <summary>
		/// Succeeds when the setup INI exists and [Configuration] ConfigureSystem can be read,
		/// retrying once after iniReadDelay; the value read is not used.
		/// </summary>
		private static bool CheckIni()
		{
			if(iniSetupReader == null) iniSetupReader = new IniFile(iniSetupFile.FullName);

			// validate ini
			if(!iniSetupFile.Exists)
				return false;

			string section = "Configuration";
			string key = "ConfigureSystem";

			string val = string.Empty;
			try
			{
				val = iniSetupReader.IniReadValue(section, key);
			}
			catch(Exception ex)
			{
				// could be an IO operation
				UpdateLogText("First attempt. " + ex.Message, TaskResultEnum.Fail, false);
				Thread.Sleep(iniReadDelay);
				try
				{
					val = iniSetupReader.IniReadValue(section, key);
				}
				catch(Exception ex2)
				{
					UpdateLogText("Second attempt. " + ex2.Message, TaskResultEnum.Fail, false);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Runs four platform checks in a fixed order; the first failure is logged with a message
		/// box, unless silent, and returns false.
		/// </summary>
		private static bool IsPlatformSupported()
		{
			string errMsg = string.Empty;

			if(!IsProcessorSupported())
			{
				errMsg = "This installation package is not supported on this platform.";
				UpdateLogText(errMsg, TaskResultEnum.Fail, true);
				return false;
			}

			string strOsSupErr = null;
			if(!IsOsSupported(out strOsSupErr))
			{
				errMsg = "This installation package is not supported on this Operating System. " + strOsSupErr;
				UpdateLogText(errMsg, TaskResultEnum.Fail, true);
				return false;
			}

			// home edition turning into workstation
			if(IsHomeEditionOs())
			{
				errMsg = "This installation package is not supported on Windows Home Edition.";
				UpdateLogText(errMsg, TaskResultEnum.Fail, true);
				return false;
			}

			// server only OS (turned into a Workstation)
			if(!CheckServerOnly())
			{
				errMsg = "This installation package is recommended for server-class operating systems only.";
				UpdateLogText(errMsg, TaskResultEnum.Fail, true);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Compares the running OS version with [Platform] MinOs. For example, MinOs=6.1 against
		/// 10.0.19045 gives a positive CompareTo, so the OS is supported. An empty or malformed
		/// MinOs makes the Version constructor throw, which returns false with a format message.
		/// </summary>
		private static bool IsOsSupported(out string errMsg)
		{
			errMsg = null;

			try
			{
				Version minVersion = new Version(iniSetupReader.IniReadValue("Platform", "MinOs"));
				Version actualVersion = Environment.OSVersion.Version;
				int cmp = actualVersion.CompareTo(minVersion);
				return (cmp >= 0);
			}
			catch (Exception ex)
			{
				errMsg = "Version specified in " + iniSetupFile.Name + " might have a wrong format. " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// ProcType "x32", matched exactly and with case, requires a 32-bit OS; any other value,
		/// including empty, requires a 64-bit OS. An exception returns true.
		/// </summary>
		private static bool IsProcessorSupported()
		{
			try
			{
				if (string.Compare(iniSetupReader.IniReadValue("Platform", "ProcType"), "x32") == 0)
					return (!(Environment.Is64BitOperatingSystem));
				else
					return Environment.Is64BitOperatingSystem;
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// HomeEdition=1 in the INI forces a true result, so IsPlatformSupported then fails.
		/// Otherwise the VER_SUITE_PERSONAL bit from GetVersionEx decides, and any failure gives
		/// false.
		/// </summary>
		private static bool IsHomeEditionOs()
		{
			try
			{
				if (string.Compare(iniSetupReader.IniReadValue("Platform", "HomeEdition"), "1") == 0)
					return true;
			}
			catch
			{ }

			OSVERSIONINFOEX osVersionInfo;
			try
			{
				// http://mytecbits.com/microsoft/dot-net/detect-edition-using-oswlist
				osVersionInfo = new OSVERSIONINFOEX();
				// The native call reads this size to decide which structure version to fill, so it
				// must be set before the call.
				osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
				if(!GetVersionEx(ref osVersionInfo))
					return false;
				return ((osVersionInfo.wSuiteMask & VER_SUITE_PERSONAL) != 0);
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// With ServerOnly=1, a workstation product type fails the check, as reported by
		/// Helper.IsWorkstation; any other setting, or an exception, passes.
		/// </summary>
		private static bool CheckServerOnly()
		{
			try
			{
				if (string.Compare(iniSetupReader.IniReadValue("Platform", "ServerOnly"), "1") == 0)
					return !(Helper.IsWorkstation());
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Field order and types follow the native OSVERSIONINFOEX layout, with szCSDVersion
		/// marshalled as a fixed 128-character buffer; changing the order or sizes would break
		/// GetVersionEx.
		/// </summary>
		private struct OSVERSIONINFOEX
		{

			public int dwOSVersionInfoSize;
			public int dwMajorVersion;
			public int dwMinorVersion;
			public int dwBuildNumber;
			public int dwPlatformId;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string szCSDVersion;
			public short wServicePackMajor;
			public short wServicePackMinor;
			public short wSuiteMask;
			public byte wProductType;

			public byte wReserved;

		}

		/// <summary>
		/// True only when GetVersionEx succeeds and wProductType equals VER_NT_WORKSTATION; any
		/// failure or exception gives false.
		/// </summary>
		private static bool IsWorkstation()
		{
			try
			{
				// http://mytecbits.com/microsoft/dot-net/detect-edition-using-oswlist
				OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();
				osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
				if (!GetVersionEx(ref osVersionInfo))
					return false;

				return (osVersionInfo.wProductType == VER_NT_WORKSTATION);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Reads a [Configuration] key and returns true only for "1" after trimming, so " 1 " is
		/// true and "yes" is false. A missing key or an exception gives false.
		/// </summary>
		private static bool TakeConfigurationFromIni(string task)
		{
			try
			{
				return string.Compare(iniSetupReader.IniReadValue("Configuration", task).Trim(), "1") == 0;
			}
			catch { }

			return false;
		}

		/// <summary>
		/// Collects domain, name and password from one of four sources: new-user settings, the
		/// saved INI, the current Windows user, or explicit setup settings. It then validates them
		/// through UserHelper; MSA accounts skip the password. Any thrown error or non-empty
		/// errDescr is logged with a message box, unless silent, and returns false.
		/// </summary>
		private static bool IsUserValid()
		{
			bool isValid = false;

			string userDomain;
			string userName;

			string strPw = string.Empty;

			string iniSection = "Configuration";
			errDescr = null;
			try
			{
				// user
				if (TakeConfigurationFromIni("UserCreateNewUser"))
				{
					UpdateLogText("Checking New User Creation.", TaskResultEnum.Neutral, false);
					userDomain = iniSetupReader.IniReadValue(iniSection, "NewUserDomainOrServerName");
					if (string.IsNullOrEmpty(userDomain))
						throw new Exception("Server or Domain Name is empty.");

					userName = iniSetupReader.IniReadValue(iniSection, "NewUserName");
					if (string.IsNullOrEmpty(userName))
						throw new Exception("User Name is empty.");

					strPw = iniSetupReader.IniReadValue(iniSection, "NewUserPasswor");
					if (string.IsNullOrEmpty(strPw))
						throw new Exception("User Password Name is empty.");

					string usrGroupName = iniSetupReader.IniReadValue(iniSection, "UserGroup");

					isValid = UserHelper.ValidateNewUser(userDomain, userName, usrGroupName, strPw, out errDescr);
				}
				else
				{
					bool useMsa = false;

					if (TakeConfigurationFromIni("UserUseSavedValues") && iniSavedFile.Exists)
					{
						UpdateLogText("Checking User from Saved Configuration.", TaskResultEnum.Neutral, false);
						string fullUserName = iniSavedReader.IniReadValue("User", "User");
						if (string.IsNullOrEmpty(fullUserName))
							throw new Exception("Full User Name is empty.");
						
						useMsa = TakeConfigurationFromIni("UserUseMsa");

						string[] someStr = fullUserName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
						if (someStr == null || someStr.Length < 2)
							throw new Exception("Full User Name has wrong format.");
						userDomain = someStr[0];
						userName = someStr[1];

						if (!useMsa)
						{
							// The user comes from the saved INI, but the password is read from the
							// setup INI.
							strPw = iniSetupReader.IniReadValue(iniSection, "UserRetypePassword");
							if (string.IsNullOrEmpty(strPw))
								throw new Exception("Saved User Password value is empty.");
						}
					}
					else
					{
						UpdateLogText("Checking User from Setup Configuration.", TaskResultEnum.Neutral, false);
						if (TakeConfigurationFromIni("UserUseCurrentUser"))
						{
							UpdateLogText("Checking Current User.", TaskResultEnum.Neutral, false);
							userDomain = Environment.UserDomainName;
							userName = Environment.UserName;
							strPw = iniSetupReader.IniReadValue(iniSection, "UserRetypePassword");
							if (string.IsNullOrEmpty(strPw))
								throw new Exception("Saved User Password value is empty.");
						}
						else
						{
							userDomain = iniSetupReader.IniReadValue(iniSection, "UserDomainOrServerName");
							if (string.IsNullOrEmpty(userDomain))
								throw new Exception("Server or Domain Name is empty.");

							userName = iniSetupReader.IniReadValue(iniSection, "UserName");
							if (string.IsNullOrEmpty(userName))
								throw new Exception("User Name is empty.");

							// This branch reads UseMsa directly, while the saved-values branch
							// uses the UserUseMsa option.
							useMsa = iniSetupReader.IniReadValue(iniSection, "UseMsa").Trim() == "1";
							if (!useMsa)
							{
								strPw = iniSetupReader.IniReadValue(iniSection, "UserPassword");
								if (string.IsNullOrEmpty(strPw))
									throw new Exception("User Password is empty.");
							}
						}
					}

					if (useMsa)
						isValid = UserHelper.ValidateMsaUser(userDomain, userName, out errDescr);
					else
						isValid = UserHelper.ValidateUser(userDomain, userName, strPw, out errDescr);
				}

				// The validators report problems through errDescr, so a non-empty value is turned
				// into a failure even if isValid is true.
				if(!string.IsNullOrEmpty(errDescr))
					throw new Exception(errDescr);
			}
			catch(Exception ex)
			{
				// unfortunately we may be here after a reboot
				UpdateLogText(ex.Message, TaskResultEnum.Fail, true);
				isValid = false;
			}

			return isValid;
		}

		/// <summary>
		/// Gathers the server name and credentials from the saved INI or the setup INI and hands
		/// them to SqlHelper.ValidateSql along with SqlMinVersion, which defaults to "10.00" when
		/// empty. Any missing value throws, and the exception is logged with a message box and
		/// returns false.
		/// </summary>
		private static bool IsSqlValid()
		{
			string section = "Configuration";
			string serverName = string.Empty;
			string isSqlWin = string.Empty;
			bool winAuth = true;
			string strSqlUsr = string.Empty;
			string strSqlPw = string.Empty;

			string strMinVer = iniSetupReader.IniReadValue(section, "SqlMinVersion");
			if(string.IsNullOrEmpty(strMinVer)) strMinVer = "10.00";

			try
			{
				if (TakeConfigurationFromIni("SqlUseSavedValues") && iniSavedFile.Exists)
				{
					UpdateLogText("Checking SQL from Saved Configuration.", TaskResultEnum.Neutral, false);
					section = "Sql";
					serverName = iniSavedReader.IniReadValue(section, "Server");
					if (string.IsNullOrEmpty(serverName))
						throw new Exception("SQL Server Name is empty.");

					isSqlWin = iniSavedReader.IniReadValue(section, "SqlAuth");
					if (string.IsNullOrEmpty(isSqlWin))
						throw new Exception("SQL Server Authentication Entry is empty.");

					// In the saved INI, SqlAuth=1 selects SQL Server authentication; in the setup
					// INI below, SqlWinAuthentication=1 selects Windows authentication.
					winAuth = !(string.Compare(isSqlWin, "1", true) == 0);
					if (!winAuth)
					{
						strSqlUsr = iniSavedReader.IniReadValue(section, "User");
						if (string.IsNullOrEmpty(strSqlUsr))
							throw new Exception("SQL User Name is required for SQL Server Authentication.");

						// With saved SQL values, the password still comes from the setup INI.
						strSqlPw = iniSetupReader.IniReadValue("Configuration", "SqlRetypePassword");
						if (string.IsNullOrEmpty(strSqlPw))
							throw new Exception("The password for user '" + strSqlUsr + "' should not be empty. Please use SQL Server Mangement Studio to assign a valid passrowd for user '" + strSqlUsr + "'.");
					}

				}
				else
				{
					UpdateLogText("Checking SQL from Setup Configuration.", TaskResultEnum.Neutral, false);
					serverName = iniSetupReader.IniReadValue(section, "SqlServer");
					if (string.IsNullOrEmpty(serverName))
						throw new Exception("SQL Server Name is empty.");

					isSqlWin = iniSetupReader.IniReadValue(section, "SqlWinAuthentication");
					if (string.IsNullOrEmpty(isSqlWin))
						throw new Exception("SQL Server Authentication Entry is empty.");

					winAuth = (string.Compare(isSqlWin, "1", true) == 0);
					if (!winAuth)
					{
						strSqlUsr = iniSetupReader.IniReadValue(section, "SqlUser");
						if (string.IsNullOrEmpty(strSqlUsr))
							throw new Exception("SQL User Name is required for SQL Server Authentication.");

						strSqlPw = iniSetupReader.IniReadValue(section, "SqlPassword");
						if (string.IsNullOrEmpty(strSqlPw))
							throw new Exception("The password for user '" + strSqlUsr + "' should not be empty. Please use SQL Server Mangement Studio to assign a valid passrowd for user '" + strSqlUsr + "'.");
					}
				}

				string error = null;
				if (!SqlHelper.ValidateSql(serverName, winAuth, strSqlUsr, strSqlPw, strMinVer, out error))
					throw new Exception("Errors validating SQL. " + error);
			}
			catch (Exception ex)
			{
				// unfortunately we may be here after a reboot
				UpdateLogText(ex.Message, TaskResultEnum.Fail, true);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Fails when InstallDir is empty, or when a WorkingDir recorded in the 32-bit registry
		/// view differs from it (ignoring case) and InstallDirSkipIfExist is not 1. It then checks
		/// writability: an existing directory passes; otherwise it is created, kept for a second,
		/// and deleted, and a failure to create returns false.
		/// </summary>
		private static bool IsPathValid()
		{
			string iniSection = "Configuration";
			string strPath = iniSetupReader.IniReadValue(iniSection, "InstallDir");

			// 1st check xp32bit/vista64bit
			RegistryKey hklmLocal;
			RegistryKey reg, otherReg;
			string workingDir;
			try
			{
				if(string.IsNullOrEmpty(strPath))
					throw new Exception("Path is not specified.");

				hklmLocal = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

				// 64 OS
				if (hklmLocal == null && IntPtr.Size == 8)
					hklmLocal = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

				reg = hklmLocal.OpenSubKey(@"SOFTWARE\GALVINEX\Installed");

				if(reg != null)
				{
					workingDir = (string)reg.GetValue("WorkingDir", string.Empty);
					if (!string.IsNullOrEmpty(workingDir))
					{
						// For example, a recorded working directory C:\Apps and a requested path
						// c:\apps compare equal, so no conflict is reported.
						if (string.Compare(strPath, workingDir, true) != 0)
						{
							if (string.Compare(iniSetupReader.IniReadValue(iniSection, "InstallDirSkipIfExist"), "1") == 0)
								UpdateLogText("There are products installed to " + workingDir + ". Resuming with that path.", TaskResultEnum.Neutral, false);
							else
								throw new Exception("There are products installed to " + workingDir + ". Can not install to " + strPath + ".");
						}
					}
				}
			}
			catch(Exception ex)
			{
				// unfortunately we may be here after a reboot
				UpdateLogText(ex.Message, TaskResultEnum.Fail, false);
				return false;
			}

			// 2nd check if can create
			try
			{
				DirectoryInfo diTargetDir = new DirectoryInfo(strPath);
				if(diTargetDir.Exists)
					return true;
				diTargetDir.Create();
				Thread.Sleep(1000);
				try
				{
					// remove version for now
					// later versions may need it
					diTargetDir.Delete();
				}
				catch{}
			}
			catch(Exception ex)
			{
				// unfortunately we may be here after a reboot
				UpdateLogText(ex.Message, TaskResultEnum.Fail, false);
				return false;
			}

			return true;
		}

		/// <summary>
		/// True when the current Windows identity is in the built-in Administrators role.
		/// </summary>
		private static bool IsUserAdmin()
		{
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);

			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Opens or creates the named mutex and waits up to one second to own it; a timeout or any
		/// exception means another instance is assumed and returns false.
		/// </summary>
		private static bool IsSingleInstance()
		{
			try
			{
				mutex = new Mutex(false, myID);
				if(mutex.WaitOne(TimeSpan.FromSeconds(1), false)) return true;
			}
			catch{}

			return false;
		}

		/// <summary>
		/// DoLog must equal "1", ignoring case, for the log to be written. An empty LogFilePath
		/// restores the TEMP default; any other value is used as the full file path. A failure here
		/// is logged with a message box and returns false.
		/// </summary>
		private static bool SetLogFile()
		{
			string section = "Log";

			try
			{
				doLog = string.Compare(iniSetupReader.IniReadValue(section, "DoLog"), "1", true) == 0;
			}
			catch(Exception ex)
			{
				UpdateLogText(ex.Message, TaskResultEnum.Fail, false);
			}

			// check if we can log and delete old log if exists
			try
			{
				string newPath = iniSetupReader.IniReadValue(section, "LogFilePath");
				if(string.IsNullOrEmpty(newPath))
					logFilePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), logFileName);
				else
				{
					logFilePath = newPath;
					FileInfo oldLogFile = new FileInfo(logFilePath);
					if(!oldLogFile.Exists) oldLogFile.Delete();
				}
			}
			catch(Exception ex)
			{
				string msgErrDelLogFile = "Could not delete old log file. " + logFilePath + ". " + ex.Message;
				UpdateLogText(msgErrDelLogFile, TaskResultEnum.Fail, true);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Starts a new buffer, replacing any earlier log text, with the app name and local start
		/// time.
		/// </summary>
		private static bool GenerateLogTextHeader()
		{
			logText = new StringBuilder("This is " + myName + " app log.\n\r");
			logText.AppendLine("Started " + DateTime.Now);
			return true;
		}

		/// <summary>
		/// continuously add info to a Log file, silent indicates if messaggeboxex must be used or not
		/// </summary>
		/// <param name="text">information that gets written to string builder</param>
		/// <param name="taskResult">flag to show task result and color</param>
		/// <param name="showMessage">if silent flag is not set to on silent mode, assure user gets notified of error</param>
		private static bool UpdateLogText(string text, TaskResultEnum taskResult, bool showMessage)
		{
			// For example, text "X" with Fail becomes "X Installation Check Failed."; with Neutral
			// it stays "X". The method always returns true.
			string strRes = string.Empty;
			switch(taskResult)
			{
				case TaskResultEnum.Success:
					strRes = " Success";
					break;
				case TaskResultEnum.Fail:
					strRes = " Installation Check Failed.";
					break;
				case TaskResultEnum.Neutral:
					break;
				default:
					break;
			}
			if(!silent && showMessage)	MessageBox.Show(text + strRes, myName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			logText.AppendLine(text + strRes);
			return true;
		}

		/// <summary>
		/// Deletes the previous log first; if that fails, it logs the error and writes to the same
		/// path with "_2" appended instead. The error line is added to the buffer before writing,
		/// so it appears in the saved file. Text is written as ASCII, so non-ASCII characters
		/// become '?'.
		/// </summary>
		private static void SaveLogToFile()
		{
			try
			{
				FileInfo logFileInfo = new FileInfo(logFilePath);
				try
				{
					if (logFileInfo.Exists)
						logFileInfo.Delete();
				}
				catch (Exception ex)
				{
					string error = "Could not delete old log file. " + logFilePath + ". " + ex.Message + ". Trying to rename it.";
					UpdateLogText(error, TaskResultEnum.Fail, true);
					logFileInfo = new FileInfo(logFilePath + "_2");
					if (logFileInfo.Exists)
						logFileInfo.Delete();
				}

				// The file was just deleted, so append mode still starts an empty file unless the
				// delete was skipped.
				TextWriter tsw = new StreamWriter(logFileInfo.FullName, true, System.Text.Encoding.ASCII);

				string text = logText.ToString();
				tsw.Write(text);
				tsw.Close();
			}
			catch(Exception ex)
			{
				if(!silent)	MessageBox.Show("Failed to save log file " + ex.Message, myName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Writes the DWORD 1 through Registry.SetValue, which creates the key if it is missing; a
		/// failure, such as missing rights, is logged with a message box and returns false.
		/// </summary>
		private static bool SaveSuccessToReg()
		{
			try
			{
				Registry.SetValue(regKey, regVarName, 1, RegistryValueKind.DWord);
			}
			catch(Exception ex)
			{
				UpdateLogText("Could not save success registry entry. " + ex.Message, TaskResultEnum.Fail, true);
				return false;
			}

			return true;
		}
	}
}
