/*
 * Connects to a SQL Server instance with Windows or SQL authentication, reads the @@VERSION text,
 * extracts its first four-part version number and compares it with a minimum.
 */
using System;

using System.Data.SqlClient;              // SqlConnection
using System.Text.RegularExpressions;    // Regex

namespace SystemCheckNet
{
    public static class SqlHelper
    {
        /// <summary>Tests a SQL Server connection</summary>
        /// <param name="sqlName">SQL Server name</param>
        /// <param name="user">If any, SQL Server user</param>
        /// <param name="password">If any, SQL Server password</param>
        /// <param name="minVersion">SQL Server Minimum Version</param>
        public static bool ValidateSql (string sqlName, bool winAuthentication, string user, string password, string minVersion, out string errDescr)
		{
			errDescr = null;
			string sqlVersion = string.Empty;
			// Finds the first dotted four-part number in the text; for text containing
			// 11.0.2100.60 the match is that string.
			const string sqlVersionPattern = @"\d{1,4}\.\d{1,4}\.\d{2,4}\.\d{1,4}";

			try
			{
				SqlConnectionStringBuilder strb = new SqlConnectionStringBuilder();
				strb.DataSource = sqlName ?? string.Empty;
				if (winAuthentication)
				{
					strb.IntegratedSecurity = true;
					strb.PersistSecurityInfo = false;
				}
				else
				{
					strb.PersistSecurityInfo = true;
					strb.UserID = user ?? string.Empty;
					strb.Password = password ?? string.Empty;
				}

				using (SqlConnection conn = new SqlConnection())
				{
					conn.ConnectionString = strb.ConnectionString;
					conn.Open();

					SqlCommand comm = new SqlCommand("SELECT @@VERSION", conn);
					sqlVersion = (string)comm.ExecuteScalar();
					if (string.IsNullOrEmpty(sqlVersion))
						throw new Exception("Could not retrieve SQL Server information.");
				}


				Regex regEx = new Regex(sqlVersionPattern);
				Match match = regEx.Match(sqlVersion);
				// When nothing matches, Value is empty, so the Version constructor below throws
				// and the catch returns its message.
				if (match == null || match.Value == null)
					throw new Exception("Could not retrieve SQL Server version.");

				Version installedVersion = new Version(match.Value);
				Version minimumVersion = new Version(minVersion);

				// A version below the minimum returns false with errDescr still null; only
				// exceptions fill errDescr. For example, 11.0.2100.60 against a minimum of
				// 10.50.1600.1 passes.
				if (installedVersion.CompareTo(minimumVersion) < 0)
					return false;
			}
			catch (Exception e)
			{
				errDescr = e.Message;
				return false;
			}
			return true;
		}
    }
}
