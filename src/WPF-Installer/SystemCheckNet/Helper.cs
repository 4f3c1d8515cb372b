/*
 * Wraps two Windows queries. One runs a program from the system folder and captures its console
 * output and exit code. The other asks the Win32 version API whether the machine is a workstation
 * edition. Both turn failures into a return value, -1 or false, instead of throwing.
 */
using System;

using System.Diagnostics;
using System.IO;

using System.Runtime.InteropServices;

namespace SystemCheckNet
{
	public static class Helper
	{
		public static int RunWinApp(string appName, string param, out string output)
		{
			int result = 0;
			output = null;

			// Path.Combine roots appName in the system directory, so callers pass a bare file name
			// such as Dism.exe; an absolute appName would replace the folder.
			string apppath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), appName);

			try
			{
				ProcessStartInfo initInfo = new ProcessStartInfo(apppath);
				initInfo.UseShellExecute = false;
				initInfo.Arguments = param;
				initInfo.RedirectStandardOutput = true;
				initInfo.CreateNoWindow = true;

				Process aproces = Process.Start(initInfo);
				// Reading all output before WaitForExit lets the child finish even when it writes
				// more than the pipe buffer holds; output stays null if the process cannot be
				// started.
				output = aproces.StandardOutput.ReadToEnd();
				aproces.WaitForExit();
				result = aproces.ExitCode;

				initInfo.Arguments = null;
				aproces = null;
			}
			catch (Exception)
			{
				result = -1;
			}

			return result;
		}

		#region Windows OS Workstation or Server

		private const int VER_NT_WORKSTATION = 1;
		private const int VER_NT_DOMAIN_CONTROLLER = 2;
		private const int VER_NT_SERVER = 3;
		private const int VER_SUITE_SMALLBUSINESS = 1;
		private const int VER_SUITE_ENTERPRISE = 2;
		private const int VER_SUITE_TERMINAL = 16;
		private const int VER_SUITE_DATACENTER = 128;
		private const int VER_SUITE_SINGLEUSERTS = 256;
		private const int VER_SUITE_PERSONAL = 512;
		private const int VER_SUITE_BLADE = 1024;


		[StructLayout(LayoutKind.Sequential)]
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

		[DllImport("kernel32.dll", EntryPoint = "GetVersionEx")]
		private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

		public static bool IsWorkstation()
		{
			try
			{
				OSVERSIONINFOEX osVersionInfo = new OSVERSIONINFOEX();

				// The API reads this size field to tell which structure it was given, so it must
				// be set before the call.
				osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
				
				if (!GetVersionEx(ref osVersionInfo))
					return false;

				// Only product type 1 counts. Domain controllers (2), servers (3), a false return
				// and any exception all give false.
				return osVersionInfo.wProductType == VER_NT_WORKSTATION ;
			}
			catch
			{
				return false;
			}
		}

		#endregion

	}
}
