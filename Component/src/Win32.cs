/*
 * Gathers the Windows API calls and constants that the components use into one static class. It
 * covers memory copy and fill on raw pointers, system message text, file icons from the shell,
 * window messages to edit controls, and device contexts for drawing. The helpers turn a count of
 * characters into the byte count that kernel32 expects. IsInDesignMode tells whether a control is
 * being run by a forms designer, from the license mode or a site anywhere in its parent chain.
 */
namespace Component
{
	using System;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Windows.Forms;

	#region "【Windows API】"
	//
	//  【Windows API】
	//
	public static unsafe class Win32
	{
		#region "メモリー転送（kernel32）"
		/// <summary>
		/// The managed name RtlCopyMemory binds to kernel32's export RtlMoveMemory, which also
		/// copies correctly when the two blocks overlap; Length is in bytes.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
		public static extern void RtlCopyMemory(void* Destination, void* Source, int Length);

		[DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
		private static extern void RtlZeroMemory(void* Destination, IntPtr Length);

		//  文字数分を 0 で埋める
		public static void RtlZeroMemoryC(char* Destination, int Chars)
		{
			// Each char is two bytes, so Chars = 5 zeroes 10 bytes; the count goes as IntPtr
			// because the native length is pointer-sized.
			RtlZeroMemory(Destination, (IntPtr)(Chars * sizeof(char)));
		}

		//  文字数分を転送する
		public static void RtlCopyChars(char* Destination, char* Source, int Chars)
		{
			RtlCopyMemory(Destination, Source, Chars * sizeof(char));
		}
		#endregion

		#region "システムメッセージ（kernel32）"
		public const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

		/// <summary>
		/// With FORMAT_MESSAGE_FROM_SYSTEM, dwMessageId is a system error code whose text goes into
		/// lpBuffer, sized by nSize in characters; the result is the number of characters written,
		/// 0 on failure.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId,
				StringBuilder lpBuffer, int nSize, IntPtr Arguments);
		#endregion

		#region "アイコン（shell32, user32）"
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct SHFILEINFO
		{
			public IntPtr	hIcon;
			public int		iIcon;
			public uint		dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string	szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string	szTypeName;
		}

		[Flags]
		public enum SHGFI : uint
		{
			SMALLICON	= 0x000000001,
			ICON		= 0x000000100,
		}

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, SHGFI uFlags);

		[DllImport("user32.dll")]
		public static extern bool DestroyIcon(IntPtr hIcon);
		#endregion

		#region "ウィンドウメッセージ（user32）"
		public const int WM_SETFONT		= 0x0030;
		public const int EM_GETRECT		= 0x00B2;
		public const int EM_SETRECT		= 0x00B3;
		public const int WM_PASTE		= 0x0302;

		public static class Msgs
		{
			public const int WM_CHAR	= 0x0102;
			public const int WM_PASTE	= 0x0302;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref RECT lParam);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
		#endregion

		#region "描画（user32, gdi32）"
		[Flags]
		public enum DCExOptions : uint
		{
			DCX_WINDOW				= 0x00000001,
			DCX_PARENTCLIP			= 0x00000020,
			DCX_INTERSECTUPDATE		= 0x00000200,
			DCX_VALIDATE			= 0x00200000,
		}

		[DllImport("user32.dll")]
		public static extern IntPtr GetDCEx(IntPtr hWnd, IntPtr hrgnClip, DCExOptions flags);

		[DllImport("user32.dll")]
		public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);
		#endregion

		#region "デザイナー上かどうか"
		public static bool IsInDesignMode(Control Target)
		{
			if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
				return true;
			//
			for (Control Scan = Target; Scan != null; Scan = Scan.Parent) {
				if (Scan.Site != null && Scan.Site.DesignMode)
					return true;
			}
			return false;
		}
		#endregion
	}
	#endregion
}
