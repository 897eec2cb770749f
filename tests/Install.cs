using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.ByName", "Tests")]

namespace Tests
{
	// Runs the collections by name, so that "Z" (closing the main window, which ends Tracer) is last.
	public sealed class ByName : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> Collections)
		{
			return Collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
		}
	}

	// The install as the tests run it: this folder is BIN (the working folder), ..\CMD and ..\DB hold
	// the scripts, the SQL Server stand-in listens on 1433 with its data in ..\SQL, and DBSetup.CMD
	// has made the database.
	public static class Install
	{
		public const string Args = " localhost genka shokyaku";
		public static readonly string Root = Path.GetFullPath("..");
		public static readonly string Log = Path.GetFullPath("log");
		public static readonly int SetupExitCode;

		static Install()
		{
			// Tracer's folder is made absolute: under Mono, MONO_IOMAP maps "log\\…" only when a file is opened.
			if (Directory.Exists(Log)) Directory.Delete(Log, true);
			Directory.CreateDirectory(Log);
			File.WriteAllText(Process.GetCurrentProcess().ProcessName + ".exe.config",
				File.ReadAllText("Tests.dll.config").Replace("Folder=log", "Folder=" + Log));
			// A file of this day number from last month, which Tracer drops when it opens the day's file.
			string Old = Path.Combine(Log, string.Format("{0}-{1:00}[9].LOG", Process.GetCurrentProcess().ProcessName, DateTime.Now.Day));
			File.WriteAllText(Old, "");
			File.SetLastWriteTime(Old, DateTime.Now.AddMonths(-1));
			if (Environment.GetEnvironmentVariable("ComSpec") == null)
				Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Root, "../stubs/cmd"));
			if (Directory.Exists("../SQL")) Directory.Delete("../SQL", true);
			new SqlServer.Server("../SQL", "genka", "shokyaku").Start(1433);
			SetupExitCode = Component.Execute.CMDFile("..\\DB\\DBSetup.CMD", Args, true);
		}

		// The lines of all this day's log files, oldest file first.
		public static string[] LogLines()
		{
			return Directory.GetFiles(Log).OrderBy(f => File.GetLastWriteTime(f)).SelectMany(f => {
				using (FileStream Stream = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (StreamReader Reader = new StreamReader(Stream))
					return Reader.ReadToEnd().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			}).ToArray();
		}

		public static string Database
		{
			get { return Path.Combine(Root, "SQL/減価償却.db"); }
		}

		static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();

		// Runs a test's body on the one UI thread that all the forms of the tests belong to.
		public static void UI(Action Body)
		{
			if (UIThread == null) {
				UIThread = new System.Threading.Thread(() => { foreach (Action Next in Work.GetConsumingEnumerable()) Next(); }) { IsBackground = true };
				UIThread.SetApartmentState(System.Threading.ApartmentState.STA);
				UIThread.Start();
			}
			Exception Failure = null;
			using (System.Threading.ManualResetEventSlim Done = new System.Threading.ManualResetEventSlim()) {
				Work.Add(() => { try { Body(); } catch (Exception E) { Failure = E; } finally { Done.Set(); } });
				Done.Wait();
			}
			if (Failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(Failure).Throw();
		}
		static System.Threading.Thread UIThread;

		// Runs Body in a new application domain, where the static parts of Component and Controls
		// start afresh, with the Tracer setting given (or the tests' own for null). False when Body
		// has not ended in 10 s.
		public static bool Fresh(string Tracer, CrossAppDomainDelegate Body)
		{
			AppDomainSetup Setup = AppDomain.CurrentDomain.SetupInformation;
			if (Tracer != null) {
				Setup.ConfigurationFile = Path.GetFullPath("fresh.config");
				File.WriteAllText(Setup.ConfigurationFile, "<configuration><appSettings><add key=\"Tracer\" value=\"" + Tracer + "\" /></appSettings></configuration>");
			}
			AppDomain Domain = AppDomain.CreateDomain("Fresh", null, Setup);
			if (!System.Threading.Tasks.Task.Run(() => Domain.DoCallBack(Body)).Wait(10000)) return false;
			AppDomain.Unload(Domain);
			return true;
		}

		// True when Act returns within 5 s.
		public static bool Ends(Action Act)
		{
			return System.Threading.Tasks.Task.Run(Act).Wait(5000);
		}

		// Pumps the UI thread until the condition holds, at most 20 s.
		public static void WaitFor(Func<bool> Condition)
		{
			Stopwatch Watch = Stopwatch.StartNew();
			while (!Condition()) {
				Assert.True(Watch.ElapsedMilliseconds < 20000, "timed out");
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
		}
	}
}
