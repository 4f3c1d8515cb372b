using System;
using System.IO;

namespace SystemCheckNet
{
	/// <summary>Reads an INI file in managed code: [Section] lines and Key=Value lines</summary>
	public class IniFile
	{
		private string m_Path;

		public IniFile(string path)
		{
			m_Path = path;
		}

		/// <summary>Reads the file at each call; section and key are compared case-insensitively</summary>
		/// <returns>The trimmed value, or an empty string when the file, the section or the key is missing</returns>
		public string IniReadValue(string section, string key)
		{
			if (!File.Exists(m_Path))
				return string.Empty;

			bool inSection = false;
			foreach (string line in File.ReadAllLines(m_Path))
			{
				string text = line.Trim();
				if (text.StartsWith("[") && text.EndsWith("]"))
				{
					inSection = string.Compare(text.Substring(1, text.Length - 2).Trim(), section, true) == 0;
					continue;
				}

				int posn = text.IndexOf('=');
				if (inSection && posn > 0 && string.Compare(text.Substring(0, posn).Trim(), key, true) == 0)
					return text.Substring(posn + 1).Trim();
			}

			return string.Empty;
		}
	}
}
