/*
 * xUnit tests for the custom controls. Typed characters, pastes and clicks go straight to each
 * control's WndProc. Subclasses of the text boxes count the pastes that reach DefWndProc, so a
 * refused paste leaves the count where it was. Each test body runs through Install.UI.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Controls;
using Xunit;

namespace Tests
{
	// The controls get the messages Windows sends them, on a shown form.
	public class ControlsTests
	{
		// Under Mono the base TextBox does nothing on WM_PASTE (on Windows the edit control pastes), so
		// these count the pastes that the control lets through to its default window procedure.
		sealed class Code : CodeValue { public int Pasted; protected override void DefWndProc(ref Message m) { Pasted += m.Msg == 0x302 ? 1 : 0; base.DefWndProc(ref m); } }
		sealed class Rate : DoubleDepRate { public int Pasted; protected override void DefWndProc(ref Message m) { Pasted += m.Msg == 0x302 ? 1 : 0; base.DefWndProc(ref m); } }
		sealed class Int32 : Int32GEZero { public int Pasted; protected override void DefWndProc(ref Message m) { Pasted += m.Msg == 0x302 ? 1 : 0; base.DefWndProc(ref m); } }
		sealed class Int64 : Int64GEZero { public int Pasted; protected override void DefWndProc(ref Message m) { Pasted += m.Msg == 0x302 ? 1 : 0; base.DefWndProc(ref m); } }
		sealed class Line : TextBoxForSingleLine { public int Pasted; protected override void DefWndProc(ref Message m) { Pasted += m.Msg == 0x302 ? 1 : 0; base.DefWndProc(ref m); } }

		/// <summary>
		/// Showing the form creates the window handles that the messages need; closing a shown,
		/// non-modal form also disposes it.
		/// </summary>
		static T Shown<T>(T Part) where T : Control
		{
			Form Host = new Form();
			Host.Controls.Add(Part);
			Host.Show();
			return Part;
		}

		/// <summary>
		/// WndProc is protected, so it is called through reflection. Invoke still runs the
		/// control's override, and the Message is passed in an array so that its Result comes back
		/// in Args[0].
		/// </summary>
		static IntPtr Send(Control Target, int Msg, int WParam, int LParam = 0)
		{
			object[] Args = { Message.Create(Target.Handle, Msg, (IntPtr)WParam, (IntPtr)LParam) };
			typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Target, Args);
			return ((Message)Args[0]).Result;
		}

		static void Type(Control Target, string Text)
		{
			foreach (char c in Text) Send(Target, 0x102, c);
		}

		static void Paste(Control Target, string Text)
		{
			Clipboard.SetText(Text);
			Send(Target, 0x302, 0);
		}

		[Fact]
		public void CodeValue_takes_digits_only_and_a_paste_that_fits()
		{
			Install.UI(() => {
				Code Box = Shown(new Code { MaxLength = 4 });
				Type(Box, "0a1\r2");
				Assert.Equal("012", Box.Text);
				// With MaxLength 4 and "012" in the box, "34" would make 5 characters and "x" is
				// not a digit, so neither reaches DefWndProc; "3" fits and does.
				Paste(Box, "34");
				Paste(Box, "x");
				Assert.Equal(0, Box.Pasted);
				Paste(Box, "3");
				Assert.Equal(1, Box.Pasted);
				Box.FindForm().Close();
			});
		}

		[Fact]
		public void DoubleDepRate_takes_0_or_1_then_a_point_then_digits()
		{
			Install.UI(() => {
				Rate Box = Shown(new Rate { MaxLength = 5 });
				// '2' is refused as the first place, and 'x' and 'a' are refused anywhere, so
				// "20x.5a2" leaves "0.52".
				Type(Box, "20x.5a2");
				Assert.Equal("0.52", Box.Text);
				// Typed over all of it, or in front of it, the rules of the first place hold.
				Box.SelectAll();
				Type(Box, "9");
				Box.Select(0, 0);
				Type(Box, "1");
				Assert.Equal("0.52", Box.Text);
				// A rate pasted beside other text would make two points.
				Box.Text = "0";
				Box.Select(1, 0);
				Paste(Box, "0.1");
				Box.Text = string.Empty;
				Paste(Box, "1.5");
				Paste(Box, "0.1255");
				Assert.Equal(0, Box.Pasted);
				// "0.1255" is 6 characters against MaxLength 5. "0.125" fits, and it is the only
				// paste let through.
				Paste(Box, "0.125");
				Assert.Equal(1, Box.Pasted);
				Box.FindForm().Close();
			});
		}

		[Fact]
		public void Int32GEZero_and_Int64GEZero_refuse_a_leading_zero()
		{
			Install.UI(() => {
				Int32 Small = Shown(new Int32 { MaxLength = 9 });
				Int64 Large = Shown(new Int64 { MaxLength = 18 });
				foreach (TextBox Number in new TextBox[] { Small, Large }) {
					// The leading '0' and the '-' are dropped, leaving "10"; of the two pastes,
					// "012" is refused and "120" passes.
					Type(Number, "0-10");
					Assert.Equal("10", Number.Text);
					Number.Text = string.Empty;
					Paste(Number, "012");
					Paste(Number, "120");
					Number.FindForm().Close();
				}
				Assert.Equal(1, Small.Pasted);
				Assert.Equal(1, Large.Pasted);
			});
		}

		[Fact]
		public void Number_boxes_pass_the_clipboard_and_undo_shortcuts_to_the_edit_control()
		{
			Install.UI(() => {
				foreach (TextBox Box in new TextBox[] { new Code(), new Rate(), new Int32(), new Int64() }) {
					string Reached = string.Empty;
					Box.KeyPress += (s, e) => Reached += e.KeyChar;
					// Ctrl+C, Ctrl+V, Ctrl+X and Ctrl+Z arrive as these control characters and
					// must reach KeyPress unfiltered.
					Type(Shown(Box), "\x03\x16\x18\x1a");
					Assert.Equal("\x03\x16\x18\x1a", Reached);
					Box.FindForm().Close();
				}
			});
		}

		[Fact]
		public void TextBoxForSingleLine_counts_bytes_in_Hiragana_mode_and_pastes_one_line_that_fits()
		{
			Install.UI(() => {
				Line Box = Shown(new Line { ImeMode = ImeMode.Hiragana, MaxLength = 3 });
				Assert.Equal(20, Box.Height);
				Box.Text = "あいa";
				Message Wide = Message.Create(Box.Handle, 0x102, (IntPtr)'う', IntPtr.Zero);
				Message Half = Message.Create(Box.Handle, 0x102, (IntPtr)'b', IntPtr.Zero);
				Message Enter = Message.Create(Box.Handle, 0x102, (IntPtr)13, IntPtr.Zero);
				// PreProcessMessage returning true means the control handled the character itself.
				// The full-width 'う' and Enter are taken there, while the half-width 'b' goes on
				// as usual.
				Assert.True(Box.PreProcessMessage(ref Wide));
				Assert.False(Box.PreProcessMessage(ref Half));
				Assert.True(Box.PreProcessMessage(ref Enter));
				Paste(Box, "漢");
				Assert.Equal(0, Box.Pasted);

				Box.Text = "a";
				Paste(Box, "b\tc漢字\r\nnext");
				Assert.Equal(1, Box.Pasted);
				// The clipboard is expected to be rewritten to what was pasted: the tab and
				// everything from the line break on are gone, and '字' is dropped.
				Assert.Equal("bc漢", Clipboard.GetText());
				Box.FindForm().Close();
			});
		}

		[Fact]
		public void ComboBoxEx_selects_by_the_typed_code_and_starts_over_after_a_colon()
		{
			Install.UI(() => {
				ComboBoxEx Combo = Shown(new ComboBoxEx());
				Combo.Items.AddRange(new object[] { "01:建物", "02:構築物", "12:車両運搬具" });
				// "1" selects the first item whose code starts with 1, "12:…" at index 2. After
				// "2:", the ':' starts the code over, so "02" selects index 1, "9" matches nothing
				// and "01" selects index 0.
				Type(Combo, "1");
				Assert.Equal(2, Combo.SelectedIndex);
				Type(Combo, "2:");
				Assert.Equal(2, Combo.SelectedIndex);
				Type(Combo, "02");
				Assert.Equal(1, Combo.SelectedIndex);
				Type(Combo, "9");
				Assert.Equal(-1, Combo.SelectedIndex);
				Type(Combo, "01");
				Assert.Equal(0, Combo.SelectedIndex);
				Combo.FindForm().Close();
			});
		}

		static void WithoutVisualStyles()
		{
			Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.NoneEnabled;
			DatePickerEx.NullDate();
		}

		[Fact]
		public void DatePickerEx_empties_on_null_DBNull_and_1900_and_Space_toggles_today()
		{
			Assert.True(Install.Fresh(null, WithoutVisualStyles));
			Install.UI(() => {
				DatePickerEx Date = Shown(new DatePickerEx());
				Assert.Equal(new DateTime(1900, 1, 1), DatePickerEx.NullDate());
				Date.Value = new DateTime(2026, 5, 6, 13, 30, 0);
				Assert.Equal("2026/05/06", Date.Text);
				Assert.Equal(10, Date.TextLength);
				// A real date is set before each empty value, so null, DBNull and 1900-01-01 (its
				// time ignored) must each clear a filled box.
				foreach (object Empty in new object[] { null, DBNull.Value, new DateTime(1900, 1, 1, 9, 0, 0) }) {
					Date.Value = new DateTime(2026, 5, 6);
					Date.Value = Empty;
					Assert.Equal("1900/01/01", Date.ValueToString);
					Assert.Equal(0, Date.TextLength);
				}
				Send(Date, 0x102, ' ');
				Assert.Equal(DateTime.Today, Date.ValueToDateTime);
				Send(Date, 0x102, ' ');
				Assert.Equal(0, Date.TextLength);
				Date.Text = "2027/03/31";
				Assert.Equal(new DateTime(2027, 3, 31), Date.Value);
				Date.FindForm().Close();
			});
		}

		[Fact]
		public void LabelEx_raises_MouseDoubleClick_at_the_position_of_a_left_double_click()
		{
			Install.UI(() => {
				LabelEx Label = Shown(new LabelEx());
				Point At = Point.Empty;
				Label.MouseDoubleClick += (s, e) => At = new Point(e.X, e.Y);
				// 0x203 is WM_LBUTTONDBLCLK, and wParam 1 is MK_LBUTTON. lParam holds x in its low
				// word and y in its high word: 0x32 = 50 and 0x14 = 20.
				Send(Label, 0x203, 1, 0x00140032);
				Assert.Equal(new Point(50, 20), At);
				Label.FindForm().Close();
			});
		}
	}
}
