/*
 * Shows trial-mode messages either inline on a host Grid or in a separate popup window, creating a
 * fresh pane for each call. Inline display is skipped when the grid already holds one of these
 * panes, so repeated triggers don't stack. The window path restyles the dialog pane and, once it
 * has loaded, adjusts the window height to fit the message. OK opens a shop page in the browser
 * and then runs the normal commit. CreateLabel builds a standalone badge and does not use a pane
 * instance.
 */
using ValvoVia;
using ValvoVia.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Drabedex.Controls
{
    public partial class ChTrialModeInfoPane : ValvoVia.Controls.ChDialogUserControl
    {
        /// <summary>
        /// Used only by the connection error. The limitation list passes a null header, so the pane
        /// keeps the header it already has.
        /// </summary>
        const string _CONST_strHeader_NoLicenseFound = "no license found";
        const string _CONST_strHeader_NoMultiInstances = "Trial Mode - " + AppBrandingInfo.TerminalAppName;

        public ChTrialModeInfoPane()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looks only at the grid's direct children and matches by type, so a pane nested deeper is
        /// not found.
        /// </summary>
        bool HasPane<TPane>(Grid gridRoot)
        {
            foreach (var child in gridRoot.Children)
            {
                if (child is TPane)
                {
                    return true;
                }
            }

            return false;
        }

        protected override bool OnCommit_OK()
        {
            UIHelper.OpenUrl("https://app-vendor.example/shop/", true);

            return base.OnCommit_OK();
        }

        /// <summary>
        /// A null or empty header leaves the current header unchanged. The bullet list is visible
        /// only for a non-null, non-empty array.
        /// </summary>
        void SetContent(string? strHeader, string strMsg, string[]? ARR_strBulletPoints = null)
        {
            if (!string.IsNullOrEmpty(strHeader))
            {
                InlineDialogPane.Header = strHeader;
            }
            MsgTextBlock.Text = strMsg;

            // For a null array, ?.Length gives null and the comparison is false, so the list is
            // collapsed.
            if(ARR_strBulletPoints?.Length > 0)
            {
                this.BulletPointItems.ItemsSource = ARR_strBulletPoints;
                this.BulletPointItems.Visibility = Visibility.Visible;
            }
            else
            {
                this.BulletPointItems.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The check runs before this instance is shown, so it can only find a pane left by an
        /// earlier call.
        /// </summary>
        void DoShowInline(Grid gridRoot, string? strHeader, string strMsg, string[]? ARR_strBulletPoints = null)
        {
            if (HasPane<ChTrialModeInfoPane>(gridRoot))
            {
                return;
            }

            SetContent(strHeader, strMsg, ARR_strBulletPoints);
            Show(gridRoot);
        }

        static void ShowInline(Grid gridRoot, string? strHeader, string strMsg, string[]? ARR_strBulletPoints = null)
        {
            var dlg = new ChTrialModeInfoPane();
            dlg.DoShowInline(gridRoot, strHeader, strMsg, ARR_strBulletPoints);
        }

        public static void ShowLimitationList(Grid gridRoot)
        {
            ShowInline(gridRoot, null, $"{AppBrandingInfo.TerminalAppName} is currently running in trial mode. Please fully evaluate the features of {AppBrandingInfo.TerminalAppName} before purchasing your license or subscription. In trial mode, {AppBrandingInfo.TerminalAppName} is fully functional and only has the following limitations.", LicenseMsgConst.TrialModeLimitations);
        }

        public static void ShowError_NoNewConnection(Grid gridRoot)
        {
            ShowInline(gridRoot, _CONST_strHeader_NoLicenseFound, $"You cannot make new connections after running {AppBrandingInfo.TerminalAppName} for 24 hours in trial mode.");
        }

        protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement? PositionRefControl)
        {
            RootWindow.MinWidth = 320;
            RootWindow.MinHeight = 150;

            SetWindowChromeButtons(true, false, true);
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        /// <summary>
        /// No bullet points are passed. Loaded is hooked before showing so the height fix runs
        /// after layout has measured the content.
        /// </summary>
        void DoShowErrorWindow(FrameworkElement? PositionRefControl, string? strHeader, string strMsg)
        {
            SetContent(strHeader, strMsg);
            InlineDialogPane.Style = App.SharedResources.InlineDialogPane_PopupWindowStyle;
            InlineDialogPane.ContentPadding = new(12, 12, 12, 0);
            InlineDialogPane.Loaded += InlineDialogPane_Loaded;
            ShowInWindow(PositionRefControl, InlineDialogPane, 380, 150);
        }

        private void InlineDialogPane_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so the resize happens once even if Loaded fires again.
            InlineDialogPane.Loaded -= InlineDialogPane_Loaded;

            var window = UIHelper.FindParent<RadWindow>(this);
            if(window != null)
            {
                if(InlineDialogPane.Content is FrameworkElement content)
                {
                    if(UIHelper.FindParent<ScrollViewer>(content) is ScrollViewer scv)
                    {
                        // Replaces the scroll viewer's visible height with the content's full
                        // height plus padding plus 12. For example, a height of 150 with content
                        // 90, top padding 12, bottom padding 0 and viewer 60 gives
                        // 150+90+12+0+12-60 = 204. If the viewer is taller than needed, the window
                        // shrinks.
                        window.Height = window.Height + content.ActualHeight + InlineDialogPane.ContentPadding.Top + InlineDialogPane.ContentPadding.Bottom + 12 - scv.ActualHeight;
                    }
                }
            }
        }

        /// <summary>
        /// The header defaults to the app name; an explicit null keeps the pane's existing header.
        /// </summary>
        public static void ShowErrorWindow(FrameworkElement? PositionRefControl, string strMsg, string? strHeader = AppBrandingInfo.TerminalAppName)
        {
            var dlg = new ChTrialModeInfoPane();
            dlg.DoShowErrorWindow(PositionRefControl, strHeader, strMsg);
        }

        public static void ShowErrorWindow(string strMsg, string? strHeader = AppBrandingInfo.TerminalAppName)
        {
            ShowErrorWindow(null, strMsg, strHeader);
        }

        public static void ShowErrorWindow_NoMultiInstances()
        {
            ShowErrorWindow($"You cannot start multiple instances of {AppBrandingInfo.TerminalAppName} in trial mode.", _CONST_strHeader_NoMultiInstances);
        }

        /// <summary>
        /// Each call builds new elements, so the badge can be placed in several containers at once:
        /// white, upper-case trial text at size 10 on the alert color.
        /// </summary>
        public static FrameworkElement CreateLabel()
        {
            var border = new Border()
            {
                Background = new SolidColorBrush(IChLicenseStatus.AlertColor),
                Padding = new Thickness(6, 2, 6, 3),
                Margin = new Thickness(0, 0, 12, 0),
                CornerRadius = new CornerRadius(2, 2, 2, 2),

                VerticalAlignment = VerticalAlignment.Center,
            };

            border.Child = new TextBlock()
            {
                Text = IChLicenseStatus.TrialModeString.ToUpper(),
                FontSize = 10,
                Foreground = new SolidColorBrush(Colors.White),
            };

            return border;
        }
    }
}
