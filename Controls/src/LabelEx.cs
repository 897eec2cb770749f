/*
 * Label that turns one particular mouse message, when its wParam is exactly 1, into a left-button
 * double-click event.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Controls {
   public class LabelEx : Label {
      public LabelEx() {
      }

      [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
      protected override void WndProc(ref Message m) {
         switch (m.Msg) {
            case 0x0203:
               // x comes from the low 16 bits of lParam and y from the bits above them. The base
               // handler is skipped and the result is set to zero.
               if (m.WParam.ToInt32() == 1) {
                  base.OnMouseDoubleClick(
                     new MouseEventArgs(
                        MouseButtons.Left,
                        1,
                        (m.LParam.ToInt32() & 0xFFFF),
                        (m.LParam.ToInt32() >> 16),
                        0
                     )
                  );
                  m.Result = IntPtr.Zero;
                  return;
               }
               break;
         }
         base.WndProc(ref m);
      }
   }

}
