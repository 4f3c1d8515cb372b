/*
 * Describes one entry under the machine's Uninstall registry key and ranks its DisplayVersion
 * against the shared static CurrentVersion. Constructing with an id reads the registry at once:
 * SetProperties loads the display name and, only if it is present, calls SetVersion and then reads
 * the remaining values. TryParseInstallation wraps the constructor and accepts entries classed
 * Past, Present or Future. CurrentVersion must be assigned before any lookup with a non-empty id,
 * because SetVersion compares against it.
 */
using System;

using System.Globalization;

/* ====================================================================================================================================================== */

namespace SystemCheckNet
{
	public class Installation
	{
		/// <summary>
		/// The id is appended directly to this path, so the trailing backslash is required.
		/// </summary>
		public static string UninstallRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
		
		public static Version CurrentVersion;

		public enum InstStatusEnum
		{
			  UnDefined		= -1
			, NotInstalled	= 0
			, Past			= 1
			, Present		= 2
			, Future		= 3
		};

		private string m_ID;
		private Version m_DisplayVersion;
		private string m_DisplayName;
		private string m_InstallDate;
		private string m_InstallSource;
		private string m_InstallLocation;
		private string m_Publisher;
		/// <summary>
		/// Keeps the enum default, NotInstalled, when the id is empty or no display name is found.
		/// </summary>
		private InstStatusEnum m_InstStatus;

		public string ID
		{
			get { return m_ID; }
		}
		public Version DisplayVersion
		{
			get { return m_DisplayVersion; }
		}
		public string DisplayName
		{
			get { return m_DisplayName; }
		}
		public string InstallDate
		{
			get { return m_InstallDate; }
		}
		public string InstallSource
		{
			get { return m_InstallSource; }
		}
		public string InstallLocation
		{
			get { return m_InstallLocation; }
		}
		public string Publisher
		{
			get { return m_Publisher; }
		}
		public InstStatusEnum Status
		{
			get { return m_InstStatus; }
		}

		public Installation() { }

		public Installation(string id)
		{
			m_ID = id;

			SetProperties();
		}

		public static bool TryParseInstallation(string id, out Installation inst)
		{
			inst = new Installation(id);

			// Entries with no display name, an empty id or an unparsable version are replaced by
			// null, so a true result always carries a ranked installation.
			if (inst == null || inst.Status == InstStatusEnum.NotInstalled || inst.Status == InstStatusEnum.UnDefined)
			{
				inst = null;
				return false;
			}
			
			return true;
		}

		private void SetProperties()
		{
			if (string.IsNullOrEmpty(m_ID))
				return;

			try
			{
				DateTime instdt;
				string path = UninstallRegKey + m_ID;

				// Registry.GetValue returns null when the key is absent and the empty default when
				// only the value is absent; both count as not installed.
				m_DisplayName = (string)Microsoft.Win32.Registry.GetValue(path, @"DisplayName", string.Empty);
				if (string.IsNullOrWhiteSpace(m_DisplayName))
				{
					m_InstStatus = InstStatusEnum.NotInstalled;
					return;
				}

				SetVersion();

				string date = (string) Microsoft.Win32.Registry.GetValue(path, @"InstallDate", string.Empty);
				// The stored yyyyMMdd text is parsed with the invariant culture and kept in the
				// current culture's short date form; an unparsable date leaves InstallDate null.
				if (DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out instdt))
					m_InstallDate = instdt.ToShortDateString();
				m_InstallSource = (string)Microsoft.Win32.Registry.GetValue(path, @"InstallSource", string.Empty);
				m_InstallLocation = (string)Microsoft.Win32.Registry.GetValue(path, @"InstallLocation", string.Empty);
				m_Publisher = (string)Microsoft.Win32.Registry.GetValue(path, @"Publisher", string.Empty);
			}
			catch
			{
				// Do nothing here
			}
		}

		private void SetVersion()
		{
			string path = UninstallRegKey + m_ID;

			string sDisplayVersion = (string)Microsoft.Win32.Registry.GetValue(path, @"DisplayVersion", string.Empty);

			if (!Version.TryParse(sDisplayVersion, out m_DisplayVersion))
			{
				m_DisplayVersion = null;
				m_InstStatus = InstStatusEnum.UnDefined;
			}
			else if (m_DisplayVersion.Major == CurrentVersion.Major && m_DisplayVersion.Minor < CurrentVersion.Minor || m_DisplayVersion.Major < CurrentVersion.Major)
			{
				m_InstStatus = Installation.InstStatusEnum.Past;
			}
			else if (m_DisplayVersion.Major == CurrentVersion.Major && m_DisplayVersion.Minor == CurrentVersion.Minor && m_DisplayVersion.Build < CurrentVersion.Build)
			{
				m_InstStatus = Installation.InstStatusEnum.Past;
			}
			else if (m_DisplayVersion.Major == CurrentVersion.Major && m_DisplayVersion.Minor > CurrentVersion.Minor || m_DisplayVersion.Major > CurrentVersion.Major || m_DisplayVersion.Major == CurrentVersion.Major && m_DisplayVersion.Minor == CurrentVersion.Minor && m_DisplayVersion.Build > CurrentVersion.Build)
			{
				m_InstStatus = Installation.InstStatusEnum.Future;
			}
			else if (m_DisplayVersion.Major == CurrentVersion.Major && m_DisplayVersion.Minor == CurrentVersion.Minor && m_DisplayVersion.Build == CurrentVersion.Build)
			{
				m_InstStatus = Installation.InstStatusEnum.Present;
			}
			else
				m_InstStatus = Installation.InstStatusEnum.UnDefined;
		}

		/* ====================================================================================================================================================== */
	}
}
