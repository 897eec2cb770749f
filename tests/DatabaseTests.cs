using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Component;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
	public class DatabaseTests
	{
		/// <summary>
		/// Pooling=false: a closed connection must not stay as a session counted by sysprocesses.
		/// </summary>
		public const string Connection = "Server=tcp:localhost,1433;Database=減価償却;UID=genka;PWD=shokyaku;Pooling=false";

		internal static object Scalar(string Sql, string ConnectionString = Connection)
		{
			using (SqlConnection Conn = new SqlConnection(ConnectionString))
			using (SqlCommand Comm = new SqlCommand(Sql, Conn)) {
				Conn.Open();
				return Comm.ExecuteScalar();
			}
		}

		internal static DateTime BackupDate()
		{
			return (DateTime)Scalar("SELECT [BACKUP] FROM dbo.[会社マスター] WHERE [コード]=0;");
		}

		// Changes company 0 in the stand-in's file, as another program would, behind the server.
		internal static void ChangeCompany(DateTime Day, DateTime Backup)
		{
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + Install.Database))
			using (SqliteCommand Comm = new SqliteCommand("UPDATE [会社マスター] SET [決算日]=@Day, [BACKUP]=@Backup WHERE [コード]=0", Conn)) {
				// Dates are stored in the sortable "s" form, e.g. "2030-12-31T00:00:00".
				Comm.Parameters.AddWithValue("@Day", Day.ToString("s"));
				Comm.Parameters.AddWithValue("@Backup", Backup.ToString("s"));
				Conn.Open();
				Comm.ExecuteNonQuery();
			}
		}

		internal static SqlConnection OtherPC()
		{
			// The workstation ID becomes the sysprocesses hostname, so two connections of it count
			// as one PC.
			SqlConnection Conn = new SqlConnection(Connection + ";Workstation ID=別のPC");
			Conn.Open();
			return Conn;
		}

		[Fact]
		public void DBAccess_opens_and_loads_the_company_days()
		{
			Assert.Equal(0, Install.SetupExitCode);
			using (Label State = new Label()) {
				State.CreateControl();
				DBAccess DB = new DBAccess();
				DB.Startup(State);
				// Tomato until the background open finishes; the test pumps until LightGreen.
				Assert.Equal(Color.Tomato, State.BackColor);
				Install.WaitFor(() => DB.DBOpen && State.BackColor == Color.LightGreen);
				Assert.True(DB.ValidCampany);
				Assert.Equal(new DateTime(2027, 3, 31), DB.FinalDay);
				// The setup's company closes on 2027/03/31, so the year starts 2026/04/01.
				Assert.Equal(new DateTime(2026, 4, 1), DB.FirstDay);
				Assert.Equal("減価償却", DB.SQLConnection.Database);
				DB.Dispose();
				Assert.Null(DB.SQLConnection);
				// A second Dispose, and that of a DBAccess never started, end at once.
				Assert.True(Install.Ends(DB.Dispose));
				Assert.True(Install.Ends(new DBAccess().Dispose));
			}
		}

		[Fact]
		public void DBAccess_pings_a_plain_server_name_and_stops_on_one_that_does_not_resolve()
		{
			Assert.Equal(0, Install.SetupExitCode);
			string Config = Process.GetCurrentProcess().ProcessName + ".exe.config", Given = File.ReadAllText(Config);
			try {
				foreach (string[] Case in new[] {
					new[] { "Server=localhost", " DBAccess：SQLServer(IPv4)=127.0.0.1" },
					new[] { "Server=tcp:no-such-host.invalid,1433", " DBAccess：構成ﾌｧｲﾙ不正(Server)" } }) {
					// The runner's config is edited in place and restored in the finally.
					File.WriteAllText(Config, Given.Replace("Server=tcp:localhost,1433", Case[0]));
					// Lines of earlier tests may still be queued: only those after this mark count.
					string Mark = Guid.NewGuid().ToString("N");
					Tracer.Trace(Mark);
					using (Label State = new Label()) {
						State.CreateControl();
						DBAccess DB = new DBAccess();
						DB.Startup(State);
						try {
							Install.WaitFor(() => Install.LogLines().SkipWhile(l => !l.EndsWith(Mark)).Any(l => l.EndsWith(Case[1])));
						} finally {
							Assert.True(Install.Ends(DB.Dispose));
						}
					}
				}
			} finally {
				File.WriteAllText(Config, Given);
				// An idle pooled session of these connections would count as another PC in the dialog.
				SqlConnection.ClearAllPools();
			}
		}

		[Fact]
		public void Restore_brings_back_the_backed_up_row_and_its_backup_time()
		{
			Assert.Equal(0, Install.SetupExitCode);
			Assert.Equal(0, Execute.CMDFile("..\\CMD\\DBBackup.CMD", Install.Args, true));
			DateTime Backup = BackupDate();
			Assert.True(Backup > DateTime.Now.AddMinutes(-1));
			// Both the closing day and the backup stamp change, so the restore must bring back
			// both.
			ChangeCompany(new DateTime(2030, 12, 31), new DateTime(2030, 12, 31));
			Assert.Equal(new DateTime(2030, 12, 31), BackupDate());

			Assert.Equal(0, Execute.CMDFile("..\\CMD\\DBRestore.CMD", Install.Args, true));
			Assert.Equal(Backup, BackupDate());
			Assert.Equal(new DateTime(2027, 3, 31), Scalar("SELECT [決算日] FROM [会社マスター] WHERE [コード]=0"));
		}

		[Fact]
		public void Other_PCs_on_the_database_are_counted_once_each_and_stop_a_restore()
		{
			Assert.Equal(0, Install.SetupExitCode);
			// Distinct hostnames on the database, leaving out this query's own session.
			const string Count = "SELECT COUNT(DISTINCT hostname) FROM master.dbo.sysprocesses WHERE dbid=db_id('減価償却') AND spid!=@@SPID;";
			Assert.Equal(0, Scalar(Count));
			using (SqlConnection First = OtherPC())
			using (SqlConnection Second = OtherPC()) {
				Assert.Equal(1, Scalar(Count));
				// Another PC on the database makes the restore script fail.
				Assert.NotEqual(0, Execute.CMDFile("..\\CMD\\DBRestore.CMD", Install.Args, true));
			}
			Assert.Equal(0, Scalar(Count));
		}

		[Fact]
		public void A_failed_statement_reaches_the_client_as_SqlException()
		{
			Assert.Equal(0, Install.SetupExitCode);
			SqlException Error = Assert.Throws<SqlException>(() => Scalar("USE [無いＤＢ];"));
			// 911: the database named in USE does not exist.
			Assert.Equal(911, Error.Number);
			Assert.Throws<SqlException>(() => Scalar("SELECT [BACKUP] FROM [会社マスター] WHERE [コード]=0",
				Connection.Replace("Database=減価償却", "Database=master")));
			// A wrong password fails at login.
			Assert.Throws<SqlException>(() => Scalar("SET NOCOUNT ON;", Connection.Replace("shokyaku", "wrong")));
		}
	}
}
