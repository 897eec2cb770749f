using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using 減価償却;

namespace Tests
{
	// The program's main window, shown once for all these tests and closed last ("Z Closing").
	public class MainTests
	{
		/// <summary>
		/// One Main for all tests; it is closed only by "Z Closing".
		/// </summary>
		static Main Shown;

		internal static Main FMain
		{
			get
			{
				Assert.Equal(0, Install.SetupExitCode);
				if (Shown == null) {
					Shown = new Main();
					Shown.Show();
				}
				// Waited for on every use, as a restore reconnects.
				Install.WaitFor(() => Shown.DB.DBOpen && Part<Control>(Shown, "labDBConnected").BackColor == Color.LightGreen);
				return Shown;
			}
		}

		// A control of a form, by its field name in the form's Designer file.
		internal static T Part<T>(Form Owner, string Name)
		{
			return (T)Owner.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);
		}

		internal static ＤＢバックアップと復元 OpenDialog(Main Parent)
		{
			Form[] Before = Parent.MdiChildren;
			Part<ToolStripMenuItem>(Parent, "mnuBackup").PerformClick();
			// The new dialog is the MDI child that was not there before the click.
			return Parent.MdiChildren.Except(Before).OfType<ＤＢバックアップと復元>().Single();
		}

		// Clicks a button of the dialog, or does Act, and answers the message boxes in turn; returns their texts.
		internal static List<string> Click(Form Dialog, string Button, params DialogResult[] Answers)
		{
			return Answer(() => Part<Button>(Dialog, Button).PerformClick(), Answers);
		}

