/*
 * Builds one demo form holding one of each custom control, with the sample data that a form of the
 * program would give it, and runs it. The controls go into one array whose order sets their place
 * from top to bottom. A loop positions, widens and adds them, and the label is then moved below
 * the grid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Component;
using Controls;

namespace ControlsExample
{
    // One of each control of Controls.dll, set up as a form of the program would set it up.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form Sample = new Form { Text = "Controls", ClientSize = new Size(420, 400) };
            EXEIcon.SetIcon(Sample);

            DataGridViewEx Grid = new DataGridViewEx { Size = new Size(380, 100) };
            // Mono gives a row only its own style, so the row numbers take their font and colour from here.
            Grid.RowTemplate.DefaultCellStyle.Font = Sample.Font;
            Grid.RowTemplate.DefaultCellStyle.ForeColor = Color.Black;
            Grid.Columns.Add("Name", "資産");
            Grid.Rows.Add("建物");
            Grid.Rows.Add("車両");
            Grid.Rows.Add("器具備品");
            LabelEx Label = new LabelEx { Text = "ダブルクリック", AutoSize = true };
            Label.MouseDoubleClick += (s, e) => Label.Text = string.Format("({0},{1})", e.X, e.Y);
            ComboBoxEx Combo = new ComboBoxEx { DropDownStyle = ComboBoxStyle.DropDownList };
            Combo.Items.AddRange(new object[] { "01:建物", "02:構築物", "12:車両運搬具" });

            Control[] Parts = {
                new TextBoxForSingleLine { Name = "Name", ImeMode = ImeMode.Hiragana, MaxLength = 10 },
                new CodeValue { MaxLength = 6 },
                new DoubleDepRate { MaxLength = 5 },
                new Int32GEZero { MaxLength = 9 },
                new Int64GEZero { MaxLength = 18 },
                Combo,
                new DatePickerEx(),
                Grid,
                Label,
            };
            for (int i = 0; i < Parts.Length; i++) {
                Parts[i].Location = new Point(20, 10 + 30 * i);
                if (Parts[i].Width < 200) Parts[i].Width = 200;
                Sample.Controls.Add(Parts[i]);
            }
            // The loop put the label at y = 10 + 30 × 8 = 250, inside the grid, which starts at
            // 220 and is 100 high; this moves the label to 330.
            Label.Top = Grid.Bottom + 10;

            Application.Run(Sample);
        }
    }
}
