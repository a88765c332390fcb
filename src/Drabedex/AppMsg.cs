namespace Drabedex.AppTextAssets
{
    public static class AppMsg
    {
        // A message box caption: "caption  •  Drabedex".
        public static string FormatMsgBoxCaption(string strCaption) => UIDisplayText.FormatWindowTitle(strCaption, AppBrandingInfo.TerminalAppName);
    }
}
