/*
 * Checks account prerequisites for an installation. ValidateNewUser proves an account can be
 * created by creating it, setting its password and optional group membership, then deleting it,
 * using the WinNT provider for the local machine and LDAP for a domain. ValidateUser attempts a
 * network logon with the given credentials. ValidateMsaUser checks the OS version and, through
 * Dism run by Helper.RunWinApp, an Active Directory PowerShell feature. ValidateNewUser and
 * ValidateUser report failures as false with errDescr, while ValidateMsaUser throws, as
 * ValidateNewUser does for empty arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Security.Principal;            // impersonation
using System.Runtime.InteropServices;       // impersonation 

using System.DirectoryServices;             // ad checks
using System.Diagnostics;                   // Process, ProcessStartInfo

/* ====================================================================================================================================================== */

namespace SystemCheckNet
{
    public static class UserHelper
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(String username, String domain, String password, LogonTypes logonType, LogonProviders logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /* ====================================================================================================================================================== */

        private enum LogonTypes : uint
        {
              /// <summary>
              /// Values are the Win32 logon type codes passed straight to LogonUser.
              /// </summary>
              Interactive           = 2
            , Network               = 3
            , Batch                 = 4
            , Service               = 5
            , NetworkCleartext      = 8
            , NewCredentials        = 9
        }

        private enum LogonProviders : uint
        {
              Default               = 0
            , WinNT35               = 1
            , WinNT40               = 2
            , WinNT50               = 3
        }

        /* ====================================================================================================================================================== */

		public static bool ValidateNewUser(string domain, string username, string group, string password, out string errDescr)
		{
			errDescr = string.Empty;

			// This check sits outside the try, so empty arguments throw to the caller instead of
			// returning false.
			if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
				throw new Exception("Invalid credentials. Domain/Server name, Username, Password should not be empty.");

			try
			{
				// A domain equal to this computer's name, ignoring case, means a local account;
				// any other value is used as an LDAP path.
				if (string.Compare(domain, Environment.MachineName, true) == 0)
					ValidateNewUserLocalMachine(username, group, password);
				else
					ValidateNewUserDomain(username, domain, group, password);
			}
			catch (Exception e)
			{
				errDescr = e.Message;
				return false;
			}
			return true;
		}

		private static void ValidateNewUserDomain(string username, string domain, string group, string password)
		{
			DirectoryEntry deDomain = null;
			DirectoryEntry deUser = null;
			DirectoryEntry deGroup = null;

			// Connect to the domain
			try
			{
				deDomain = new DirectoryEntry(@"LDAP://" + domain);
				// The account is created under the domain root as CN=username and committed before
				// its password is set.
				deUser = deDomain.Children.Add("CN=" + username, @"user");
				deUser.Properties["sAMAccountName"].Value = username;
				deUser.CommitChanges();
			}
			catch (Exception e)
			{
				if (deUser != null)
					deUser.Close();

				if (deDomain != null)
					deDomain.Close();

				// Only the message is carried on; ValidateNewUser catches it into errDescr.
				throw new Exception(e.Message);
			}

			try
			{
				// Set the password
				deUser.Invoke(@"SetPassword", new object[] { password });
				deUser.CommitChanges();

				if (!string.IsNullOrEmpty(group))
				{
					deGroup = new DirectoryEntry(@"LDAP://" + group);

					// Add as member
					deGroup.Properties["member"].Add(deUser.Properties["distinguishedName"].Value);
					deGroup.CommitChanges();
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			finally
			{
				// The probe account is deleted here whether or not the password or group step
				// failed, and errors from the deletion are ignored.
				try { deUser.DeleteTree(); deUser.CommitChanges(); }
				catch { }

				if (deGroup != null)
					deGroup.Close();

				if (deUser != null)
					deUser.Close();

				if (deDomain != null)
					deDomain.Close();
			}
		}

		private static void ValidateNewUserLocalMachine(string username, string group, string password)
		{
			DirectoryEntry deDomain = null;
			DirectoryEntries deUsers = null;
			DirectoryEntry deUser = null;

			// Connect to the local computer
			try
			{
				// The WinNT provider binds to the local computer; the password is set before the
				// single commit that creates the account.
				deDomain = new DirectoryEntry(@"WinNT://" + Environment.MachineName + ",computer");
				deUsers = deDomain.Children;
				deUser = deUsers.Add(username, @"user");
				deUser.Invoke(@"SetPassword", new object[] { password });
				deUser.CommitChanges();
			}
			catch (Exception e)
			{
				if (deUser != null)
					deUser.Close();

				if (deDomain != null)
					deDomain.Close();

				throw new Exception(e.Message);
			}

			try
			{
				if (!string.IsNullOrEmpty(group))
				{
					// Here group is looked up by its plain name among the computer's children, and
					// the user is added by its ADsPath.
					using (DirectoryEntry deGroup = deDomain.Children.Find(group, @"group"))
						if (deGroup != null)
							deGroup.Invoke(@"Add", new object[] { deUser.Path.ToString() });
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			finally
			{
				// Removing the entry from the computer's children deletes the probe account;
				// failures are ignored.
				try { deUsers.Remove(deUser); }
				catch { }

				if (deUser != null)
					deUser.Close();

				if (deDomain != null)
					deDomain.Close();
			}
		}

		/* ====================================================================================================================================================== */

		// Check a user against a domain
		public static bool ValidateUser(string domain, string username, string password, out string errDescr)
		{
			errDescr = null;
			WindowsIdentity identity = null;

			try
			{
				// Here, unlike in ValidateNewUser, empty arguments are caught and returned as
				// false.
				if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
					throw new Exception("Invalid credentials. Domain/Server name, Username, Password should not be empty.");

				// Logon using Win32
				IntPtr token;
				// A network logon only checks the password. On success the token becomes a
				// WindowsIdentity and the raw handle is then closed; a failed logon leaves
				// identity null, which raises the error below.
				if (UserHelper.LogonUser(username, domain, password, LogonTypes.Network, LogonProviders.Default, out token))
				{
					identity = new WindowsIdentity(token);
					CloseHandle(token);
				}

				if (identity == null)
					throw new Exception("Invalid credentials. The password might be incorrect or the account is disabled or the domain is not valid.");
			}
			catch (Exception e)
			{
				errDescr = e.Message;
				return false;
			}

			// The identity only proves the logon and is disposed before true is returned.
			if (identity != null)
				identity.Dispose();

			return true;
		}

		private static WindowsIdentity LogonUserWin32(string username, string password, string domain)
		{
			// Returns null when the logon fails or throws.
			WindowsIdentity identity = null;

			try
			{
				// Obtain the SID of the user
				IntPtr token;
				if (UserHelper.LogonUser(username, domain, password, LogonTypes.Network, LogonProviders.Default, out token))
				{
					identity = new WindowsIdentity(token);
					CloseHandle(token);
				}
			}
			catch
			{
			}

			return identity;
		}

		/* ====================================================================================================================================================== */

		// http://msdn.microsoft.com/en-us/library/windows/desktop/ee391651.aspx         // Issue: Parse Feature State
		private enum WinFeatureStateEnum
		{
			  NotRecognized		// The name provided for the ObjectFeature cannot be found on the system
			, Enabled			// State : Enabled
			, Disabled			// State : Disabled
			, EnablePending 	// State : Enable Pending
			, DisablePending 	// State : Disable Pending
			, Unknown
		};

		/// <summary>Uses Dism.exe to Evaluate a Windows Feature State</summary>
		/// <param name="featureName">Windows Feature name.</param>
		/// <returns>Windows Feature State.</returns>
		private static WinFeatureStateEnum CheckWindowsFeatureState(string featureName)
		{
			string result = null;
			// /English keeps Dism's text in English, so the substring tests below match on any
			// display language. The exit code is ignored, and result is null when Dism could not
			// be run.
			Helper.RunWinApp("Dism.exe", "/Online /English /NoRestart /Get-FeatureInfo /FeatureName:" + featureName, out result);
			if (result == null)
				return WinFeatureStateEnum.Unknown;

			// 'State : Enable Pending' does not contain 'State : Enabled', so testing Enabled
			// first does not hide the pending case; text matching none of the phrases is Unknown.
			if (result.Contains("State : Enabled"))
				return WinFeatureStateEnum.Enabled;
			else if (result.Contains("State : Disabled"))
				return WinFeatureStateEnum.Disabled;
			else if (result.Contains("State : Enable Pending"))
				return WinFeatureStateEnum.EnablePending;
			else if (result.Contains("not recognized"))
				return WinFeatureStateEnum.NotRecognized;

			return WinFeatureStateEnum.Unknown;
		}

		/* ====================================================================================================================================================== */

		public static bool ValidateMsaUser(string domain, string username, out string errDescr)
		{
			errDescr = null;

			if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(username))
				throw new Exception("Invalid credentials. Domain/Server name, Username should not be empty.");

			// Problems found by IsMsaReady surface as exceptions; errDescr stays null.
			return IsMsaReady();
		}

		private static bool IsMsaReady()
		{
			Version v = Environment.OSVersion.Version;
			string featureName;

			// OSVERSIONINFO.dwMajorVersion >= 6
			if (v.Major < 6)
				throw new Exception("Windows v" + v.ToString() + " is not supported.");
			
			// Rejecting 6.0 makes 6.1 the lowest accepted version: 6.1 and 10.0 pass, while 6.0
			// and 5.2 throw.
			if (v.Major == 6 && v.Minor == 0)
				throw new Exception("Windows v" + v.ToString() + " is not supported.");

			featureName = "ActiveDirectory-PowerShell";
			// Workstations are checked for the remote administration tools feature name, other
			// editions for ActiveDirectory-PowerShell.
			if (Helper.IsWorkstation())
				featureName = "RemoteServerAdministrationTools-Roles-AD-Powershell";

			WinFeatureStateEnum featureState = CheckWindowsFeatureState(featureName);

			// Each failing state throws with a user-facing message; Enabled and Disabled both fall
			// through to true.
			if (featureState == WinFeatureStateEnum.NotRecognized)
				throw new Exception("Using Managed Service Account requires activating " + featureName + " Windows Feature. Please download RSAT from Microsoft Download Center.");

			if (featureState == WinFeatureStateEnum.DisablePending || featureState == WinFeatureStateEnum.EnablePending)
				throw new Exception("Windows Feature " + featureName + " is in 'Reboot Pending' state. Please Reboot.");

			if (featureState == WinFeatureStateEnum.Unknown)
				throw new Exception("Unable to check Windows Features State. Unknown error");

			return true;
		}
	}
}
