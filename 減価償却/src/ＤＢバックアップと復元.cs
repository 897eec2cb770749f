/*
 * Backs up and restores the 減価償却 SQL Server database from a small MDI child form of Main, by
 * running external CMD scripts. OnLoad takes the main form's DB command, and every handler reuses
 * that one command object. Backup and restore follow the same order: confirm with the user, switch
 * the session to master, clear the connection pool, and count other hosts using the database. If
 * any are found, the operation is refused. Otherwise server, user and password are cut out of the
 * "DBConnection" string and passed to the script, and the session switches back to 減価償却.
 */
using System;
using System.Windows.Forms;
using System.Configuration;
using System.Data.SqlClient;

using Component;
using Controls;

namespace 減価償却
{
    public partial class ＤＢバックアップと復元:System.Windows.Forms.Form
    {
        /// <summary>
        /// Both fields are set in OnLoad and cleared in OnClosed, so the handlers must only run
        /// while the form is loaded.
        /// </summary>
        Main FMain;
        SqlCommand DBComm;

        public ＤＢバックアップと復元()
        {
            InitializeComponent();
        }

        protected override CreateParams CreateParams
        {
            [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand,
                         Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams Result = base.CreateParams;
                // CS_NOCLOSE disables the window's close box, so the form is closed through
                // cmdExit.
                Result.ClassStyle |= 0x200; //CS_NOCLOSE
                return Result;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            DBComm = null;
            FMain = null;
            base.OnClosed(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The form must be opened as an MDI child of Main; otherwise FMain is null and the
            // next line throws.
            FMain = this.MdiParent as Main;
            DBComm = FMain.DB.SQLCommand;
            DisplayBackupDate();
        }

        private void DisplayBackupDate()
        {
            // The placeholder stays when the database is closed or the stored date equals
            // DatePickerEx.NullDate().
            labBackupDate.Text = "    /  /  /";
            if (!FMain.DB.DBOpen)
            {
                return;
            }

            DBComm.CommandText = "SELECT [BACKUP] FROM dbo.[会社マスター] WHERE [コード]=0;";
            // Reads the BACKUP column of the company row with code 0 and casts it directly to
            // DateTime.
            DateTime Value = (DateTime)DBComm.ExecuteScalar();
            if (Value.Date != DatePickerEx.NullDate())
            {
                labBackupDate.Text = Value.ToString("yyyy/MM/dd HH:mm");
            }
        }

        private void cmdExit_Click(object sender, EventArgs e)
        {
            cmdExit.Enabled = false;
            this.Close();
            cmdExit.Enabled = true;
        }

        private void cmdRestore_Click(object sender, EventArgs e) //《　復元　》
        {
            if (!FMain.DB.DBOpen)
            {
                return;
            }

            String Message = "ＤＢの復元を実施します。";
            // Button2 (No) is the default, so pressing Enter cancels the restore.
            if (MessageBox.Show(this, Message, this.Text, MessageBoxButtons.YesNo,
            MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2) == DialogResult.No) { return; }

            cmdRestore.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;

            // Leaving 減価償却 before clearing the pool keeps this session from being counted as a
            // user below.
            DBComm.CommandText = "USE [master];"; //ｵｰﾌﾟﾝ中のﾃﾞｰﾀﾍﾞｰｽを切り離さない。
            DBComm.ExecuteNonQuery();
            SqlConnection.ClearPool(FMain.DB.SQLConnection);
            // Counts distinct host names, not sessions, attached to 減価償却, excluding this
            // connection's own spid.
            DBComm.CommandText
                = "SELECT COUNT(DISTINCT hostname) FROM master.dbo.sysprocesses WHERE dbid=db_id('減価償却') AND spid!=@@SPID;"
                ;
            Int32 Use = 0;
            Use = (Int32)DBComm.ExecuteScalar();
            if (Use > 0)
            {
                // ToWideNumber shows the count in full-width digits, matching the full-width text.
                Message = String.Format("現在 {0} 台のＰＣが使用中です。\r\n他ＰＣの使用を停止させて下さい。", WideString.ToWideNumber(Use));
                MessageBox.Show(this, Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                DBComm.CommandText = "USE [減価償却];";
                DBComm.ExecuteNonQuery();
            }
            else
            {
                String Arg = String.Empty;
                Int32 s, t;
                // Example: "Server=tcp:H,1433;UID=U;PWD=P" gives Arg " H U P". The server part
                // must contain ':' and then ','; only the text between them is kept.
                String ConnectionString = ConfigurationManager.ConnectionStrings["DBConnection"].ConnectionString;
                s = ConnectionString.IndexOf("Server=") + 7;
                s = ConnectionString.IndexOf(':', s) + 1;
                t = ConnectionString.IndexOf(',', s);
                Arg += " " + ConnectionString.Substring(s, t - s);
                s = ConnectionString.IndexOf("UID=") + 4;
                t = ConnectionString.IndexOf(';', s);
                // A UID or PWD value that is last in the string has no trailing ';', so it runs to
                // the end.
                if (t < 0) { t = ConnectionString.Length; }
                Arg += " " + ConnectionString.Substring(s, t - s);
                s = ConnectionString.IndexOf("PWD=") + 4;
                t = ConnectionString.IndexOf(';', s);
                if (t < 0) { t = ConnectionString.Length; }
                Arg += " " + ConnectionString.Substring(s, t - s);

                // Exit code 0 is treated as success; any other code shows the failure message.
                if (Execute.CMDFile("..\\CMD\\DBRestore.CMD", Arg, true) == 0)
                {
                    MessageBox.Show(this, "ＤＢの復元が完了しました。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "ＤＢの復元が異常終了しました。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }

                // The database is selected again whether the script succeeded or failed.
                DBComm.CommandText = "USE [減価償却];"; //減価償却.ﾒｲﾝﾌｫｰﾑのOnLoadで行わないと、再度もどすことが出来ない。
                DBComm.ExecuteNonQuery();
                // Reloads company data so the main form reflects the restored database.
                FMain.DB.LoadCompanyInfo("復元");
            }

            cmdRestore.Enabled = true;
            // The command text is cleared on both paths.
            DBComm.CommandText = String.Empty;
            Cursor.Current = Cursors.Default;
        }

        private void cmdBackup_Click(object sender, EventArgs e) //《　バックアップ　》
        {
            if (!FMain.DB.DBOpen)
            {
                return;
            }

            String Message = "バックアップを実施します。";
            if (MessageBox.Show(this, Message, this.Text, MessageBoxButtons.YesNo,
            MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2) == DialogResult.No) { return; }

            cmdBackup.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;

            DBComm.CommandText = "USE [master];"; //ｵｰﾌﾟﾝ中のﾃﾞｰﾀﾍﾞｰｽを切り離さない。
            DBComm.ExecuteNonQuery();
            SqlConnection.ClearPool(FMain.DB.SQLConnection);
            DBComm.CommandText
                = "SELECT COUNT(DISTINCT hostname) FROM master.dbo.sysprocesses WHERE dbid=db_id('減価償却') AND spid!=@@SPID;"
                ;
            Int32 Use = 0;
            Use = (Int32)DBComm.ExecuteScalar();
            if(Use > 0)
            {
                Message = String.Format("現在 {0} 台のＰＣが使用中です。\r\n他ＰＣの使用を停止させて下さい。", WideString.ToWideNumber(Use));
                MessageBox.Show(this, Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                DBComm.CommandText = "USE [減価償却];";
                DBComm.ExecuteNonQuery();
            }
            else
            {
                String Arg = String.Empty;
                Int32 s, t;
                String ConnectionString = ConfigurationManager.ConnectionStrings["DBConnection"].ConnectionString;
                s = ConnectionString.IndexOf("Server=") + 7;
                s = ConnectionString.IndexOf(':', s) + 1;
                t = ConnectionString.IndexOf(',', s);
                Arg += " " + ConnectionString.Substring(s, t - s);
                s = ConnectionString.IndexOf("UID=") + 4;
                t = ConnectionString.IndexOf(';', s);
                if (t < 0) { t = ConnectionString.Length; }
                Arg += " " + ConnectionString.Substring(s, t - s);
                s = ConnectionString.IndexOf("PWD=") + 4;
                t = ConnectionString.IndexOf(';', s);
                if (t < 0) { t = ConnectionString.Length; }
                Arg += " " + ConnectionString.Substring(s, t - s);

                // Takes the same arguments as the restore script, built the same way.
                if (Execute.CMDFile("..\\CMD\\DBBackup.CMD", Arg, true) == 0)
                {
                    MessageBox.Show(this, "ＤＢのバックアップが完了しました。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "ＤＢのバックアップが異常終了しました。", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                DBComm.CommandText = "USE [減価償却];"; //減価償却.ﾒｲﾝﾌｫｰﾑのOnLoadで行わないと、再度もどすことが出来ない。
                DBComm.ExecuteNonQuery();

                // Reads the BACKUP column again so the label can show a newly recorded date.
                DisplayBackupDate();
            }
            cmdBackup.Enabled = true;
            DBComm.CommandText = String.Empty;
            Cursor.Current = Cursors.Default;
        }
    }
}
