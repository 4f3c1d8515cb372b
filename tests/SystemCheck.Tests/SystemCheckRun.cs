using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SystemCheckNet.Tests
{
	/// <summary>Runs the built SystemCheck.exe as its users do, "mono SystemCheck.exe mode=Silent",
	/// from a temporary folder two levels below the CustomSetup.ini that the test writes,
	/// with TEMP and Mono's registry (MONO_REGISTRY_PATH) in temporary folders</summary>
	public class SystemCheckRun : IDisposable
	{
		private string m_Root;
		private Dictionary<string, Dictionary<string, string>> m_Ini = new Dictionary<string, Dictionary<string, string>>();

		public Dictionary<string, string> Variables = new Dictionary<string, string>();
		public string Log;

		public SystemCheckRun()
		{
			// A fresh GUID folder per run keeps the ini, registry, TEMP and log of parallel tests
			// apart.
			m_Root = Path.Combine(Path.GetTempPath(), "SystemCheckTest" + Guid.NewGuid().ToString("N"));
			// SystemCheck.exe runs from setup/bin, two levels below the CustomSetup.ini that Run
			// writes to m_Root.
			Directory.CreateDirectory(Path.Combine(m_Root, "setup", "bin"));
			Directory.CreateDirectory(Path.Combine(m_Root, "temp"));

			// passes every check that is switched on here
			Set("General", "SilentAcceptLicenseAgreement", "1");
			Set("Log", "DoLog", "1");
			Set("Platform", "ProcType", "x64");
			Set("Platform", "MinOs", "6.1");
			Set("Upgrade", "OemName", "GALVINEX");
			Set("Upgrade", "CurrentVersion", "11.2.0");
			Set("Configuration", "ConfigureSystem", "1");
		}

		public string Root
		{
			get { return m_Root; }
		}

		public string RegistryPath
		{
			get { return Path.Combine(m_Root, "registry"); }
		}

		public void Set(string section, string key, string value)
		{
			if (!m_Ini.ContainsKey(section))
				m_Ini[section] = new Dictionary<string, string>();
			m_Ini[section][key] = value;
		}

		/// <summary>Seeds string values under a key of HKEY_LOCAL_MACHINE in Mono's registry files</summary>
		public void SeedRegistry(string key, params string[] namesAndValues)
		{
			// Mono keeps each key as a folder with a lower-case name. Names and values go into the
			// XML unescaped, so they must not hold <, & or quotes.
			string folder = Path.Combine(RegistryPath, "LocalMachine", key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
			Directory.CreateDirectory(folder);
			string values = "<values>\n";
			// An odd last argument is ignored. With no pairs, the file is rewritten with no
			// values, which clears what was seeded before.
			for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
				values += "<value name=\"" + namesAndValues[i] + "\" type=\"string\">" + namesAndValues[i + 1] + "</value>\n";
			File.WriteAllText(Path.Combine(folder, "values.xml"), values + "</values>\n");
		}

		/// <summary>Puts the Windows stand-ins of stubs/ (Win32 calls, Dism.exe) into the run's environment,
		/// with accounts and feature state files of these lines in the run's folder</summary>
		public void UseWindowsStandIns(string accounts, string features)
		{
			// Five levels up from the test output folder leads to stubs/, so this depends on the
			// build output layout.
			string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
			Variables["PATH"] = stubs + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
			Variables["LD_LIBRARY_PATH"] = Path.Combine(stubs, "bin");
			Variables["LD_PRELOAD"] = Path.Combine(stubs, "bin", "libkernel32.so");
			Variables["WIN32_STUB_ACCOUNTS"] = Path.Combine(m_Root, "accounts.txt");
			Variables["DISM_STUB_STATE"] = FeaturesFile;
			File.WriteAllText(Variables["WIN32_STUB_ACCOUNTS"], accounts + "\n");
			File.WriteAllText(FeaturesFile, features + "\n");
		}

		public string FeaturesFile
		{
			get { return Path.Combine(m_Root, "features.txt"); }
		}

		/// <summary>Runs SystemCheck.exe mode=Silent; Log holds the text of the log file, where [Log] LogFilePath
		/// or else TEMP puts it, or null when none was written</summary>
		public int Run()
		{
			// Sections and keys come out in the order they were first set. Setting a key again
			// replaces its value in place, so no key is written twice.
			string ini = string.Join("\n", m_Ini.Select(s => "[" + s.Key + "]\n" + string.Join("\n", s.Value.Select(kv => kv.Key + "=" + kv.Value))));
			File.WriteAllText(Path.Combine(m_Root, "CustomSetup.ini"), ini + "\n");

			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemCheck.exe") + "\" mode=Silent");
			info.UseShellExecute = false;
			info.WorkingDirectory = Path.Combine(m_Root, "setup", "bin");
			info.EnvironmentVariables["TEMP"] = Path.Combine(m_Root, "temp");
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
			// These are applied after TEMP and MONO_REGISTRY_PATH, so a test can override either.
			foreach (KeyValuePair<string, string> kv in Variables)
				info.EnvironmentVariables[kv.Key] = kv.Value;

			using (Process process = Process.Start(info))
			{
				// 120000 ms is two minutes.
				if (!process.WaitForExit(120000))
				{
					process.Kill();
					throw new TimeoutException("SystemCheck.exe did not end");
				}

				string logFile;
				// The constructor always sets the Log section, so this lookup cannot miss the
				// section. An empty LogFilePath falls back to TEMP.
				if (!m_Ini["Log"].TryGetValue("LogFilePath", out logFile) || logFile.Length == 0)
					logFile = Path.Combine(m_Root, "temp", "IcoPrepareSystem.log");
				// A null Log makes the tests' Contains asserts fail.
				Log = File.Exists(logFile) ? File.ReadAllText(logFile) : null;
				return process.ExitCode;
			}
		}

		public void Dispose()
		{
			// Cleanup is best effort, so a folder that cannot be deleted is left in TEMP instead
			// of failing the test.
			try { Directory.Delete(m_Root, true); }
			catch { }
		}
	}
}
