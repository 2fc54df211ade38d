/*
 * Tests the database steps against a server process that SqlServerStarted starts once for the
 * class through DataBase.SqlStart and kills after the class's tests. Each test first calls
 * Installed.Reset, which lays fresh samples, an empty catalog and the registry keys. Each test
 * then checks the result through the catalog files the server writes under Installed.SqlData and
 * through the setup log. The tests run one at a time, since Installed turns off parallel runs, so
 * they can share these folders and the registry.
 */
using System;
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;
using Xunit;

namespace Samples.Tests
{
	/// <summary>
	/// The SQL Server stand-in, started once through DataBase.SqlStart as setup starts it, and
	/// ended after the class's tests.
	/// </summary>
	public sealed class SqlServerStarted : IDisposable
	{
		private Process server;

		public SqlServerStarted()
		{
			// Reset writes the instance's Setup key, which the server reads only when it starts,
			// so Reset must come before SqlStart.
			Installed.Reset();
			server = DataBase.SqlStart("NetSDK");
		}

		public void Dispose()
		{
			server.Kill();
			server.WaitForExit();
		}
	}

	/// <summary>
	/// The database jobs: find the instance, install the databases, grant the ASP.NET account.
	/// </summary>
	public class DataBaseTests : IClassFixture<SqlServerStarted>
	{
		/// <summary>
		/// The account the install is expected to grant: the catalog must hold it as a login, as a
		/// database user and as a db_owner member.
		/// </summary>
		private string aspnet = Environment.MachineName + "\\ASPNET";

		[Fact]
		public void InstallGrantsAndASecondRunFindsEverythingThere()
		{
			Installed.Reset();
			Assert.True(QuickStart.AddQuickStartDataBases(null));
			Assert.Contains("SampleStore", Installed.Catalog("databases.txt"));
			Assert.True(File.Exists(Path.Combine(Installed.SqlData, "SampleStore.mdf")));
			Assert.Contains(aspnet, Installed.Catalog("logins.txt"));
			Assert.Contains("user " + aspnet, Installed.Catalog("SampleStore.mdf"));
			Assert.Contains("member db_owner " + aspnet, Installed.Catalog("SampleStore.mdf"));
			Assert.Contains(Tools.ReadResource("Install_Database_Pass"), Installed.Log);

			// Deleting the log leaves only the second run's lines, so the later checks see only
			// what that run wrote.
			File.Delete(Installed.File("Setup/log.txt"));
			Assert.True(QuickStart.AddQuickStartDataBases(null));
			string log = Installed.Log;
			Assert.Contains(Tools.ReadResource("SQL_User_Info"), log);
			Assert.Contains(Tools.ReadResource("Database_Found_Info"), log);
			Assert.Contains(Tools.ReadResource("Database_User_Info"), log);
			Assert.DoesNotContain("Install", log);
		}

		[Fact]
		public void DataBaseExistsFindsOnlyWhatTheServerHas()
		{
			Installed.Reset();
			DataBase db = new DataBase("(local)\\NetSDK");
			// The server's database list always starts with master, whatever the catalog files
			// hold; SampleStore appears only after an install.
			Assert.True(db.DataBaseExists("MASTER"));
			Assert.False(db.DataBaseExists("SampleStore"));
		}

		[Fact]
		public void ARemainingDataFileKeepsItsDatabaseFromBeingInstalled()
		{
			Installed.Reset();
			// A data file with no line in databases.txt must stop the install and leave the
			// catalog unchanged.
			File.WriteAllText(Path.Combine(Installed.SqlData, "SampleStore.mdf"), "");

			Assert.False(QuickStart.AddQuickStartDataBases(null));
			Assert.Contains(Tools.ReadResource("QS_Database_File_Exists"), Installed.Log);
			Assert.DoesNotContain("SampleStore", Installed.Catalog("databases.txt"));
		}

		[Fact]
		public void AScriptThatFailsIsReported()
		{
			Installed.Reset();
			// The server rejects any statement besides its select and CREATE DATABASE, so this
			// batch fails.
			File.WriteAllText(Installed.File("Setup/Broken.sql"), "DROP TABLE Missing\nGO\n");

			Assert.False(new DataBase("(local)\\NetSDK").InstallDatabase("Broken.sql"));
			Assert.Contains(Tools.ReadResource("Install_Database_Fail_0"), Installed.Log);
		}

		[Fact]
		public void SQLExistsAndTheDatabasesNeedTheInstanceKey()
		{
			Installed.Reset();
			// Without the instance key, SQLExists fails and the database step reports a global
			// failure.
			Registry.LocalMachine.DeleteSubKeyTree(Installed.SqlSetupKey);

			Assert.False(new DataBase("(local)\\NetSDK").SQLExists());
			Assert.Contains(Tools.ReadResource("SQL_Detect_Fail_0"), Installed.Log);
			Assert.False(QuickStart.AddQuickStartDataBases(null));
			Assert.Contains(Tools.ReadResource("QS_Database_Global_Fail"), Installed.Log);
		}
	}
}
