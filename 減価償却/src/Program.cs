/*
 * Starts the Windows Forms application only when no other process holds a global mutex named after
 * the current process name, so a second launch exits without opening a window. In the first
 * instance, exceptions on the UI thread go to a handler that traces the message and stack trace,
 * shows the message, then exits.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace 減価償却
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
        	Process myProcess = Process.GetCurrentProcess();
        	string mutName = String.Concat("Global\\", myProcess.ProcessName);
        	// Grants full control to the everyone SID so processes under other accounts can open
        	// the same global mutex.
        	MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
        	MutexSecurity mSec = new MutexSecurity();
        	bool firstRunFlag = false;
        	mSec.AddAccessRule(rule);
        	myProcess.Close();
        	myProcess.Dispose();
        	// firstRunFlag is true only when this call created the mutex; the using block keeps it
        	// alive until Application.Run returns.
        	using (Mutex mutex = new Mutex(false, mutName, out firstRunFlag, mSec)) {
        		if (firstRunFlag){
		            Application.EnableVisualStyles();
		            Application.SetCompatibleTextRenderingDefault(false);
		            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
		            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		            Application.Run(new Main());
        		}
        	}
        }
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) 
        {
            try
            {
            	StringBuilder sbSimple = new System.Text.StringBuilder("例外発生：" + e.Exception.Message);
            	StringBuilder sb = new System.Text.StringBuilder(sbSimple.ToString() + "\r\n" + e.Exception.StackTrace);
            	// Drops a trailing "\r\n"; for example, a null StackTrace leaves the text ending
            	// in "\r\n", which is cut.
            	if (sb[sb.Length - 1] == '\n') sb.Length -= 2;
            	
            	Component.Tracer.Trace(sb.ToString());
   				Component.Tracer.Dispose();

				MessageBox.Show(sbSimple.ToString(), "減価償却", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs even when tracing or the dialog throws.
                Application.Exit();
            }
        }
    }
}
