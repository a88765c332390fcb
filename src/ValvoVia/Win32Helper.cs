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

		public static string GetErrorMessage(Exception exError) => exError?.GetBaseException().Message ?? string.Empty;

		// Win32 BOOL
		public static int ToWinBool(this bool bValue) => bValue ? 1 : 0;
	}
}
