/*
 * Grid that double-buffers its painting, shades alternate rows and writes a 1-based row number
 * into each row header after the row is painted.
 */
using System.Drawing;
using System.Windows.Forms;

using Component;

namespace Controls {
   public class DataGridViewEx : DataGridView {
      public DataGridViewEx() {
         this.DoubleBuffered = true;
         this.AlternatingRowsDefaultCellStyle.BackColor = Color.Honeydew;

      }

      protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e) {

         if (this.RowHeadersVisible && e.RowIndex >= 0) {

            var style = e.InheritedRowStyle;

            Rectangle rect = new Rectangle(
               e.RowBounds.Left,
               e.RowBounds.Top,
               this.RowHeadersWidth - 2,
               e.RowBounds.Height
            );
            // The number box stops 2 px short of the header's right edge and is shrunk 2 px at top
            // and bottom. Row index 0 shows "1".
            rect.Inflate(0, -2);

            TextRenderer.DrawText(
               e.Graphics,
               (e.RowIndex + 1).ToString(),
               style.Font,
               rect,
               style.ForeColor,
               TextFormatFlags.Right | TextFormatFlags.VerticalCenter
            );
         }

         base.OnRowPostPaint(e);
      }

   }

}
