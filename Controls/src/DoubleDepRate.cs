using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Permissions;

using Component;

namespace Controls
{
	/// <summary>
	/// 減価償却率に対するユーザ入力をカスタマイズするためのクラス。
	/// </summary>
	public class DoubleDepRate : TextBoxForSingleLine
	{
        // For validation.
        // ------------
        // 入力値を検証するための正規表現型変数。
        Regex regex = new Regex(@"^0\.[0-9]+$");

		public DoubleDepRate() : base()
		{
			// IMEオフ。
			base.ImeMode = System.Windows.Forms.ImeMode.Disable;

			// テキストボックスでの文字列の配置方式を指定している。Rightと言う事は「右寄せ」。
			this.TextAlign = HorizontalAlignment.Right;

			// Set to call Validating Event.
			this.CausesValidation = true;
		}

		/// <summary>
        /// TextBoxの基底クラスのImeModeプロパティの使用を禁止する。
		/// </summary>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        protected new ImeMode ImeMode
		{
			// The getter always reports Disable and the setter ignores assignments, so the input
			// method stays off.
			get
			{
			    return System.Windows.Forms.ImeMode.Disable;
			}

			set
			{
				}
		}

        /// <summary>
        /// 文字を入力するときの挙動をオーバーライドするためのメソッド。
        /// </summary>
		protected virtual void OnChar(KeyPressEventArgs e)
		{
			char c = e.KeyChar;

			switch(c)
			{
			// Backspace is always passed through so the user can delete regardless of the current
			// length, and so are Ctrl+C, Ctrl+V, Ctrl+X and Ctrl+Z, which the edit control turns into
			// copy, paste (through WM_PASTE), cut and undo.
			case (char)Keys.Back:	// Backspaceキー。
			case (char)3: case (char)22: case (char)24: case (char)26:
				return;

			// Enter and Escape are swallowed so they never reach the base text box as characters.
			case (char)Keys.Enter:	// Enterキー。
			case (char)Keys.Escape:	// Esc。
				 e.Handled = true;
				return;
			}

			// The rule is picked by the position the character lands at, which replaces the
			// selection. The character after the selection moves up one and must still fit there.
			int next = this.SelectionStart + this.SelectionLength;
			switch(this.SelectionStart)
			{
			case 0: // 先頭文字：基本範囲は「0.XXX」であるので、入力文字は 0 ～ 1 である必要がある。
				if(! (c >= '0' && c <= '1') || (next < this.TextLength && this.Text[next] != '.'))
				{
					e.Handled = true;
				}
				break;
			case 1: // ２文字目：２文字目は必ず「.」となる必要がある。
				if(c != '.' || (next < this.TextLength && this.Text[next] == '.'))
				{
					e.Handled = true;
				}
				break;
			default:
				// 基本範囲である 0.XXX の XXX の部分は数字である必要がある。
				if(! (c >= '0' && c <= '9'))
				{
					e.Handled = true;
				}
				break;
			}
		}

        /// <summary>
        /// 文字をペーストするときの挙動をオーバーライドするためのメソッド。
        /// </summary>
        protected virtual Boolean OnPaste(EventArgs e)
        {
            // 返却値。
            bool handled = false;

            // If a text data exists in the clipboard.
            if (Clipboard.ContainsText())
            {
                string clipboardText = Clipboard.GetText();

                // 有効な減価償却率である、かつ、ペーストできる文字数であること。
                // （テキストボックスにあらかじめ入力された文字列が選択されている状態
                // であればそのテキストはペーストされた文字列と置き換えられるため「テキストボックス
                // に既に入力されている文字数」から「選択されている文字数」を減じた文字数が
                // TextBoxに入力ができる残りの文字数を上回っていないことを検査している。）
                // A rate is pasted only over the whole text, so that the result is that rate.
                if
                    (
                    this.SelectionLength == this.TextLength &&
                    this.regex.IsMatch(clipboardText) &&
                    (this.MaxLength - (this.TextLength - this.SelectionLength) >= clipboardText.Length)
                    )
                {
                    // Example: MaxLength 5, with all of "0.1" selected, leaves 5 - (3 - 3) = 5
                    // free, so "0.125" fits and "0.1255" does not.
                    handled = true;
                }
            }

            return handled;
        }

        /// <summary>
        /// ウィンドウ プロシージャを拡張するメソッド。
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case Win32.Msgs.WM_CHAR:
                    // WParam carries the character code for WM_CHAR.
                    KeyPressEventArgs e = new KeyPressEventArgs((char)m.WParam.ToInt32());
                    OnChar(e);

                    // 許可されない文字は基底クラスに渡さない。
                    if (e.Handled)
                    {
                        // Returning here keeps the rejected character out of the text.
                        return;
                    }
                    break;

                // 無効な内容のペーストの禁止。
                case Win32.Msgs.WM_PASTE:
                    // A paste that fails the rate pattern or would exceed MaxLength is dropped by
                    // returning before base.WndProc, so the text stays unchanged.
                    if (!OnPaste(EventArgs.Empty))
                    {
                        // Do not execute instructions to be defined in the base class.
                        return;
                    }
                    break;
            }

            base.WndProc(ref m);
        }
	}
}
