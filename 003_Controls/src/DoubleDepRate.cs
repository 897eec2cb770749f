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
			// length.
			case (char)Keys.Back:	// Backspaceキー。
				return;

			// Enter and Escape are swallowed so they never reach the base text box as characters.
			case (char)Keys.Enter:	// Enterキー。
			case (char)Keys.Escape:	// Esc。
				 e.Handled = true;
				return;
			}

			// The first two positions are checked by text length, not caret position, so with text
			// already present any digit passes the default branch wherever the caret is.
			switch(this.TextLength)
			{
			case 0: // 先頭文字：基本範囲は「0.XXX」であるので、入力文字は 0 ～ 1 である必要がある。
				if(! (c >= '0' && c <= '1'))
				{
					e.Handled = true;
				}
				break;
			case 1: // ２文字目：２文字目は必ず「.」となる必要がある。
				if(c != '.')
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
                if
                    (
                    this.regex.IsMatch(clipboardText) &&
                    (this.MaxLength - (this.TextLength - this.SelectionLength) >= clipboardText.Length)
                    )
                {
                    // Example: MaxLength 6, text "0.1" with one character selected leaves 6 - (3 -
                    // 1) = 4 free, so "0.25" fits and "0.125" does not.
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
