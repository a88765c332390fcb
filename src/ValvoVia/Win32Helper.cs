using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace ValvoVia
{
	public static class Win32Helper
	{
		[DllImport("user32.dll")]
		public static extern nint GetForegroundWindow();

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(SafeHandle hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WriteFile(SafeHandle hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern unsafe bool WriteFile(SafeHandle hFile, byte* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, NativeOverlapped* lpOverlapped);
		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetForegroundWindow(nint hWnd);

		// The window's handle (from any thread).
		public static nint GetHWND(Window winTarget) => winTarget?.Dispatcher.Invoke(() => new WindowInteropHelper(winTarget).Handle) ?? 0;

		// Brings the window back to the foreground a little later (after a system prompt such as Windows Hello has taken
		// the foreground), restoring it first if it is minimized and bRestoreIfMinimized.
		public static async void EnsurePreviousNormalWindowAfloat(Window winTarget, int iDelayMsec, bool bRestoreIfMinimized)
		{
			if (winTarget == null)
				return;

			await Task.Delay(iDelayMsec);
			winTarget.Dispatcher.Invoke(() =>
			{
				if (bRestoreIfMinimized && winTarget.WindowState == WindowState.Minimized)
					winTarget.WindowState = WindowState.Normal;
				if (winTarget.WindowState != WindowState.Minimized)
					SetForegroundWindow(new WindowInteropHelper(winTarget).Handle);
			});
		}

		public static string GetErrorMessage(this Exception exError) => exError?.GetBaseException().Message ?? string.Empty;

		// Win32 BOOL
		public static int ToWinBool(this bool bValue) => bValue ? 1 : 0;

		// The virtual keys whose state is asked (GetKeyState).
		public enum VirtualKey : int
		{
			VK_LBUTTON = 0x01,
		}

		// The key's state: negative while it is down.
		[DllImport("user32.dll")]
		public static extern short GetKeyState(VirtualKey enVirtualKey);

		// The caret's blink time in milliseconds.
		[DllImport("user32.dll")]
		public static extern uint GetCaretBlinkTime();

		#region Font enumeration

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct LOGFONT
		{
			public int lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
			public byte lfItalic, lfUnderline, lfStrikeOut, lfCharSet, lfOutPrecision, lfClipPrecision, lfQuality, lfPitchAndFamily;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string lfFaceName;
		}

		private delegate int EnumFontFamExProc(ref LOGFONT lpelfe, IntPtr lpntme, uint uFontType, IntPtr lParam);

		[DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
		private static extern int EnumFontFamiliesEx(IntPtr hdc, ref LOGFONT lpLogfont, EnumFontFamExProc lpProc, IntPtr lParam, uint dwFlags);

		[DllImport("user32.dll")]
		private static extern IntPtr GetDC(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

		private const byte _CONST_btDefaultCharSet = 1;
		private const byte _CONST_btFixedPitch = 1;

		// Calls OnFontName with each installed font family's name and whether it is fixed-pitch (a name can come once per
		// character set); OnFontName returns false to stop.
		public static void GetFontNames(Func<string, bool, bool> OnFontName)
		{
			LOGFONT LogFont = new LOGFONT { lfCharSet = _CONST_btDefaultCharSet, lfFaceName = string.Empty };
			IntPtr hDC = GetDC(IntPtr.Zero);
			try
			{
				EnumFontFamiliesEx(hDC, ref LogFont, (ref LOGFONT lpelfe, IntPtr lpntme, uint uFontType, IntPtr lParam) =>
				{
					if (lpelfe.lfFaceName.StartsWith('@'))           // vertical-writing variant
						return 1;
					return OnFontName(lpelfe.lfFaceName, (lpelfe.lfPitchAndFamily & 0x03) == _CONST_btFixedPitch) ? 1 : 0;
				}, IntPtr.Zero, 0);
			}
			finally
			{
				ReleaseDC(IntPtr.Zero, hDC);
			}
		}

		#endregion
	}
}
