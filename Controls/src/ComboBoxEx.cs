/*
 * Extends the combo box so typed digits pick an item and so it gets a custom one-pixel border.
 * Typed digits collect in a buffer, and each key selects the first item whose text starts with the
 * buffer. A colon ends the code and empties the buffer, and any other character just empties it.
 * No typed character ever reaches the native control. Every other message goes to the base handler
 * and then through DrawBorder, which the single-line text box also calls to get the same border.
 */
using System;
using System.Drawing;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;

using Component;

namespace Controls {

   public class ComboBoxEx : ComboBox {
      public ComboBoxEx() {
      }

      protected override void OnEnabledChanged(EventArgs e) {
         base.OnEnabledChanged(e);
         // Greys the background when disabled, using the same colours as the single-line text box.
         this.BackColor = this.Enabled ? SystemColors.Window : SystemColors.InactiveBorder;
      }

      /// <summary>
      /// Holds the code typed so far. It is emptied on a colon, on any other non-digit character,
      /// or when the selection is lost.
      /// </summary>
      private StringBuilder stbCode = new StringBuilder(16);

      protected override void OnSelectedIndexChanged(EventArgs e) {
         base.OnSelectedIndexChanged(e);
         if (stbCode.Length > 0) {
            // A search with no match sets SelectedIndex to -1, which arrives here and empties the
            // buffer, so the next digit starts a new code.
            if (this.SelectedIndex < 0) {
               stbCode.Clear();
            }
         }
      }

      [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
      protected override void WndProc(ref Message m) {
         switch (m.Msg) {
            case Win32.Msgs.WM_CHAR:
               char chr = (char)m.WParam.ToInt32();
               // Example: typing 1 then 2 searches for "1" and then "12"; typing ':' next searches
               // for "12:" and then empties the buffer.
               if (chr >= 48 && chr <= 57) {
                  stbCode.Append(chr);
                  this.SelectedIndex = FindString(stbCode.ToString());
               } else if (chr == 58) {
                  stbCode.Append(chr);
                  this.SelectedIndex = FindString(stbCode.ToString());
                  stbCode.Clear();
               } else {
                  stbCode.Clear();
               }
               // Returning here skips base.WndProc, so typed characters neither go into the edit
               // part nor drive the built-in prefix search.
               return;
         }
         base.WndProc(ref m);
         DrawBorder(ref m, this);

      }

      /// <summary>
      /// Draws a solid one-pixel border over c for three messages: blue when focused,
      /// ControlDarkDark when enabled and ControlDark when disabled. Callers run it after the base
      /// window procedure so it paints over what the base drew.
      /// </summary>
      public static void DrawBorder(ref Message m, Control c) {
         switch (m.Msg) {
            case 0x000F:
            case 0x0085:
            case 0x0014:
               IntPtr hWnd = m.HWnd;
               Rectangle rect = c.ClientRectangle;
               Color colorBorder = c.Focused ? Color.Blue : c.Enabled ? SystemColors.ControlDarkDark : SystemColors.ControlDark;
               switch (m.Msg) {
                  case 0x0014:
                     // This message carries a device context in wParam, so the border is drawn
                     // straight onto it and 1 is returned as the result.
                     using (Graphics g = Graphics.FromHdc(m.WParam)) {
                        ControlPaint.DrawBorder(
                           g,
                           rect,
                           colorBorder,
                           ButtonBorderStyle.Solid
                        );
                     }
                     m.Result = (IntPtr)1;
                     break;
                  default:
                     Win32.DCExOptions options = Win32.DCExOptions.DCX_WINDOW |
                                                 Win32.DCExOptions.DCX_PARENTCLIP |
                                                 Win32.DCExOptions.DCX_INTERSECTUPDATE |
                                                 Win32.DCExOptions.DCX_VALIDATE;
                     // For the other two messages a window DC is fetched. If none is returned,
                     // nothing is drawn and the result is left as the base set it.
                     IntPtr hDC = Win32.GetDCEx(hWnd, IntPtr.Zero, options);
                     if (hDC != IntPtr.Zero) {
                        using (Graphics g = Graphics.FromHdc(hDC)) {
                           ControlPaint.DrawBorder(
                              g,
                              rect,
                              colorBorder,
                              ButtonBorderStyle.Solid
                           );
                        }
                        // The DC from GetDCEx is released only after the Graphics built on it has
                        // been disposed.
                        Win32.ReleaseDC(hWnd, hDC);
                        m.Result = IntPtr.Zero;
                     }
                     break;
               }
               break;
         }

      }
   }
}
