using System;
using System.Runtime.InteropServices;

namespace ValvoVia
{
	public static class Win32Helper
	{
		[DllImport("user32.dll")]
		public static extern nint GetForegroundWindow();

		public static string GetErrorMessage(Exception exError) => exError?.GetBaseException().Message ?? string.Empty;

		// Win32 BOOL
		public static int ToWinBool(this bool bValue) => bValue ? 1 : 0;
	}
}
