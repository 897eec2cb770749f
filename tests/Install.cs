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
		public static readonly int SetupExitCode;

		static Install()
		{
			string Name = Process.GetCurrentProcess().ProcessName;
			File.Copy("Tests.dll.config", Name + ".exe.config", true);
			if (Environment.GetEnvironmentVariable("ComSpec") == null)
				Environment.SetEnvironmentVariable("ComSpec", Path.Combine(Root, "../stubs/cmd"));
			if (Directory.Exists("../SQL")) Directory.Delete("../SQL", true);
			new SqlServer.Server("../SQL", "genka", "shokyaku").Start(1433);
			SetupExitCode = Component.Execute.CMDFile("..\\DB\\DBSetup.CMD", Args, true);
		}

		public static string Database
		{
			get { return Path.Combine(Root, "SQL/減価償却.db"); }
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
