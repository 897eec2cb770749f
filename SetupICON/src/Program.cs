/*
 * Builds the parent of the executable's folder, then passes four shortcut entries to
 * ShortcutHelper.ShowShortcutICONToDesktop: the documents folder under that parent, and three
 * items beside the executable that use setup.ico as their icon.
 */
using System;
using System.Windows.Forms;
using Component;

namespace SetupICON
{
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            //減価償却のＤＢフォルダ
            string path = System.Windows.Forms.Application.StartupPath;
            //親フォルダのパス
            string docpath = path;
            // Example: C:\App\bin gives index 6, so the parent is C:\App.
            int lastindex = docpath.LastIndexOf('\\');
            // With a trailing backslash, as in C:\App\bin\, the cut would keep the same folder, so
            // the search restarts before it and again finds index 6.
            if (lastindex == docpath.Length - 1)
            {
                lastindex = docpath.LastIndexOf('\\', lastindex - 1);
            }
            docpath = docpath.Substring(0, lastindex);

            //マニュアル
            ShortcutHelper.ShowShortcutICONToDesktop(ShortcutHelper.LNKNAME_DOCFOLDER,
                docpath + @"\減価償却DOCs", @"C:\Windows\System32\shell32.DLL,126", "減価償却支援システムのドキュメント", false);
            //SQLServerのＤＢエンジン
            ShortcutHelper.ShowShortcutICONToDesktop(ShortcutHelper.LNKNAME_INSTALLDATABASE_64,
                path + @"\SQLServer2016-SSEI-Expr.EXE", path + @"\setup.ico", "６４ﾋﾞｯﾄＤＢエンジンをインストールします。", false);
            //SQLServerのＤＢエンジンの接続設定
            ShortcutHelper.ShowShortcutICONToDesktop(ShortcutHelper.LNKNAME_DBCONNECTION,
                path + @"\SetupDBConnection.EXE", path + @"\setup.ico", "ＤＢ管理システムとの接続設定を行います。", false);
            //減価償却支援システムのＤＢセットアップ
            ShortcutHelper.ShowShortcutICONToDesktop(ShortcutHelper.LNKNAME_MYDBSETUP,
                path + @"\DBSetup.CMD", path + @"\setup.ico", "減価償却のＤＢをセットアップします。", true);
            // The exit code is 0 whenever execution reaches here.
            return 0;
        }
    }
}
