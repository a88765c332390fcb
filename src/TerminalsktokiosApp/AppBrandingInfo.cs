/*
 * Compile-time constants for the program's display name and short version string.
 */
namespace Drabedex
{
	public static class AppBrandingInfo
	{
		public const string TerminalAppName = "Drabedex";
	}

	public static class ChSysVersionInfo
	{
		public const string AppShortVersionNumber = "1.1.0";
	}
}
