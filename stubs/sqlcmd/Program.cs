// Stand-in for SQL Server's sqlcmd, as the install's .CMD scripts call it:
//   sqlcmd -S SERVER -U UID -P PWD [-b] -Q "SQL"
// Sends the batch through SqlClient to SERVER's port 1433 and prints what the server reports.
// Exit code 1 when the login fails, or with -b when the server reports an error; else 0.
using System;
using System.Data.SqlClient;

namespace sqlcmd
{
	static class Program
	{
		static int Main(string[] args)
		{
			string Server = null, User = null, Password = null, Query = null;
			bool OnErrorBatchAbort = false;
			for (int i = 0; i < args.Length; i++) {
				switch (args[i]) {
					case "-S": Server = args[++i]; break;
					case "-U": User = args[++i]; break;
					case "-P": Password = args[++i]; break;
					case "-Q": Query = args[++i]; break;
					case "-b": OnErrorBatchAbort = true; break;
					default: Console.Error.WriteLine("sqlcmd: unknown option " + args[i]); return 1;
				}
			}
			SqlConnectionStringBuilder Builder = new SqlConnectionStringBuilder {
				DataSource = "tcp:" + Server + ",1433", UserID = User, Password = Password, Pooling = false };
			using (SqlConnection Conn = new SqlConnection(Builder.ConnectionString)) {
				try {
					Conn.Open();
				} catch (SqlException E) {
					Console.Error.WriteLine("Sqlcmd: Error: " + E.Message);
					return 1;
				}
				try {
					using (SqlCommand Comm = new SqlCommand(Query, Conn))
					using (SqlDataReader Reader = Comm.ExecuteReader()) {
						do {
							while (Reader.Read()) {
								object[] Values = new object[Reader.FieldCount];
								Reader.GetValues(Values);
								Console.WriteLine(string.Join(" ", Values));
							}
						} while (Reader.NextResult());
					}
				} catch (SqlException E) {
					Console.Error.WriteLine(string.Format("Msg {0}, Level {1}, State {2}: {3}", E.Number, E.Class, E.State, E.Message));
					return OnErrorBatchAbort ? 1 : 0;
				}
			}
			return 0;
		}
	}
}
