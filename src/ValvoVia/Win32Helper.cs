using System;

namespace ValvoVia
{
	public static class Win32Helper
	{
		public static string GetErrorMessage(Exception exError) => exError?.GetBaseException().Message ?? string.Empty;
	}
}
