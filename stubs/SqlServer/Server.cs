// Stand-in for Microsoft SQL Server, for running 減価償却 where no SQL Server can be had.
// A TDS 7.4 server on 127.0.0.1 (port 1433) that Mono's SqlClient logs in to without encryption.
// Each database is one SQLite file in the data folder. It does the real work for the statements
// that the program and its install scripts send, and refuses any other with an ERROR token.
// Start: mono SqlServer.exe DATAFOLDER UID PWD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
	public sealed class Server
	{
		static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
		const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		readonly string Folder, Uid, Pwd;
		readonly List<Session> Sessions = new List<Session>();
		readonly object Engine = new object();
		int NextSpid = 51;

		sealed class Session
		{
			public int Spid;
			public string Host, Database;
		}

		sealed class SqlError : Exception
		{
			public readonly int Number;
			public SqlError(int number, string message) : base(message) { Number = number; }
		}

		public static void Main(string[] args)
		{
			Server Instance = new Server(args[0], args[1], args[2]);
			Instance.Start(1433);
			Console.WriteLine("SQL Server stand-in: 127.0.0.1:1433 " + Path.GetFullPath(args[0]));
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(string folder, string uid, string pwd)
		{
			Folder = folder; Uid = uid; Pwd = pwd;
			Directory.CreateDirectory(folder);
		}

		public void Start(int port)
		{
			// Mono's ReuseAddress lets a second server share the port, so a running one is looked for first.
			using (TcpClient Probe = new TcpClient()) {
				try { Probe.Connect(IPAddress.Loopback, port); } catch (SocketException) { }
				if (Probe.Connected) throw new InvalidOperationException("Port " + port + " is in use.");
			}
			TcpListener Listener = new TcpListener(IPAddress.Loopback, port);
			Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			Listener.Start();
			new Thread(() => {
				try {
					for (;;) {
						TcpClient Client = Listener.AcceptTcpClient();
						new Thread(() => Serve(Client)) { IsBackground = true }.Start();
					}
				} catch (SocketException) { } catch (ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
		}

		#region "TDS packets"
		static byte[] ReadMessage(Stream s, out byte type)
		{
			MemoryStream Message = new MemoryStream();
			byte[] Header = new byte[8];
			type = 0;
			for (;;) {
				if (!ReadFull(s, Header, 8)) return null;
				type = Header[0];
				byte[] Body = new byte[((Header[2] << 8) | Header[3]) - 8];
				if (!ReadFull(s, Body, Body.Length)) return null;
				Message.Write(Body, 0, Body.Length);
				if ((Header[1] & 1) != 0) return Message.ToArray();
			}
		}

		static bool ReadFull(Stream s, byte[] buffer, int count)
		{
			for (int Done = 0, n; Done < count; Done += n)
				if ((n = s.Read(buffer, Done, count - Done)) <= 0) return false;
			return true;
		}

		static void WriteMessage(Stream s, byte type, byte[] data)
		{
			const int Size = 4096 - 8;
			byte Id = 1;
			for (int Offset = 0; ; Offset += Size) {
				int Length = Math.Min(Size, data.Length - Offset);
				bool Last = Offset + Length >= data.Length;
				byte[] Packet = new byte[Length + 8];
				Packet[0] = type;
				Packet[1] = (byte)(Last ? 1 : 0);
				Packet[2] = (byte)((Length + 8) >> 8);
				Packet[3] = (byte)(Length + 8);
				Packet[6] = Id++;
				Buffer.BlockCopy(data, Offset, Packet, 8, Length);
				s.Write(Packet, 0, Packet.Length);
				if (Last) break;
			}
		}
		#endregion

		#region "TDS tokens"
		static void BVarChar(BinaryWriter w, string text)
		{
			w.Write((byte)text.Length);
			w.Write(Encoding.Unicode.GetBytes(text));
		}

		static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
			w.Write(type);
			BVarChar(w, newValue);
			BVarChar(w, oldValue);
		}

		static void Done(BinaryWriter w, ushort status, long rows)
		{
			w.Write((byte)0xFD);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(rows);
		}

		static void Error(BinaryWriter w, int number, byte severity, string message)
		{
			byte[] Text = Encoding.Unicode.GetBytes(message);
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + Text.Length + 1 + 1 + 4));
			w.Write(number);
			w.Write((byte)1);
			w.Write(severity);
			w.Write((ushort)message.Length);
			w.Write(Text);
			w.Write((byte)0);
			w.Write((byte)0);
			// The line number is always 1 in this stub, where SQL Server reports the line of the
			// batch that failed.
			w.Write(1);
		}
		#endregion

		void Serve(TcpClient client)
		{
			Session Me = null;
			try {
				using (client)
				using (NetworkStream s = client.GetStream()) {
					byte Type;
					byte[] Message = ReadMessage(s, out Type);
					if (Message == null || Type != 0x12) return;
					WriteMessage(s, 4, PreLogin());
					Message = ReadMessage(s, out Type);
					if (Message == null || Type != 0x10) return;
					Me = Login(s, Message);
					if (Me == null) return;
					while ((Message = ReadMessage(s, out Type)) != null) {
						MemoryStream Reply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(Reply);
						if (Type == 0x01) {
							int Headers = BitConverter.ToInt32(Message, 0);
							Batch(w, Me, Encoding.Unicode.GetString(Message, Headers, Message.Length - Headers));
						} else if (Type == 0x06) {
							Done(w, 0x20, 0);
						} else {
							// Requests other than a SQL batch or an attention get error 50000 in
							// this stub, where SQL Server runs them. This includes the RPC request
							// that SqlClient sends for a command with parameters.
							Error(w, 50000, 16, "The SQL Server stand-in takes SQL batches only.");
							Done(w, 0x02, 0);
						}
						WriteMessage(s, 4, Reply.ToArray());
					}
				}
			} catch (IOException) {
			} finally {
				if (Me != null) lock (Sessions) Sessions.Remove(Me);
			}
		}

		static byte[] PreLogin()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, MARS, terminator; then their data.
			return new byte[] {
				0x00, 0, 21, 0, 6,  0x01, 0, 27, 0, 1,  0x02, 0, 28, 0, 1,  0x04, 0, 29, 0, 1,  0xFF,
				13, 0, 0x07, 0xD0, 0, 0,  0x02,  0x00,  0x00 };
		}

		Session Login(Stream s, byte[] m)
		{
			Func<int, string> Field = (at) => Encoding.Unicode.GetString(m,
				BitConverter.ToUInt16(m, at), 2 * BitConverter.ToUInt16(m, at + 2));
			byte[] Secret = new byte[2 * BitConverter.ToUInt16(m, 46)];
			for (int i = 0; i < Secret.Length; i++) {
				byte b = (byte)(m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5);
				Secret[i] = (byte)((b << 4) | (b >> 4));
			}
			string User = Field(40), Database = Field(68);
			if (Database.Length == 0) Database = "master";

			MemoryStream Reply = new MemoryStream();
			BinaryWriter w = new BinaryWriter(Reply);
			Session Me = null;
			if (User != Uid || Encoding.Unicode.GetString(Secret) != Pwd) {
				Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", User));
				Done(w, 0x02, 0);
			} else if (!Exists(Database)) {
				Error(w, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", Database));
				Done(w, 0x02, 0);
			} else {
				lock (Sessions) {
					Me = new Session { Spid = NextSpid++, Host = Field(36), Database = Database };
					Sessions.Add(Me);
				}
				EnvChange(w, 1, Database, "master");
				w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7);
				w.Write((byte)5); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); w.Write((byte)0);
				const string Product = "Microsoft SQL Server";
				w.Write((byte)0xAD);
				w.Write((ushort)(1 + 4 + 1 + 2 * Product.Length + 4));
				w.Write((byte)1);
				w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				BVarChar(w, Product);
				w.Write(new byte[] { 13, 0, 0x07, 0xD0 });
				EnvChange(w, 4, "4096", "4096");
				Done(w, 0, 0);
			}
			WriteMessage(s, 4, Reply.ToArray());
			return Me;
		}

		#region "SQL"
		string FileOf(string database)
		{
			return Path.Combine(Folder, database + ".db");
		}

		bool Exists(string database)
		{
			return database.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(FileOf(database));
		}

		void Batch(BinaryWriter w, Session me, string sql)
		{
			// Statements end at ';' outside quotes and brackets.
			List<string> Statements = Regex.Matches(sql, @"(?:'[^']*'|\[[^\]]*\]|[^;'\[])+")
				.Cast<Match>().Select(x => x.Value.Trim()).Where(x => x.Length > 0).ToList();
			for (int i = 0; i < Statements.Count; i++) {
				ushort More = (ushort)(i < Statements.Count - 1 ? 1 : 0);
				try {
					lock (Engine) {
						Statement(w, me, Statements[i], More);
					}
				} catch (Exception E) {
					SqlError Known = E as SqlError;
					Error(w, Known != null ? Known.Number : 50000, 16, E.Message);
					Done(w, 0x02, 0);
					return;
				}
			}
			if (Statements.Count == 0) Done(w, 0, 0);
		}

		void Statement(BinaryWriter w, Session me, string sql, ushort more)
		{
			Match m;
			if (Regex.IsMatch(sql, @"^SET\s+(NOCOUNT\s+ON|LOCK_TIMEOUT\s+\d+|DEADLOCK_PRIORITY\s+LOW)$", Options)) {
				Done(w, more, 0);
			} else if ((m = Regex.Match(sql, @"^USE\s+\[(.+)\]$", Options)).Success) {
				string Name = m.Groups[1].Value;
				if (!Exists(Name)) throw NoDatabase(Name);
				EnvChange(w, 1, Name, me.Database);
				me.Database = Name;
				Done(w, more, 0);
			} else if ((m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+\[(.+)\]$", Options)).Success) {
				string Name = m.Groups[1].Value;
				if (Exists(Name))
					throw new SqlError(1801, string.Format("Database '{0}' already exists. Choose a different database name.", Name));
				SqliteConnection.CreateFile(FileOf(Name));
				Done(w, more, 0);
			} else if ((m = Regex.Match(sql, @"^BACKUP\s+DATABASE\s+\[(.+)\]\s+TO\s+DISK\s*=\s*'(.+)'(\s+WITH\s+INIT)?$", Options)).Success) {
				// WITH INIT is matched but ignored: the backup file is always replaced by a copy
				// of the SQLite file, while SQL Server without INIT appends a backup set to an
				// existing media file.
				File.Copy(Existing(m.Groups[1].Value), Path.Combine(Folder, m.Groups[2].Value), true);
				Done(w, more, 0);
			} else if ((m = Regex.Match(sql, @"^RESTORE\s+DATABASE\s+\[(.+)\]\s+FROM\s+DISK\s*=\s*'(.+)'(\s+WITH\s+REPLACE)?$", Options)).Success) {
				string Name = m.Groups[1].Value, Disk = Path.Combine(Folder, m.Groups[2].Value);
				lock (Sessions)
					if (Others(me, Name).Any())
						throw new SqlError(3101, "Exclusive access could not be obtained because the database is in use.");
				if (!File.Exists(Disk))
					throw new SqlError(3201, string.Format("Cannot open backup device '{0}'.", m.Groups[2].Value));
				File.Copy(Disk, FileOf(Name), true);
				Done(w, more, 0);
			} else if ((m = Regex.Match(sql, @"^SELECT\s+COUNT\(DISTINCT\s+hostname\)\s+FROM\s+master\.dbo\.sysprocesses\s+WHERE\s+dbid\s*=\s*db_id\('(.+)'\)\s+AND\s+spid\s*!=\s*@@SPID$", Options)).Success) {
				int Count;
				lock (Sessions)
					Count = Others(me, m.Groups[1].Value).Select(x => x.Host).Distinct().Count();
				Columns(w, new[] { "" }, new[] { "int" });
				Row(w, new[] { "int" }, new object[] { Count });
				Done(w, (ushort)(more | 0x10), 1);
			} else if (Regex.IsMatch(sql, @"^(SELECT|INSERT|UPDATE|CREATE\s+TABLE)\s", Options)) {
				Table(w, me, sql, more);
			} else {
				throw new SqlError(102, "The SQL Server stand-in does not take this statement: " + sql);
			}
		}

		string Existing(string database)
		{
			if (!File.Exists(FileOf(database))) throw NoDatabase(database);
			return FileOf(database);
		}

		static SqlError NoDatabase(string database)
		{
			return new SqlError(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", database));
		}

		// The other sessions on the database; called under lock (Sessions).
		IEnumerable<Session> Others(Session me, string database)
		{
			return Sessions.Where(x => x != me && x.Database.Equals(database, StringComparison.OrdinalIgnoreCase));
		}

		// SELECT, INSERT, UPDATE and CREATE TABLE run in SQLite on the session's database, with
		// "dbo." dropped and GETDATE() given as the current local time.
		void Table(BinaryWriter w, Session me, string sql, ushort more)
		{
			if (me.Database.Equals("master", StringComparison.OrdinalIgnoreCase))
				throw new SqlError(208, "Invalid object name in database 'master'.");
			sql = Regex.Replace(sql, @"\bdbo\.", "", Options);
			sql = Regex.Replace(sql, @"GETDATE\(\)", "'" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "'", Options);
			using (SqliteConnection Conn = new SqliteConnection("Data Source=" + FileOf(me.Database)))
			using (SqliteCommand Comm = new SqliteCommand(sql, Conn)) {
				Conn.Open();
				if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)) {
					int Rows = Comm.ExecuteNonQuery();
					Done(w, (ushort)(more | 0x10), Math.Max(Rows, 0));
					return;
				}
				try {
					using (SqliteDataReader Reader = Comm.ExecuteReader()) {
						string[] Names = new string[Reader.FieldCount], Types = new string[Reader.FieldCount];
						for (int i = 0; i < Names.Length; i++) {
							Names[i] = Reader.GetName(i);
							Types[i] = Reader.GetDataTypeName(i).ToLowerInvariant();
						}
						Columns(w, Names, Types);
						long Count = 0;
						while (Reader.Read()) {
							object[] Values = new object[Names.Length];
							Reader.GetValues(Values);
							Row(w, Types, Values);
							Count++;
						}
						Done(w, (ushort)(more | 0x10), Count);
					}
				} catch (SqliteException E) {
					// Any SQLite failure while reading is reported as error 207, a number that SQL
					// Server uses for an invalid column name.
					throw new SqlError(207, E.Message);
				}
			}
		}

		/// <summary>
		/// Only int, tinyint and datetime columns can be returned by this stub; any other type
		/// makes the statement fail, where SQL Server returns columns of any type.
		/// </summary>
		static byte Width(string type)
		{
			switch (type) {
				case "int": return 4;
				case "tinyint": return 1;
				case "datetime": return 8;
			}
			throw new SqlError(50000, "The SQL Server stand-in does not return columns of type " + type + ".");
		}

		static void Columns(BinaryWriter w, string[] names, string[] types)
		{
			w.Write((byte)0x81);
			w.Write((ushort)names.Length);
			for (int i = 0; i < names.Length; i++) {
				w.Write(0);
				w.Write((ushort)1);
				w.Write((byte)(types[i] == "datetime" ? 0x6F : 0x26));
				w.Write(Width(types[i]));
				BVarChar(w, names[i]);
			}
		}

		static void Row(BinaryWriter w, string[] types, object[] values)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < types.Length; i++) {
				if (values[i] == null || values[i] is DBNull) {
					w.Write((byte)0);
				} else if (types[i] == "datetime") {
					DateTime Value = values[i] is DateTime ? (DateTime)values[i] : DateTime.Parse(values[i].ToString());
					w.Write((byte)8);
					w.Write((Value.Date - BaseDate).Days);
					w.Write((uint)Math.Round(Value.TimeOfDay.TotalMilliseconds * 0.3));
				} else {
					long Value = Convert.ToInt64(values[i]);
					w.Write(Width(types[i]));
					if (types[i] == "tinyint") w.Write((byte)Value); else w.Write((int)Value);
				}
			}
		}
		#endregion
	}
}
