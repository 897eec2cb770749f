/*
 * Right-aligned single-line text box with the input method off, for whole numbers that do not
 * start with zero. Each typed character goes through OnChar from WndProc, and each paste through
 * OnPaste. When either refuses, WndProc returns early and the edit control never gets the message.
 * A subclass can override either check because both are virtual.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Permissions;

using Component;

namespace Controls {

   public class Int64GEZero : TextBoxForSingleLine {
      /// <summary>
      /// A paste must be digits only, starting with 1–9; an empty string fails.
      /// </summary>
      private Regex regex = new Regex("^[1-9][0-9]*$");

      public Int64GEZero() {
         base.ImeMode = ImeMode.Disable;
         this.TextAlign = HorizontalAlignment.Right;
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
      /// Backspace and the clipboard and undo shortcuts pass, and Enter and Escape are swallowed. An
      /// empty box takes only 1–9 first, and after that any digit.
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
               int len = this.TextLength;
               if (len == 0) {
                  // This rule holds only when the whole text is empty, because TextLength ignores
                  // any selection.
                  if (e.KeyChar < '1' || '9' < e.KeyChar) {
                     e.Handled = true;
                     return;
                  }
               } else {
                  if (e.KeyChar < '0' || '9' < e.KeyChar) {
                     e.Handled = true;
                  }
               }

               break;
         }
      }

      protected virtual bool OnPaste(EventArgs e) {
         bool ret = false;
         if (Clipboard.ContainsText()) {
            String text = Clipboard.GetText();
            if (regex.IsMatch(text)) {
               // Room left is MaxLength minus the text that stays after the selection is replaced.
               // Example: MaxLength 4 and "99" with nothing selected leave 4 - (2 - 0) = 2, so a
               // three-digit paste is refused.
               if (this.MaxLength - (this.TextLength - this.SelectionLength) >= text.Length) {
                  ret = true;
               }
            }
         }

         return ret;
      }
      
      [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
      protected override void WndProc(ref Message m) {
         switch (m.Msg) {
            case Win32.Msgs.WM_CHAR:
               // Wraps the character from wParam so OnChar can mark it handled.
               KeyPressEventArgs ke = new KeyPressEventArgs((Char)m.WParam.ToInt32());
               OnChar(ke);
               if (ke.Handled) return;
               break;
            case Win32.Msgs.WM_PASTE:
               // An accepted paste continues to TextBoxForSingleLine.WndProc, which strips line
               // breaks and tabs from the clipboard before pasting.
               if (!OnPaste(EventArgs.Empty)) {
                  return;
               }
               break;
         }

         base.WndProc(ref m);
      }

   }

}