		internal static List<string> Answer(Action Act, params DialogResult[] Answers)
		{
			List<string> Texts = new List<string>();
			// A Forms timer ticks on the UI thread while the modal box pumps messages.
			using (Timer Answerer = new Timer { Interval = 50 }) {
				Answerer.Tick += delegate {
					// Under Mono the message box is its own form, whose text is read through a
					// private field.
					Form Box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
					if (Box == null) return;
					Texts.Add((string)Box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box));
					// Answers are taken in order; a box beyond the last answer throws inside the
					// tick.
					Box.DialogResult = Answers[Texts.Count - 1];
				};
				Answerer.Start();
				Act();
				Application.DoEvents();
			}
			Assert.Equal(Answers.Length, Texts.Count);
			return Texts;
		}

		static string Shows(DateTime Backup)
		{
			// A backup day of 1900/01/01 means none, shown as the empty mask.
			return Backup.Date == new DateTime(1900, 1, 1) ? "    /  /  /" : Backup.ToString("yyyy/MM/dd HH:mm");
		}

		[Fact]
		public void Main_connects_and_its_dialog_shows_the_last_backup()
		{
			Install.UI(() => {
				Main Parent = FMain;
				Assert.True(Parent.IsMdiContainer);
				Assert.Equal(new DateTime(2026, 4, 1), Parent.DB.FirstDay);
				ＤＢバックアップと復元 Dialog = OpenDialog(Parent);
				Assert.Same(Parent, Dialog.MdiParent);
				Assert.Equal(Shows(DatabaseTests.BackupDate()), Part<Control>(Dialog, "labBackupDate").Text);
				Click(Dialog, "cmdExit");
			});
		}

		[Fact]
		public void Backup_runs_only_on_Yes_and_shows_the_new_date()
		{
			Install.UI(() => {
				Main Parent = FMain;
				ＤＢバックアップと復元 Dialog = OpenDialog(Parent);
				DateTime Before = DatabaseTests.BackupDate();
				// Answering No must leave the stamp as it was.
				Assert.Equal(new[] { "バックアップを実施します。" }, Click(Dialog, "cmdBackup", DialogResult.No));
				Assert.Equal(Before, DatabaseTests.BackupDate());

				Assert.Equal(new[] { "バックアップを実施します。", "ＤＢのバックアップが完了しました。" },
					Click(Dialog, "cmdBackup", DialogResult.Yes, DialogResult.OK));
				DateTime After = DatabaseTests.BackupDate();
				Assert.True(After > DateTime.Now.AddMinutes(-1));
				Assert.Equal(Shows(After), Part<Control>(Dialog, "labBackupDate").Text);
				Assert.Equal("減価償却", Parent.DB.SQLConnection.Database);
				Assert.Equal(string.Empty, Parent.DB.SQLCommand.CommandText);
				Click(Dialog, "cmdExit");
			});
		}

		[Fact]
		public void Restore_brings_back_the_company_days_of_the_backup()
		{
			Install.UI(() => {
				Main Parent = FMain;
				ＤＢバックアップと復元 Dialog = OpenDialog(Parent);
				Click(Dialog, "cmdBackup", DialogResult.Yes, DialogResult.OK);
				// Changed behind the server, so only the restore can bring back 2027/03/31.
				DatabaseTests.ChangeCompany(new DateTime(2031, 3, 31), new DateTime(2031, 3, 31));
				Assert.Equal(new[] { "ＤＢの復元を実施します。", "ＤＢの復元が完了しました。" },
					Click(Dialog, "cmdRestore", DialogResult.Yes, DialogResult.OK));
				Assert.Equal(new DateTime(2027, 3, 31), Parent.DB.FinalDay);
				Assert.Equal(new DateTime(2026, 4, 1), Parent.DB.FirstDay);
				Assert.Equal("減価償却", Parent.DB.SQLConnection.Database);
				Install.WaitFor(() => Install.LogLines().Any(l => l.EndsWith(" 復元：期首=2026/04/01 期末=2027/03/31")));
				Click(Dialog, "cmdExit");
			});
		}

		[Fact]
		public void Another_PC_on_the_database_stops_backup_and_restore()
		{
			Install.UI(() => {
				Main Parent = FMain;
				ＤＢバックアップと復元 Dialog = OpenDialog(Parent);
				using (SqlConnection Other = DatabaseTests.OtherPC()) {
					DateTime Before = DatabaseTests.BackupDate();
					// The count of other PCs, in full-width digits.
					const string Busy = "現在 １ 台のＰＣが使用中です。\r\n他ＰＣの使用を停止させて下さい。";
					// [1] is the second box, shown after Yes to the first.
					Assert.Equal(Busy, Click(Dialog, "cmdBackup", DialogResult.Yes, DialogResult.OK)[1]);
					Assert.Equal("減価償却", Parent.DB.SQLConnection.Database);
					Assert.Equal(Busy, Click(Dialog, "cmdRestore", DialogResult.Yes, DialogResult.OK)[1]);
					Assert.Equal(Before, DatabaseTests.BackupDate());
					// After the refusal both buttons are enabled again.
					Assert.True(Part<Control>(Dialog, "cmdBackup").Enabled && Part<Control>(Dialog, "cmdRestore").Enabled);
					Assert.Equal("減価償却", Parent.DB.SQLConnection.Database);
				}
				Click(Dialog, "cmdExit");
			});
		}
	}

	/// <summary>
	/// Sorts after the other collections but before "Zz Exception".
	/// </summary>
	[Collection("Z Closing")]
	public class ClosingTests
	{
		[Fact]
		public void The_dialog_closes_by_its_button_and_closing_Main_ends_DBAccess_and_Tracer()
		{
			Install.UI(() => {
				Main Parent = MainTests.FMain;
				ＤＢバックアップと復元 Dialog = MainTests.OpenDialog(Parent);
				MainTests.Click(Dialog, "cmdExit");
				Assert.True(Dialog.IsDisposed);
				Assert.Empty(Parent.MdiChildren);

				Parent.Close();
				Assert.Null(Parent.DB.SQLConnection);
				string[] Lines = Install.LogLines();
				// DBAccess's end line, then Tracer's end mark, are the last two lines.
				Assert.EndsWith(" DBAccess：終了", Lines[Lines.Length - 2]);
				Assert.EndsWith(" ▲Tracer▲", Lines[Lines.Length - 1]);
			});
		}
	}

	[Collection("Zz Exception")]
	public class UnhandledExceptionTests
	{
		[Fact]
		public void An_unhandled_exception_is_shown_and_the_program_exits()
		{
			Install.UI(() => {
				Form Open = new Form();
				Open.Show();
				// The private handler is called directly rather than through a thrown exception.
				MethodInfo Handler = typeof(Main).Assembly.GetType("減価償却.Program")
					.GetMethod("Application_ThreadException", BindingFlags.NonPublic | BindingFlags.Static);
				List<string> Texts = MainTests.Answer(() => Handler.Invoke(null, new object[] { null,
					new System.Threading.ThreadExceptionEventArgs(new InvalidOperationException("boom")) }), DialogResult.OK);
				Assert.Equal(new[] { "例外発生：boom" }, Texts);
				// Exiting disposes every open form.
				Assert.True(Open.IsDisposed);
			});
		}
	}
}
