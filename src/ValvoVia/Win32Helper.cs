using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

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

		public static string GetErrorMessage(Exception exError) => exError?.GetBaseException().Message ?? string.Empty;

		// Win32 BOOL
		public static int ToWinBool(this bool bValue) => bValue ? 1 : 0;
	}
}
