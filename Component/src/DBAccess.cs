/*
 * Keeps one SQL Server connection open in the background and shows its state on a WinForms label.
 * Startup launches a polling thread that reads the connection string from the process's config
 * file and finds the server's IPv4 address. The thread then alternates ICMP pings and connection
 * attempts, waiting in 250 ms ticks on a shared countdown that the ping and state-change callbacks
 * reset. Once the connection opens, session options and company period data are loaded, and
 * polling goes idle until a close event schedules a reopen. Dispose stops the thread, waits for
 * outstanding pings and opens, then releases the ping, command and connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Component
{
	public sealed class DBAccess : IDisposable
	{
		/// <summary>
		/// All timings are milliseconds, and IDLLING_TIME is also the poll tick, so a retry value
		/// of 7500 means 30 ticks before the next action.
		/// </summary>
		private const int IDLLING_TIME = 250;
		private const int PING_TIMEOUT = 5000;
		private const int DEFAULT_RETRY = 7500;
		private const int TTLEXPIRED_RETRY = 500;
		private const int TIMEOUT_RETRY = 500;
		private const int UNREACHABLE_RETRY = 7500;
		private const int CONNECTION_RETRY = 5000;

		/// <summary>
		/// Countdown until Poll's next ping or open, lowered by one tick per loop while the
		/// connection is closed; callbacks on other threads overwrite it, hence the Interlocked
		/// calls.
		/// </summary>
		private int _SpinTime;

		private bool _Shutdown;
		private int _BackLog;
		/// <summary>
		/// Mirrors whether the connection is open and is set only by DBStateChange; while it is
		/// true, Poll neither pings nor opens.
		/// </summary>
		private bool _DBOpen;
		/// <summary>
		/// Next-step flags: Poll pings while _DoPing is set, and otherwise opens while _DoOpen is
		/// set.
		/// </summary>
		private bool _DoOpen;
		private bool _DoPing;

		private SqlConnection _DBConn;
		private SqlCommand _DBComm;

		private Ping _DBEcho;
		private PingOptions _Options;
		private IPAddress _DBIPv4 = IPAddress.Any;
		private byte[] _Packet;

		private Label labDBConnected;

		public bool ValidCampany;
		public DateTime FirstDay;
		public DateTime FinalDay;

		public DBAccess()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (_Shutdown == false)
			{
				_Shutdown = true;

				Tracer.Trace("DBAccess：終了...");
				// This sets _Shutdown true, so Poll leaves its loop. _BackLog counts a running Poll
				// as well as each outstanding ping or open, so this wait ends only after Poll has
				// stopped and none is outstanding, and at once when Poll never ran or has ended.
				do
				{
					Thread.Yield();
					Thread.Sleep(0);
				} while (_BackLog > 0);

				Cleanup();

				Tracer.Trace("DBAccess：終了");
			}
		}

		~DBAccess()
		{
			Dispose(false);
		}

		private void Spinup()
		{
			Process CurrentProcess = Process.GetCurrentProcess();

			// JITﾄﾗｯﾌﾟ抑制
			string sConnectionString = string.Empty;
			string sDataSource = string.Empty;

			try
			{
				ExeConfigurationFileMap FileMap = new ExeConfigurationFileMap();
				// The config file is located by process name, so a renamed executable needs a
				// matching config file; any failure here leaves the string empty and the monitor
				// shuts down below.
				FileMap.ExeConfigFilename = CurrentProcess.ProcessName + ".exe.config";
				Configuration Config = ConfigurationManager.OpenMappedExeConfiguration(FileMap, ConfigurationUserLevel.None);
				sConnectionString = Config.ConnectionStrings.ConnectionStrings["DBConnection"].ConnectionString;
			}
			catch { }
			finally
			{
				CurrentProcess.Close();
				CurrentProcess.Dispose();
			}

			if (!string.IsNullOrEmpty(sConnectionString))
			{
				_DBConn = new SqlConnection(sConnectionString);
				_DBConn.StateChange += OnDBStateChange;

				_DBComm = new SqlCommand();
				_DBComm.CommandType = CommandType.Text;
				_DBComm.Connection = _DBConn;
				_DBComm.CommandTimeout = 15;

				_DBEcho = new Ping();
				_DBEcho.PingCompleted += OnPingCompleted;

				// TTL 127 with don't-fragment; OnPingCompleted raises the TTL by one, up to 128,
				// after each TTL-expired reply.
				_Options = new PingOptions(128 - 1, true);
				_Packet = Encoding.Default.GetBytes(new string('W', 28));

				sDataSource = new SqlConnectionStringBuilder(sConnectionString).DataSource;
				if (!string.IsNullOrEmpty(sDataSource))
				{
					sDataSource = GetServerHost(sDataSource);
					// On failure TryParse leaves _DBIPv4 null, but nothing pings until
					// OnDBHostResolved stores a resolved address and sets the flags.
					if (IPAddress.TryParse(sDataSource, out _DBIPv4))
					{
						_DoPing = true;
						_DoOpen = true;
					}
                    else
					{
						Dns.BeginGetHostAddresses(sDataSource, OnDBHostResolved, null);
					}
					return;
				}
			}

			// Setting _Shutdown here makes Poll leave its loop right after Spinup returns.
			_Shutdown = true;
			Tracer.Trace("DBAccess：構成ﾌｧｲﾙ不正");
		}

		private void Cleanup()
		{
			// Handlers are detached before disposal, so closing the connection raises no
			// DBStateChange during teardown.
			if (_DBEcho != null) {
				_DBEcho.PingCompleted -= OnPingCompleted;
				_DBEcho.Dispose();
				_DBEcho = null;
			}

			if (_DBComm != null) {
				_DBComm.Dispose();
				_DBComm = null;
			}

			if (_DBConn != null) {
				_DBConn.StateChange -= OnDBStateChange;

				if (_DBConn.State == ConnectionState.Open) {
					_DBConn.Close();
				}
                _DBConn.Dispose();
				_DBConn = null;
			}
		}

		public void Startup(Label labDBConnected)
		{
			// Poll runs on a background thread with a 512 KB stack, so it does not keep the
			// process alive; its _BackLog count is raised before Start so Dispose cannot miss it.
			Thread PollThread = new Thread(Poll, 512*1024);

			_Shutdown = false;

			this.labDBConnected = labDBConnected;
			this.labDBConnected.Enabled = false;
			this.labDBConnected.BackColor = Color.Tomato;

			Tracer.Trace("DBAccess：開始...");

			Interlocked.Increment(ref _BackLog);
			PollThread.IsBackground = true;
			PollThread.Start();
		}

		/// <summary>
		/// _BackLog counts outstanding work. It is raised here and lowered by OnPingCompleted, or
		/// lowered right here if the send threw, in which case the ping is retried after 7.5 s.
		/// Until the reply, Poll waits: OnPingCompleted sets the next wait.
		/// </summary>
		private void DoPing()
		{
			Interlocked.Increment(ref _BackLog);
			// int.MaxValue keeps Poll's countdown from expiring while the reply is pending.
			Interlocked.Exchange(ref _SpinTime, int.MaxValue);
			try
			{
				_DBEcho.SendAsync(_DBIPv4, PING_TIMEOUT, _Packet, _Options, null);
				_DoPing = false;
			}
			catch (SocketException E)
			{
				Tracer.TraceError("DBAccess", "DoPing", E);
			}
			catch (PingException E)
			{
				Tracer.TraceError("DBAccess", "DoPing", E);
			}
			catch (Exception E)
			{
				Tracer.TraceError("DBAccess", "DoPing", E);
			}

			if (_DoPing == true)
			{
				_SpinTime = DEFAULT_RETRY;
				Interlocked.Decrement(ref _BackLog);
			}
		}

		private void DoOpen()
		{
			// SqlConnection.Open()のｽﾚｯﾄﾞﾊﾝｸﾞ対策
			Interlocked.Increment(ref _BackLog);
			// _BackLog stays raised on success and is lowered by OnDBStateChange when the Open
			// event arrives. On failure it is lowered here, and because _DoPing is set, the next
			// tick pings again before the open is retried.
			try
			{
				_DBConn.Open();
				_DoOpen = false;
			}
			catch (SqlException E)
			{
				TraceSQLError("DoOpen", E.Errors);
			}
			catch (Exception E)
			{
				Tracer.TraceError("DBAccess", "DoOpen", E);
			}
			if (_DoOpen == true)
			{
				_DoPing = true;
				_SpinTime = IDLLING_TIME;
				Interlocked.Decrement(ref _BackLog);
			}
		}

		private void Poll()
		{
			int NextTick = 0;
			int TickCount;
			bool DBConnected = labDBConnected.Enabled;

			Spinup();
			while (_Shutdown == false)
			{
				TickCount = Environment.TickCount;
				// Sleeps only for the rest of the 250 ms tick; the tick base is taken after the
				// sleep, so a slow iteration does not queue catch-up runs.
				if (TickCount < NextTick)
				{
					Thread.Sleep(NextTick - TickCount);

					if (_Shutdown == true)
					{
						break;
					}
					TickCount = Environment.TickCount;
				}
				NextTick = TickCount + IDLLING_TIME;

				// 終了動作のみのため同期操作無し
				if ((_DBOpen == false) && ((Interlocked.Add(ref _SpinTime, -IDLLING_TIME) <= 0)))
				{
					// A negative remainder is reset to zero. Pinging takes priority over opening,
					// so after a failed ping no open is tried until a ping succeeds.
					Interlocked.Exchange(ref _SpinTime, 0);
					if (_DoPing == true)
					{
						DoPing();
					}
					else if (_DoOpen == true)
					{
						DoOpen();
					}
				}

				// The label is updated only when the state changed since the last tick, marshalled
				// to the UI thread with BeginInvoke.
				if (DBConnected != _DBOpen)
				{
					DBConnected = _DBOpen;
					if (DBConnected == true)
					{
						labDBConnected.BeginInvoke((MethodInvoker)delegate
						{
							labDBConnected.Enabled = true;
							labDBConnected.BackColor = Color.LightGreen;
						});
					}
					else
					{
						labDBConnected.BeginInvoke((MethodInvoker)delegate
						{
							labDBConnected.Enabled = false;
							labDBConnected.BackColor = Color.Tomato;
						});
					}
				}
			}
			_Shutdown = false;
			Interlocked.Decrement(ref _BackLog);
		}

        public void LoadCompanyInfo(string Title)
		{
			// Uses the shared command and clears CommandText afterwards, so TraceSQLError does not
			// log a stale query.
			_DBComm.CommandText = "SELECT [決算日],[事業月数] FROM [会社マスター] WHERE [コード]=0";
			try
			{
				using (SqlDataReader Reader = _DBComm.ExecuteReader())
				{
					if (Reader.Read())
					{
						ValidCampany = true;
						FinalDay = Reader.GetDateTime(0);
						// Column 1 is read as a byte month count: the first day is that many
						// months before FinalDay, plus one day, so a count of 12 gives the day
						// after the same date a year earlier. Errors are swallowed and leave the
						// fields unchanged.
						FirstDay = FinalDay.AddMonths(-Reader.GetByte(1)).AddDays(1);
						Tracer.Trace("{0}：期首={1:yyyy/MM/dd} 期末={2:yyyy/MM/dd}", Title, FirstDay, FinalDay);
					}
				}
			}
			catch { }
			_DBComm.CommandText = string.Empty;
		}

		/// <summary>
		/// Shared with LoadCompanyInfo and DBStateChange, so a caller's CommandText is replaced and
		/// then cleared whenever the connection reopens.
		/// </summary>
		public SqlCommand SQLCommand
		{
			get { return _DBComm; }
		}

		public SqlConnection SQLConnection
		{
			get { return _DBConn; }
		}

		public bool DBOpen
		{
			get { return _DBOpen; }
		}

		public void TraceSQLError(string ProcName, SqlErrorCollection Errors)
		{
			// State is read before tracing, so the comparisons below use the connection state at
			// the time of the error.
			ConnectionState State = _DBConn.State;
			StringBuilder Builder = new StringBuilder(1024);
			int Severity = 0;

			// Each error is traced with its message flattened: line breaks and spaces, including
			// full-width spaces, are removed, and full-width punctuation is swapped for half-width
			// forms. Builder is cleared for each error.
			foreach (SqlError Error in Errors)
			{
				if (Severity < Error.Class)
				{
					Severity = Error.Class;
				}

				Tracer.Trace(Error.Source
					+ string.Format("：重大度={0} 状態={1} 行={2} 名前={3} ｲﾝｽﾀﾝｽ=",
						Error.Class, Error.State, Error.LineNumber,Error.Procedure)
					+ Error.Server);

				Builder.Append(Error.Message);
				// 改行削除
				Builder.Replace("\r\n", string.Empty);

				// 空白文字削除
				Builder.Replace(" ", string.Empty);
				Builder.Replace('　', ' ');
				Builder.Replace(" ", string.Empty);

				// 句読点置換
				Builder.Replace('。', '｡');
				Builder.Replace('、', ',');

				Tracer.Trace(string.Format("DBAccess：{0}() {1}={2}", ProcName, Error.Number, Builder.ToString()));

				Builder.Clear();
			}

			if (_DBComm.CommandText.Length > 0)
			{
				Tracer.Trace("CommandText：" + _DBComm.CommandText);
			}

			// If _DBOpen disagrees with the real state, the flags are resynchronised directly.
			// Otherwise an error of class 17 or above on an open connection closes it, and the
			// resulting close event schedules a reopen.
			if (_DBOpen != (State == ConnectionState.Open))
			{
				DBStateChange(State);
			}
			else if ((Severity >= 17) && (State == ConnectionState.Open))
			{
				// SQLServerへ再接続させる
				_DBConn.Close();
			}
		}

		/// <summary>
		/// Drops any prefix up to ':', then a port or instance: "tcp:host,1433" gives "host",
		/// "srv\inst" gives "srv". A bare name or address stays as it is, and "." or "(localhost)"
		/// gives "127.0.0.1".
		/// </summary>
		private string GetServerHost(string DataSource)
		{
			// "tcp:"読み捨て
			int Offset = DataSource.IndexOf(':');
			if (Offset >= 0)
			{
				DataSource = DataSource.Substring(Offset + 1);
			}

			// DataSourceのホスト部分切り出し
			Offset = DataSource.IndexOf(',');
			// A comma ends parsing at once, so "(localhost),1433" is returned as "(localhost)"
			// rather than mapped to the loopback address.
			if (Offset >= 0)
			{
				DataSource = DataSource.Substring(0, Offset);
				return DataSource;
			}

			Offset = DataSource.IndexOf('\\');
			if (Offset >= 0)
			{
				DataSource = DataSource.Substring(0, Offset);
				return DataSource;
			}

			if ((DataSource == "(localhost)") || (DataSource == "."))
			{
				DataSource = "127.0.0.1";
			}
			return DataSource;
		}

		private void OnPingCompleted(object sender, PingCompletedEventArgs Args)
		{
			IPStatus Status = (Args.Reply != null) ? Args.Reply.Status : IPStatus.Unknown;
			int SpinTime = DEFAULT_RETRY;

			if (Args.Cancelled == true)
			{
				Tracer.Trace("DBAccess：Echo() 取消");
				Interlocked.Decrement(ref _BackLog);
				return;
			}

			// A send error, or a status not listed, keeps the 7500 ms default. Any non-success
			// status, including Unknown for a missing reply, sets _DoPing so that Poll pings
			// again.
			if (Args.Error == null) {
				switch (Status)
				{
					case IPStatus.Success:
						SpinTime = IDLLING_TIME;
						break;

					case IPStatus.TtlExpired:
					case IPStatus.TimeExceeded:
						if (_Options.Ttl < 128)
						{
							_Options.Ttl++;
						}
						SpinTime = TTLEXPIRED_RETRY;
						break;

					case IPStatus.TimedOut:
						SpinTime = TIMEOUT_RETRY;
						break;

					case IPStatus.DestinationHostUnreachable:
					case IPStatus.DestinationNetworkUnreachable:
						SpinTime = UNREACHABLE_RETRY;
						break;
				}
			}

			if (Status != IPStatus.Success)
			{
				Tracer.TraceError("DBAccess", "Echo", Status);
				_DoPing = true;
			}
            else
			{
				_DoPing = false;
            }
			// The countdown and _BackLog are updated last, after the flags, so Poll acts on the
			// new _DoPing when the wait expires.
			Interlocked.Exchange(ref _SpinTime, SpinTime);
			Interlocked.Decrement(ref _BackLog);
		}

		private void OnDBHostResolved(IAsyncResult ar)
		{
			IPAddress[] Addresses = new IPAddress[0];
			// A name that does not resolve stops the monitor like an empty answer.
			try
			{
				Addresses = Dns.EndGetHostAddresses(ar);
			}
			catch (SocketException) { }

			if (Addresses.Length == 0)
			{
				_Shutdown = true;
				Tracer.Trace("DBAccess：構成ﾌｧｲﾙ不正(Server)");
				return;
			}

			_DBIPv4 = IPAddress.Any;
			// Only the first IPv4 address is kept; a name with only IPv6 addresses stops the
			// monitor like a failed lookup.
			foreach (IPAddress Address in Addresses)
			{
				if (Address.AddressFamily == AddressFamily.InterNetwork)
				{
					_DBIPv4 = Address;
					break;
				}
			}

			if (_DBIPv4.Equals(IPAddress.Any))
			{
				_Shutdown = true;
				Tracer.Trace("DBAccess：構成ﾌｧｲﾙ不正(Server)");
				return;
			}
			Tracer.Trace("DBAccess：SQLServer(IPv4)={0}", _DBIPv4);

			_DoPing = true;
			_DoOpen = true;
			Interlocked.Exchange(ref _SpinTime, IDLLING_TIME);
		}

		private void OnDBStateChange(object sender, StateChangeEventArgs Args)
		{
			DBStateChange(Args.CurrentState);
			// Only an open matches the raise in DoOpen. A close has no raise to match.
			if (Args.CurrentState == ConnectionState.Open)
			{
				Interlocked.Decrement(ref _BackLog);
			}
		}

		private void DBStateChange(ConnectionState State)
		{
			// SQL SERVERとの接続ｽﾃｰﾀｽ変化
			bool Established = (State == ConnectionState.Open);

			// Returns early when the state is unchanged, so only real open and close transitions
			// reach the work below.
			if (_DBOpen == Established)
			{
				return;
			}

			if (Established == true)
			{
				Tracer.Trace("DBAccess：接続確立");

				// Session options and LoadCompanyInfo run before _DBOpen is set, so Poll and
				// callers see the connection as open only after both finish; their failures are
				// traced or swallowed but do not prevent it.
				_DBComm.CommandText = "SET NOCOUNT ON;SET LOCK_TIMEOUT 2000;SET DEADLOCK_PRIORITY LOW;";
				try
				{
					_DBComm.ExecuteNonQuery();
				}
				catch (SqlException E)
				{
					TraceSQLError("OnDBState", E.Errors);
				}
				catch (Exception E)
				{
					Tracer.TraceError("DBAccess", "OnDBState", E);
				}
				_DBComm.CommandText = string.Empty;

				LoadCompanyInfo("接続");

				_DBOpen = true;
			}
			else
			{
				_DBOpen = false;
				// A close schedules a reopen on the next tick; _DoPing is left as it is, so a ping
				// is sent first only if one was already due.
				_DoOpen = true;

				Tracer.Trace("DBAccess：接続閉鎖");
				Interlocked.Exchange(ref _SpinTime, IDLLING_TIME);
			}
		}
	}
}
