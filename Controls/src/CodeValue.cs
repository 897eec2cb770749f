using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Component;

namespace Controls {

   /// <summary>
   /// Centred code box that accepts only the digits 0–9, leading zeros included, by typing or
   /// pasting.
   /// </summary>
   public class CodeValue : TextBoxForSingleLine {
      private Regex regex = new Regex("^[0-9]+$");

      public CodeValue() {
         base.ImeMode = ImeMode.Disable;
         this.TextAlign = HorizontalAlignment.Center;
         this.CausesValidation = true;
      }

      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      protected new ImeMode ImeMode {
         get {
            return ImeMode.Disable;
         }
         set {
         }
      }

      /// <summary>
      /// Backspace and the clipboard and undo shortcuts pass, Enter and Escape are swallowed, and
      /// anything else but a digit is refused.
      /// </summary>
      protected virtual void OnChar(KeyPressEventArgs e) {
         switch (e.KeyChar) {
            // Ctrl+C, Ctrl+V, Ctrl+X and Ctrl+Z pass like Backspace: the edit control turns them
            // into copy, paste (through WM_PASTE), cut and undo.
            case (char)Keys.Back: case (char)3: case (char)22: case (char)24: case (char)26: break;
            case (char)Keys.Enter:
            case (char)Keys.Escape:
               e.Handled = true;
               return;
            default:
               if (e.KeyChar < '0' || '9' < e.KeyChar) {
                  e.Handled = true;
               }
               break;
         }
      }

      protected virtual bool OnPaste(EventArgs e) {
         bool ret = false;
         if (Clipboard.ContainsText()) {
            String text = Clipboard.GetText();
            if (regex.IsMatch(text)) {
               // Counts characters free after the selection is replaced. MaxLength 6, with 5 typed
               // and 2 selected, leaves 3, so "123" pastes but "1234" is refused.
               if (this.MaxLength - (this.TextLength - this.SelectionLength) >= text.Length) {
                  ret = true;
               }
            }
         }

         return ret;
      }

      protected override void WndProc(ref Message m) {
         switch (m.Msg) {
            // A refused character or paste never reaches the base WndProc.
            case Win32.Msgs.WM_CHAR:
               KeyPressEventArgs ke = new KeyPressEventArgs((Char)m.WParam.ToInt32());
               OnChar(ke);
               if (ke.Handled) return;
               break;
            case Win32.Msgs.WM_PASTE:
               if (!OnPaste(EventArgs.Empty)) {
                  return;
               }
               break;
         }

         base.WndProc(ref m);
      }
   }

}
