using System;
using System.Windows.Forms;

using Component;

namespace 減価償却
{
    public partial class Main:System.Windows.Forms.Form
    {
        // SQL Server との接続を見張り、子フォームはこの接続とコマンドを使う。
        public readonly DBAccess DB = new DBAccess();

        public Main()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DB.Startup(labDBConnected);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // DBAccess traces its end, so Tracer is closed after it. (Closing, not Closed: Mono's
            // Application.Exit raises only the closing events.)
            if (!e.Cancel)
            {
                DB.Dispose();
                Tracer.Dispose();
            }
        }

        private void mnuBackup_Click(object sender, EventArgs e)
        {
            ＤＢバックアップと復元 Child = new ＤＢバックアップと復元();
            Child.MdiParent = this;
            Child.Show();
        }
    }
}
