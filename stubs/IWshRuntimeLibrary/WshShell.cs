// Stand-in for Windows Script Host (the COM interop assembly Interop.IWshRuntimeLibrary).
// Only the members that Component.ShortcutHelper calls. Save writes the shortcut's members to the
// .lnk path as plain "Name=Value" lines (no Shell Link binary format), so a run can be read back.
using System.IO;

namespace IWshRuntimeLibrary
{
	public class WshShell
	{
		public object CreateShortcut(string PathLink)
		{
			return new IWshShortcut(PathLink);
		}
	}

	public class IWshShortcut
	{
		private readonly string _FullName;

		internal IWshShortcut(string FullName)
		{
			_FullName = FullName;
		}

		public string TargetPath { get; set; }
		public string WorkingDirectory { get; set; }
		public string IconLocation { get; set; }
		public int WindowStyle { get; set; }
		public string Description { get; set; }
		public string Arguments { get; set; }

		public void Save()
		{
			File.WriteAllLines(_FullName, new string[] {
				"TargetPath=" + TargetPath,
				"WorkingDirectory=" + WorkingDirectory,
				"IconLocation=" + IconLocation,
				"WindowStyle=" + WindowStyle,
				"Description=" + Description,
				"Arguments=" + Arguments,
			});
		}
	}
}
