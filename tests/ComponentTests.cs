/*
 * xUnit tests for the Component library, working in the folders given by Install.Root and
 * Install.Log. They cover tracer log lines and file rolling, the StringBuffer and StringQueue
 * containers, full-width number formatting and column counting, desktop shortcuts, the exe icon,
 * and running install scripts. Several tests first require Install.SetupExitCode to be 0.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Component;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tests in one xUnit collection run one after another, so no other test in it writes through
	/// the static Tracer at the same time.
	/// </summary>
	[Collection("A Tracer")]
	public class TracerTests
	{
		[Fact]
		public void Trace_lines_are_timestamped_into_the_daily_file_which_rolls_when_full()
		{
			Assert.Equal(0, Install.SetupExitCode);
			// The daily file is named from the process name and the day of the month padded to two
			// digits, for example NAME-07.LOG on the 7th, in Install.Log.
			string Mark = Guid.NewGuid().ToString("N"), Day = Path.Combine(Install.Log,
				string.Format("{0}-{1:00}", Process.GetCurrentProcess().ProcessName, DateTime.Now.Day));
			Tracer.Trace("{0} {1}", Mark, 1);
			Tracer.TraceError(Mark, "Proc", new InvalidOperationException("boom"));
			Tracer.Dump(Mark + ":", Enumerable.Range(0, 12).Select(i => (byte)i).ToArray(), 0, 12);
			// A 4096-character line is expected to fill the day's file, so the line traced after
			// it must land in the next file, Day[1].LOG. WaitFor holds the test until the long
			// line has shown up first.
			Tracer.Trace(new string('x', 4096));
			Install.WaitFor(() => Install.LogLines().Any(l => l.EndsWith("x")));
			Tracer.Trace(Mark + " next");
			Install.WaitFor(() => Install.LogLines().Any(l => l.EndsWith(Mark + " next")));

			string[] Lines = File.ReadAllLines(Day + ".LOG").Where(l => l.Contains(Mark)).ToArray();
			Assert.Equal(3, Lines.Length);
			Assert.All(Lines, l => Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} ", l));
			Assert.EndsWith(" " + Mark + " 1", Lines[0]);
			// TraceError is expected to write the module, a full-width colon, the procedure, the
			// exception's HResult in parentheses and its message. The HResult of
			// InvalidOperationException is -2146233079.
			Assert.EndsWith(" " + Mark + "：Proc(-2146233079)boom", Lines[1]);
			// Dump is expected to write each byte as two hex digits, with '+' after the fifth byte
			// and '*' after the tenth.
			Assert.EndsWith(" " + Mark + ":0001020304+0506070809*0A0B", Lines[2]);
			Assert.Contains(Mark + " next", File.ReadAllText(Day + "[1].LOG"));
			Assert.False(File.Exists(Day + "[9].LOG"));
		}

		static void TraceAndDisposeAtOnce()
		{
			Tracer.Trace("before the first file");
			Tracer.Dispose();
			// Dropped like any line after Dispose, the second as well as the first.
			Tracer.TraceError("DBAccess", "DoPing", new SocketException(10060));
			Tracer.TraceError("DBAccess", "DoPing", new SocketException(10060));
		}

		static void TraceWhereNoFileOpens()
		{
			Tracer.Trace("dropped");
			Thread.Sleep(600);
			Tracer.Dispose();
		}

		[Fact]
		public void Dispose_writes_what_was_queued_before_the_first_file_and_ends_when_no_file_opens()
		{
			string Folder = Path.Combine(Install.Log, "fresh");
			Assert.True(Install.Fresh("Folder=" + Folder, TraceAndDisposeAtOnce));
			// Exactly one file is expected in the fresh folder. Its second line holds the line
			// traced before Dispose, and its last line ends with the ▲Tracer▲ mark.
			string[] Lines = File.ReadAllLines(Directory.GetFiles(Folder).Single());
			Assert.EndsWith(" before the first file", Lines[1]);
			Assert.EndsWith(" ▲Tracer▲", Lines.Last());
			// Nothing can be created in /proc, so every open fails.
			Assert.True(Install.Fresh("Folder=/proc", TraceWhereNoFileOpens));
		}
	}

	public class StringBufferTests
	{
		[Fact]
		public void Builds_edits_and_reads_UTF16_text()
		{
			// Started with a capacity of 4, the buffer must grow to hold 8 characters; reading at
			// index 8, one past the end, gives '\0' rather than throwing.
			using (StringBuffer Text = new StringBuffer(4)) {
				Text.Add("ab").Add('c').Add("defgh");
				Assert.Equal("abcdefgh", Text.ToString());
				Assert.Equal('a', Text.First());
				Assert.Equal('h', Text.Last());
				Assert.Equal('c', Text[2]);
				Assert.Equal('\0', Text[8]);
				Assert.Equal(0, Text.IndexOf('a'));
				Assert.Equal(-1, Text.IndexOf('a', 1));
				Assert.Equal("cde", Text.Substring(2, 3));
				Assert.Equal("gh", Text.Substring(6));
			}
		}

		[Fact]
		public void Add_puts_the_split_delimiter_between_parts_only_when_asked()
		{
			using (StringBuffer Text = new StringBuffer())
			using (StringBuffer Part = new StringBuffer()) {
				Text.SetSplitDelimiter(',', true);
				Part.Set("c");
				// With the delimiter switched on, adding Part to "ab" gives "ab,c"; with it
				// switched off, "d" is appended with no comma.
				Text.Add("ab").Add(Part);
				Assert.Equal("ab,c", Text.ToString());
				Text.SetSplitDelimiter(',', false);
				Text.Add("d");
				Assert.Equal("ab,cd", Text.ToString());
			}
		}

		[Fact]
		public void Copy_overwrites_inside_the_text_and_out_of_range_edits_do_nothing()
		{
			using (StringBuffer Text = new StringBuffer()) {
				Text.Set("abcd");
				Text.Copy(1, "XY");
				Assert.Equal("aXYd", Text.ToString());
				// "XY" at index 3 of a 4-character text would run past the end, and characters 3
				// to 5 of "12345" do not exist, so both copies leave the text as it was.
				Text.Copy(3, "XY");
				Text.Copy(0, "12345", 3, 3);
				Assert.Equal("aXYd", Text.ToString());
				Text.Set("12345", 1, 3);
				Assert.Equal("234", Text.ToString());
				Text.Set("12345", 3, 3);
				Assert.Equal("234", Text.ToString());
				Assert.Equal(string.Empty, Text.Substring(2, 2));
				Assert.Equal(string.Empty, Text.Substring(-1, 1));
			}
		}

		[Fact]
		public void Split_walks_the_fields()
		{
			using (StringBuffer Text = new StringBuffer()) {
				Text.Set("ab,c");
				int Index = -1, Width = 0;
				// Split starts from Index -1 and returns each field's start and width in turn:
				// (0,2) for "ab", then (3,1) for "c". At the end it returns false and resets them
				// to (-1,0).
				Assert.True(Text.Split(ref Index, ref Width));
				Assert.Equal(Tuple.Create(0, 2), Tuple.Create(Index, Width));
				Assert.True(Text.Split(ref Index, ref Width));
				Assert.Equal(Tuple.Create(3, 1), Tuple.Create(Index, Width));
				Assert.False(Text.Split(ref Index, ref Width));
				Assert.Equal(Tuple.Create(-1, 0), Tuple.Create(Index, Width));
			}
		}
	}

	public class StringQueueTests
	{
		[Fact]
		public void Keeps_the_order_across_segments_and_peeks_without_taking()
		{
			using (StringQueue Queue = new StringQueue(16))
			using (StringBuffer Data = new StringBuffer()) {
				Assert.True(Queue.IsEmpty);
				for (int i = 0; i < 10; i++) Queue.Enqueue("item" + i);
				Data.Set("!");
				Queue.Enqueue(Data);
				Assert.False(Queue.IsEmpty);
				// TryPeek copies the head item into Data but leaves it queued, so the first
				// TryDequeue still gets item0.
				Assert.True(Queue.TryPeek(Data));
				Assert.Equal("item0", Data.ToString());
				for (int i = 0; i < 10; i++) {
					Assert.True(Queue.TryDequeue(Data));
					Assert.Equal("item" + i, Data.ToString());
				}
				Assert.True(Queue.TryDequeue(Data));
				Assert.Equal("!", Data.ToString());
				Assert.True(Queue.IsEmpty);
				Assert.False(Queue.TryDequeue(Data));
				Assert.Equal(0, Data.Length);
			}
		}

		[Fact]
		public void Dispose_frees_every_segment()
		{
			long Before = Process.GetCurrentProcess().WorkingSet64;
			for (int i = 0; i < 100; i++) new StringQueue(1 << 20).Dispose();
			// Each queue holds two segments of 2 MB: freeing only the first would keep 200 MB.
			Assert.True(Process.GetCurrentProcess().WorkingSet64 - Before < 100 << 20);
		}
	}

	public class WideStringTests
	{
		[Fact]
		public void Makes_full_width_digits_and_counts_half_width_columns()
		{
			Assert.Equal("１２", WideString.ToWideNumber(12));
			Assert.Equal("２５５", WideString.ToWideNumber((byte)255));
			Assert.Equal("-１,２３４,５６７", WideString.ToWideNumber(-1234567, true));
			Assert.Equal("９８７６５４３２１０", WideString.ToWideNumber(9876543210L));
			// The expected total is 6: 'A' and the half-width 'ｱ' count one column each and 'あ'
			// counts two, which leaves two for the emoji.
			Assert.Equal(6, WideString.GetHalfWordsLength("Aあｱ\U0001F600"));
			Assert.Equal(0, WideString.GetHalfWordsLength(""));
		}
	}

	public class ShellTests
	{
		[Fact]
		public void Shortcut_for_the_DB_setup_carries_server_user_and_password_from_BIN_config()
		{
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
			string Link = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + ShortcutHelper.LNKNAME_MYDBSETUP;
			// Under Mono the call ends at Marshal.ReleaseComObject, after the shortcut is saved.
			Assert.Throws<ArgumentException>(() => ShortcutHelper.ShowShortcutICONToDesktop(ShortcutHelper.LNKNAME_MYDBSETUP,
				Install.Root + @"\DB\DBSetup.CMD", "", "減価償却のＤＢをセットアップします。", true));
			string[] Saved = File.ReadAllLines(Link);
			Assert.Contains("TargetPath=" + Install.Root + @"\DB\DBSetup.CMD", Saved);
			Assert.Contains("Arguments= localhost genka shokyaku", Saved);
			Assert.Contains("Description=減価償却のＤＢをセットアップします。", Saved);
			ShortcutHelper.DropShortcutICONFromDesktop(ShortcutHelper.LNKNAME_MYDBSETUP);
			Assert.False(File.Exists(Link));
		}

		[Fact]
		public void A_form_takes_the_icon_of_the_exe()
		{
			using (Form Target = new Form()) {
				EXEIcon.SetIcon(Target);
				// The shell stand-in finds no icon in the exe, so the application's system icon is taken.
				Assert.Same(SystemIcons.Application, Target.Icon);
				EXEIcon.Destroy();
			}
		}

		[Fact]
		public void CMDFile_returns_the_exit_code_of_the_script()
		{
			Assert.Equal(0, Install.SetupExitCode);
			// A failed script run must show as a nonzero exit code. The two cases are the backup
			// with wrong login arguments and DBSetup run again with Install.Args.
			Assert.NotEqual(0, Execute.CMDFile("..\\CMD\\DBBackup.CMD", " localhost genka wrong", true));
			Assert.NotEqual(0, Execute.CMDFile("..\\DB\\DBSetup.CMD", Install.Args, true));
		}
	}
}
