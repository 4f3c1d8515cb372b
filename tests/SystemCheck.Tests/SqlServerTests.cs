/*
 * Runs the SQL check of SystemCheck.exe against SqlServer.exe from stubs/, a local TDS server that
 * accepts one fixed login and answers SELECT @@VERSION. Each test starts it on a free port, points
 * the [Configuration] Sql keys of a SystemCheckRun at it, and runs twice with one key changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SystemCheckNet.Tests
{
	/// <summary>The SQL check, run against the SQL Server stand-in of stubs/ with SQL Server authentication</summary>
	public class SqlServerTests
	{
		/// <summary>
		/// Its 15.0.2000.5 lies between the two SqlMinVersion values used below, so 15.0 passes and
		/// 15.0.2000.6 fails.
		/// </summary>
		private const string Version = "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64)";

		private class SqlServerStandIn : IDisposable
		{
			private Process m_Process;

			public string Address;

			public SqlServerStandIn(string version)
			{
				ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe") + "\" 0 setup Sql-Passw0rd \"" + version + "\"");
				info.UseShellExecute = false;
				info.RedirectStandardOutput = true;
				m_Process = Process.Start(info);
				Address = m_Process.StandardOutput.ReadLine().Substring("Listening on ".Length);
			}

			public void Dispose()
			{
				// The server serves connections in an endless loop, so it has to be killed.
				m_Process.Kill();
				m_Process.Dispose();
			}
		}

		private static SystemCheckRun SqlRun(string address, string user, string password)
		{
			SystemCheckRun run = new SystemCheckRun();
			run.Set("Configuration", "SqlValidateBeforeStart", "1");
			run.Set("Configuration", "SqlStopIfBad", "1");
			run.Set("Configuration", "SqlServer", address);
			run.Set("Configuration", "SqlWinAuthentication", "0");
			run.Set("Configuration", "SqlUser", user);
			run.Set("Configuration", "SqlPassword", password);
			return run;
		}

		[Fact]
		public void ServerVersionIsComparedWithSqlMinVersion()
		{
			using (SqlServerStandIn server = new SqlServerStandIn(Version))
			using (SystemCheckRun run = SqlRun(server.Address, "setup", "Sql-Passw0rd"))
			{
				run.Set("Configuration", "SqlMinVersion", "15.0");
				run.Run();
				Assert.Contains("Checking SQL Server. Done.", run.Log);
				// Looks only at the log up to the SQL line; the Contains above makes sure IndexOf
				// does not return -1.
				Assert.DoesNotContain("Installation Check Failed.", run.Log.Substring(0, run.Log.IndexOf("Checking SQL Server. Done.")));

				run.Set("Configuration", "SqlMinVersion", "15.0.2000.6");
				run.Run();
				Assert.Contains("Checking SQL Server. Installation Check Failed.", run.Log);
				// This holds only because Log is reread after each run and so holds that run's
				// lines alone.
				Assert.DoesNotContain("Checking SQL Server. Done.", run.Log);
			}
		}

		[Fact]
		public void SqlLoginErrorsAreLogged()
		{
			using (SqlServerStandIn server = new SqlServerStandIn(Version))
			using (SystemCheckRun run = SqlRun(server.Address, "setup", "wrong"))
			{
				run.Run();
				Assert.Contains("Errors validating SQL. Login failed for user 'setup'.", run.Log);

				// With SqlUser empty the run logs a missing user name rather than a login failure.
				run.Set("Configuration", "SqlUser", "");
				run.Run();
				Assert.Contains("SQL User Name is required for SQL Server Authentication. Installation Check Failed.", run.Log);
			}
		}
	}
}
