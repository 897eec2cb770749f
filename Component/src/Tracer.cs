/*
 * Timestamps trace lines from any thread and queues them, and a background thread started by the
 * static constructor writes them to a log file named after the process and the day of the month.
 * Every 250 ms the thread drains the queue, encodes the batch as UTF-8 and appends it, switching
 * files at a date change or when the size limit is reached. Settings come from the "Tracer" app
 * setting before the thread starts. Dispose queues a closing marker, then waits while the thread
 * writes what is left and closes the file. Callers and the thread share only the queue, while
 * GetNativeMessage guards its cached text with a spin lock.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Configuration;

namespace Component
{
	public static class Tracer
	{
		/// <summary>
		/// Colons and dot are escaped for TimeSpan custom formatting, giving e.g. 09:05:07.123 with
		/// two-digit hours from the time of day.
		/// </summary>
		const	string	TIME_FORMAT		= "hh\\:mm\\:ss\\.fff";
		const	string	FILE_EXTENSION	= ".LOG";

		static	string			_FolderPath;
		static	string			_BaseFileName;
		/// <summary>
		/// When _NowFileSize reaches this, Poll reopens and OpenFile moves on to the next indexed
		/// file.
		/// </summary>
		static	long			_MaxFileSize;
		/// <summary>
		/// Highest index a day's file may get; past it the last file is truncated and reused.
		/// </summary>
		static	int				_MaxRollings;
		/// <summary>
		/// Passed as the FileStream buffer size.
		/// </summary>
		static	int				_MaxBuffSize;
		static	FileStream		_FileStream;
		/// <summary>
		/// Bytes in the open file, seeded with the existing length when appending, used for the
		/// rollover check.
		/// </summary>
		static	long			_NowFileSize;
		/// <summary>
		/// Set after each write and cleared by FlushBuffer, so an idle pass forces data to disk
		/// only once per burst.
		/// </summary>
		static	bool			_FlushToDisk;
		static	StringQueue		_QueueBuffer;
		static	StringBuffer	_PushBuffer;
		static	StringBuffer	_TempBuffer;
		static	bool			_bShutdown;
		static	StringBuilder	_TextBuffer;
		/// <summary>
		/// Error code whose text is currently in _TextBuffer; -1 forces formatting on the first
		/// call.
		/// </summary>
		static	int				_WinError	= -1;
		/// <summary>
		/// 0 means free, 1 means held, switched with Interlocked.
		/// </summary>
		static	int				_SpinLock;
		static	Thread			_Task;

		static Tracer()
		{
			_FolderPath			= null;
			_BaseFileName		= null;
			_MaxFileSize		= 5 * 1024 * 1024;
			_MaxRollings		= 5;
			_MaxBuffSize		= 32 * 1024;
			_FileStream			= null;
			_NowFileSize		= 0;
			_FlushToDisk		= false;
			_QueueBuffer		= new StringQueue(8*1024);
			_PushBuffer			= new StringBuffer(8*1024);
			_TempBuffer			= new StringBuffer(1*1024);
			_bShutdown			= false;
			_TextBuffer			= new StringBuilder(1*1024);

			// Settings must be loaded before the thread starts, since OpenFile reads the folder,
			// name and limits.
			LoadSettings();
			SpawnTask();
		}

		public static void Dispose()
		{
			if (_bShutdown) return;

			// The marker is queued before the flag is set, because AppendLine drops lines once
			// _bShutdown is true.
			AppendLine("▲Tracer▲");
			_bShutdown	= true;

			Thread.Yield();

			// Join returns only after Poll has written the remaining queue and closed the file, so
			// the buffers are disposed after that.
			_Task.Join();

			_TempBuffer.Dispose();
			_PushBuffer.Dispose();
			_QueueBuffer.Dispose();

			_TempBuffer		= null;
			_PushBuffer		= null;
			_QueueBuffer	= null;
			_TextBuffer		= null;
		}

		public static void Trace(string Text)
		{
			AppendLine(Text);
		}

		public static void Trace(string fmt, object P0)
		{
			AppendLine(string.Format(fmt, P0));
		}

		public static void Trace(string fmt, object P0, object P1)
		{
			AppendLine(string.Format(fmt, P0, P1));
		}

		public static void Trace(string fmt, object P0, object P1, object P2)
		{
			AppendLine(string.Format(fmt, P0, P1, P2));
		}

		public static void Trace(string fmt, params object[] Pa)
		{
			AppendLine(string.Format(fmt, Pa));
		}

		public static void TraceError(string HostName, string ProcName, Exception ex)
		{
			// Line shape is "Host：Proc(code)" followed by the exception message.
			AppendLine(string.Format("{0}：{1}({2})", HostName, ProcName, ex.HResult) + ex.Message);
		}

		public static void TraceError(string HostName, string ProcName, SqlException ex)
		{
			StringBuilder	ValueBuild	= new StringBuilder(1024);

			foreach(SqlError Error in ex.Errors)
			{
				// Each SqlError yields two lines: its source, class, state, line, procedure and
				// server, then its number and message.
				AppendLine(Error.Source + string.Format("：重大度={0} 状態={1} 行={2} 名前={3} ｲﾝｽﾀﾝｽ=", Error.Class, Error.State, Error.LineNumber, Error.Procedure) + Error.Server);

				ValueBuild.Append(Error.Message);

				// Line breaks and spaces are stripped and full-width punctuation is replaced,
				// keeping each message on one compact line.
				ValueBuild.Replace("\r\n", string.Empty);
				ValueBuild.Replace(" ",  string.Empty);
				ValueBuild.Replace("　", string.Empty);
				ValueBuild.Replace('。', '｡');
				ValueBuild.Replace('、', ',');

				AppendLine(string.Format("{0}：{1}() {2}={3}", HostName, ProcName, Error.Number, ValueBuild.ToString()));

				// ValueBuild is reused across errors, so it is emptied after each one.
				ValueBuild.Clear();
			}
		}

		public static void TraceError(string HostName, string ProcName, SocketException ex)
		{
			AppendLine(string.Format("{0}：{1}({2})", HostName, ProcName, ex.ErrorCode) + GetNativeMessage(ex.ErrorCode));
		}

		public static void TraceError(string HostName, string ProcName, SocketError Code)
		{
			AppendLine(string.Format("{0}：{1}({2})", HostName, ProcName, (int)Code) + GetNativeMessage((int)Code));
		}

		public static void TraceError(string HostName, string ProcName, PingException ex)
		{
			// The text is taken from the inner exception's message.
			AppendLine(string.Format("{0}：{1}({2})", HostName, ProcName, ex.HResult) + ex.InnerException.Message);
		}

		public static void TraceError(string HostName, string ProcName, IPStatus Status)
		{
			AppendLine(string.Format("{0}：{1}({2})", HostName, ProcName, (int)Status) + GetPingMessage(Status));
		}

		public unsafe static void Dump(string Title, byte[] IOBuffer, int Offset, int Length)
		{
			int		PrefLen	= Title.Length;
			// Room for the title, two hex digits per byte and one separator per five bytes; for
			// Length 10 that is 20 + 2 characters after the title.
			string	hexdump	= new string(' ', PrefLen + (Length << 1) + (Length / 5));
			int		bValue	= 0;

			fixed (char* hexptr = hexdump, Hexa = "0123456789ABCDEF")
			{
				char* hexpos = hexptr;

				fixed (char* Temp = Title)
					for (int i = 0; i < PrefLen; i++) 
						*hexpos++ = Temp[i];

				// Offset + Length must lie within IOBuffer, since pointer reads are not
				// bounds-checked.
				fixed (byte* iobuf = IOBuffer)
				{
					byte* iopos = iobuf + Offset;

					for (int i = 0; i < Length; i++) 
					{
						bValue = *iopos++;

						*hexpos++ = Hexa[bValue >> 4];
						*hexpos++ = Hexa[bValue & 15];

						// Within each run of ten bytes, '+' follows the fifth and '*' the tenth.
						switch (i % 10)
						{
							case 4: 
								*hexpos++ = '+';
								break;

							case 9:
								*hexpos++ = '*';
								break;
						}
					}
				}
			}

			AppendLine(hexdump);
		}

		static string GetNativeMessage(int dwError)
		{
			// After Dispose the text buffer is gone and AppendLine drops the line anyway.
			if (_bShutdown) return string.Empty;

			// _TextBuffer and _WinError are shared by every thread that traces socket errors, so
			// access is serialized here.
			if (Interlocked.CompareExchange(ref _SpinLock, 1, 0) != 0)
			{
				SpinWait	Tune	= new SpinWait();

				do { Tune.SpinOnce(); } while (Interlocked.CompareExchange(ref _SpinLock, 1, 0) != 0);
			}

			string	NewValue;

			// The lock is released even when formatting throws.
			try
			{
				// A repeat of the last code reuses the text already in the buffer without
				// formatting again.
				if (_WinError != dwError)
				{
					_WinError	= dwError;

					int	Length	= Win32.FormatMessage(Win32.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, dwError, 0, _TextBuffer, _TextBuffer.Capacity, IntPtr.Zero);

					// A message ending in '\n' loses its last two characters, the trailing CR LF.
					if (Length > 0 && _TextBuffer[Length-1] == '\n') _TextBuffer.Length -= 2;

					_TextBuffer.Replace(" ",  string.Empty);
					_TextBuffer.Replace("　", string.Empty);
					_TextBuffer.Replace('。', '｡');
					_TextBuffer.Replace('、', ',');
				}

				NewValue	= _TextBuffer.ToString();
			}
			finally
			{
				Interlocked.Exchange(ref _SpinLock, 0);
			}

			return NewValue;
		}

		static string GetPingMessage(IPStatus Code)
		{
			string Message;

			// Maps each status to a fixed message; unlisted values get a generic failure text.
			switch (Code)
			{
				case IPStatus.TtlExpired:
				case IPStatus.TimeExceeded:		Message = "TTLがﾀｲﾑｱｳﾄしました｡";					break;
				case IPStatus.TimedOut:			Message = "Echo応答がﾀｲﾑｱｳﾄしました｡";				break;
				case IPStatus.HardwareError:	Message = "NICのﾘﾝｸﾀﾞｳﾝか,ﾊｰﾄﾞｳｪｱ障害です｡";		break;
				case IPStatus.BadDestination:	Message = "宛先ﾎｽﾄのIPｱﾄﾞﾚｽが誤っている｡";			break;
				case IPStatus.BadHeader:		Message = "ICMPﾍｯﾀﾞが誤っている｡";					break;
				case IPStatus.BadOption:		Message = "ｵﾌﾟｼｮﾝが誤っている｡";						break;
				case IPStatus.BadRoute:			Message = "宛先ﾎｽﾄへの到達経路がありません｡";			break;
				case IPStatus.DestinationHostUnreachable:		Message = "宛先ﾎｽﾄに到達できない｡";				break;
				case IPStatus.DestinationNetworkUnreachable:	Message = "宛先ﾈｯﾄﾜｰｸに到達できない｡";			break;
				case IPStatus.DestinationPortUnreachable:		Message = "宛先ﾎﾟｰﾄに到達できない｡";				break;
				case IPStatus.DestinationProtocolUnreachable:	Message = "指定のﾌﾟﾛﾄｺﾙには到達できない(未ｻﾎﾟｰﾄ)｡";	break;
				case IPStatus.DestinationScopeMismatch:			Message = "ｱﾄﾞﾚｽｽｺｰﾌﾟが誤っている｡";				break;
				case IPStatus.DestinationUnreachable:			Message = "宛先IPに到達できない(原因不明)｡";		break;
				case IPStatus.IcmpError:						Message = "ICMPﾌﾟﾛﾄｺﾙｴﾗｰです｡";					break;
				case IPStatus.NoResources:						Message = "ﾈｯﾄﾜｰｸﾘｿｰｽが不足している｡";			break;
				case IPStatus.PacketTooBig:						Message = "IPﾊﾟｹｯﾄの分割が必要であるが,禁止ﾌﾗｸﾞのためﾊﾟｹｯﾄを破棄した｡";					break;
				case IPStatus.ParameterProblem:					Message = "ﾉｰﾄﾞでﾊﾟｹｯﾄﾍｯﾀﾞ処理中に問題が発生した｡";	break;
				case IPStatus.SourceQuench:						Message = "ﾊﾟｹｯﾄが破棄された｡";				break;
				case IPStatus.TtlReassemblyTimeExceeded:		Message = "再ｱｾﾝﾌﾞﾙ割当て時間内に,全ての分割ﾌﾗｸﾞﾒﾝﾄﾊﾟｹｯﾄが受信できなかった｡";	break;
				case IPStatus.UnrecognizedNextHeader:			Message = "不明なNextHeaderです｡";		break;
				case IPStatus.Success:							Message = "Echo要求は成功しました｡";	break;

				default:										Message = "不明な原因で失敗した｡";		break;
			}

			return Message;
		}

		static void AppendLine(string Text)
		{
			if (_bShutdown) return;

			// Each queued entry is a complete line: time of day, a space, the text and CR LF.
			_QueueBuffer.Enqueue(string.Format("{0} {1}\r\n", DateTime.Now.TimeOfDay.ToString(TIME_FORMAT), Text));
		}

		static void CloseFile()
		{
			if (_FileStream != null)
			{
				// Pending data is forced to disk before the stream is disposed.
				FlushBuffer();

				_FileStream.Dispose();
				_FileStream	= null;
			}
		}

		static void FlushBuffer()
		{
			if (_FlushToDisk)
			{
				_FlushToDisk	= false;
				// Flush(true) also flushes the operating system's buffers to the disk.
				_FileStream.Flush(true);
			}
		}

		static int LastRollings(DateTime Now)
		{
			int		Rollings	= 0;

			// Matches only indexed files of this day number, e.g. App-07[3].LOG; the unindexed
			// file does not match, so 0 means none today.
			foreach (string Name in Directory.GetFiles(_FolderPath, string.Format("{0}-{1:00}[*]{2}", _BaseFileName, Now.Day, FILE_EXTENSION)))
			{
				FileInfo	Scanner	= new FileInfo(Name);

				if (Scanner.LastWriteTime.Date == Now.Date)
				{
					int	First	= Name.LastIndexOf('[') + 1;
					// For "App-07[3].LOG" this extracts 3; the highest index dated today is
					// returned.
					int	Index	= Convert.ToInt32(Name.Substring(First, Name.LastIndexOf("].") - First));

					if (Rollings < Index) Rollings = Index;
				}
				else
				{
					try
					{
						// A file with this day number but an older date is from an earlier month
						// and is removed; failures are ignored.
						Scanner.Delete();
					}
					catch
					{
					}
				}
			}

			return Rollings;
		}

		static void LoadSettings()
		{
			Process	CurrentProcess	= Process.GetCurrentProcess();

			// The process name is the base of every log file name.
			_BaseFileName	= CurrentProcess.ProcessName;

			CurrentProcess.Close();
			CurrentProcess.Dispose();

			try
			{
				// Expects comma-separated Key=Value pairs, e.g.
				// "Folder=D:\Logs,FileSize=1048576,Rollings=3"; unknown keys and empty values are
				// skipped, and any exception, such as a missing setting or bad number, ends
				// parsing while keeping values set so far.
				foreach(string Text in ConfigurationManager.AppSettings["Tracer"].Split(','))
				{
					int	Equal	= Text.LastIndexOf('=');

					if (Equal < 0) continue;

					string	Value	= Text.Substring(Equal+1);

					if (String.IsNullOrEmpty(Value)) continue;

					switch (Text.Substring(0, Equal))
					{
						case "Folder":
							if (!Directory.Exists(Value)) Directory.CreateDirectory(Value);

							_FolderPath	= Value;
							break;

						case "FileSize":
							_MaxFileSize	= Convert.ToInt32(Value);
							break;

						case "BuffSize":
							_MaxBuffSize	= Convert.ToInt32(Value);
							break;

						case "Rollings":
							_MaxRollings	= Convert.ToInt32(Value);
							break;
					}
				}
			}
			catch
			{
			}

			// Without a usable folder setting, logs go to the user's documents folder.
			if (String.IsNullOrEmpty(_FolderPath)) _FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		}

		static void OpenFile(DateTime Now)
		{
			int		Rollings	= LastRollings(Now);
			string	FilePath	= _FolderPath + string.Format(@"\{0}-{1:00}", _BaseFileName, Now.Day);
			// Truncate stays chosen for a file left from an earlier month, or for a full file when
			// no index is left, so that file is overwritten.
			FileMode	Mode	= FileMode.Truncate;
			FileInfo	Scanner;

			if (Rollings == 0)	Scanner	= new FileInfo(FilePath + FILE_EXTENSION);
			else				Scanner	= new FileInfo(string.Format("{0}[{1}]{2}", FilePath, Rollings, FILE_EXTENSION));

			_NowFileSize	= 0;

			if (Scanner.Exists)
			{
				if (Scanner.LastWriteTime.Date == Now.Date)
				{
					// Today's file under the limit is appended to; when full and an index remains,
					// a new file with the next index is created.
					if (Scanner.Length < _MaxFileSize) {_NowFileSize = Scanner.Length; Mode = FileMode.Append;}
					else if(Rollings < _MaxRollings) {Rollings++; Mode = FileMode.CreateNew;}
				}
			}
			else                       Mode = FileMode.CreateNew;

			// Index 0 uses the plain name and any other index adds "[n]".
			if (Rollings > 0) FilePath += string.Format("[{0}]", Rollings);

			try
			{
				_FileStream	= new FileStream(FilePath + FILE_EXTENSION, Mode, FileAccess.Write, FileShare.Read, _MaxBuffSize);
			}
			catch
			{
				// When the chosen file cannot be opened, higher indexes are tried with CreateNew
				// until one succeeds, past _MaxRollings at most once. When every attempt fails the
				// file stays closed and WriteFile drops the lines.
				do
				{
					Rollings++;
					FilePath	= _FolderPath + string.Format(@"\{0}-{1:00}[{2}]", _BaseFileName, Now.Day, Rollings) + FILE_EXTENSION;
					try
					{
						_FileStream	= new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, _MaxBuffSize);
					}
					catch
					{
					}
				}
				while (_FileStream == null && Rollings < _MaxRollings);
			}
		}

		static void Poll()
		{
			DateTime	Prev	= DateTime.MinValue;

			do
			{
				// The sleep batches lines so each pass writes them in a single write.
				Thread.Sleep(250);

				if (_bShutdown) break;

				if (_QueueBuffer.IsEmpty)
				{
					if (_FlushToDisk) FlushBuffer();
				}
				else
				{
					DateTime	Now	= DateTime.Now;

					// Prev starts at MinValue, so the first pass with queued lines opens the file,
					// and a date change opens the new day's file.
					if (Prev.Date < Now.Date)
					{
						Prev	= Now;

						CloseFile();
						OpenFile(Prev);
					}
					else if (_NowFileSize >= _MaxFileSize)
					{
						CloseFile();
						OpenFile(Prev);
					}

					WriteFile();
				}
			}
			while (!_bShutdown);

			// Writes what was queued up to shutdown, including the closing marker from Dispose,
			// before the file is closed and Dispose is released. A Dispose before the first pass
			// opens the day's file here.
			if (!_QueueBuffer.IsEmpty)
			{
				if (_FileStream == null) OpenFile(DateTime.Now);
				WriteFile();
			}

			CloseFile();
		}

		static void SpawnTask()
		{
			// The thread gets a 512 KB stack.
			_Task	= new Thread(Poll, 512*1024);

			// The start line is queued before the thread starts, so it is the first line written.
			AppendLine(string.Format("▽Tracer▽ '{0}' {1}ﾋﾞｯﾄﾌﾟﾛｾｽ  CLR=v{2}(Build={3})", Environment.MachineName, IntPtr.Size * 8, Environment.Version.ToString(), System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion));

			// As a background thread it does not keep the process alive; without Dispose, lines
			// still queued at exit are lost.
			_Task.IsBackground	= true;
			_Task.Start();
		}

		static void WriteFile()
		{
			_PushBuffer.Clear();

			// Each entry is copied out through _TempBuffer and collected into _PushBuffer.
			while (_QueueBuffer.TryDequeue(_TempBuffer))
				_PushBuffer.Add(_TempBuffer);

			if (_PushBuffer.Length > 0)
			{
				byte[] Bytes	= Encoding.UTF8.GetBytes(_PushBuffer.ToString());

				// With no open file the dequeued lines are discarded.
				if (_FileStream != null)
				{
					_FileStream.Write(Bytes, 0, Bytes.Length);

					// The size is checked only on the next pass, so a file can exceed the limit by
					// one batch.
					_NowFileSize += Bytes.Length;

					if (!_FlushToDisk) _FlushToDisk = true;
				}
			}
		}
	}
}
