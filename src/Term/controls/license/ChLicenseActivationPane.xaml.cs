/*
 * Collects a user id, license id and activation code, checks that none is blank, and passes them
 * to LicenseKeyHelper.ApplyLicenseAsync before refreshing App.LicenseStatus. The nested settings
 * object is the DataContext, so bound text boxes write straight into it. OK is routed through
 * OnCommit_OK, which starts the async apply and returns false, so the dialog stays open. A
 * successful apply shows an inline message whose OK callback closes the window. m_bIsApplying
 * ignores further OK presses while an apply is running.
 */
using ValvoVia;
using ValvoVia.Controls;
using System;
using System.Windows;
using Telerik.Windows.Controls;

namespace Drabedex.Controls
{
    public partial class ChLicenseActivationPane : ValvoVia.Controls.ChDialogUserControl
    {
        #region private class IChSettings
        /// <summary>
        /// Bindable model for the pane. The three editable strings start empty; DeviceId and
        /// InfoText are set once, in the constructor.
        /// </summary>
        private class IChSettings : IChNotifyPropertyChanged
        {
            const string _CONST_strProductName = AppBrandingInfo.TerminalAppName;
            const string _CONST_strProductVersion = ChSysVersionInfo.AppShortVersionNumber;

            public string ProductName => _CONST_strProductName;
            public string ProductVersion => _CONST_strProductVersion;
            public string DeviceId { get; private set; }

            public string InfoText { get; private set; }

            string m_strUserId = string.Empty;
            public string UserId
            {
                get => m_strUserId;
                // Written by the bound text box through the base class's SetValue, as are
                // LicenseId and LicenseActCode.
                set => SetValue(ref m_strUserId, value);
            }

            string m_strLicenseId = string.Empty;
            public string LicenseId
            {
                get => m_strLicenseId;
                set => SetValue(ref m_strLicenseId, value);
            }

            string m_strLicenseActCode = string.Empty;
            public string LicenseActCode
            {
                get => m_strLicenseActCode;
                set => SetValue(ref m_strLicenseActCode, value);
            }

            public IChSettings()
            {
                InfoText = "Please enter the following information as shown on the order confirmation email you received after purchasing a license for " + _CONST_strProductName + ".";

                // Passes a chunk size of 8 and a "-" separator to EncodeToHexStringChunks, then
                // lowercases the result. This string is both displayed and copied by
                // CopyDeviceIdClick.
                DeviceId = IChLicenseKey.GetThisDeviceId().EncodeToHexStringChunks(8, "-").ToLowerInvariant();
            }
        }
        #endregion

        /// <summary>
        /// The same instance is the DataContext, so ApplyAfloat reads exactly what the bindings
        /// wrote.
        /// </summary>
        IChSettings m_SETTINGS;

        public ChLicenseActivationPane()
        {
            InitializeComponent();

            m_SETTINGS = new IChSettings();
            DataContext = m_SETTINGS;
        }

        /// <summary>
        /// True only from the moment validation passes until the apply finishes, whether it
        /// succeeds or fails.
        /// </summary>
        bool m_bIsApplying = false;

        /// <summary>
        /// The caller does not await this method, so every failure from the apply is caught
        /// locally. A blank field only moves focus and shows no message.
        /// </summary>
        async void ApplyAfloat()
        {
            string? strErr = null;
            IChLicenseKey.EnumBlobType? enBlobType = null;
            // Checked in display order: user id, then license id, then code. Only the first blank
            // field gets focus.
            if (string.IsNullOrWhiteSpace(m_SETTINGS.UserId))
            {
                UserId_TextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(m_SETTINGS.LicenseId))
            {
                LicenseId_TextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(m_SETTINGS.LicenseActCode))
            {
                LicActCode_TextBox.Focus();
                return;
            }

            // Set before the first await so that an OK press during the download is ignored by
            // OnCommit_OK.
            m_bIsApplying = true;
            ShowProgressRing(true);

            try
            {
                // The returned blob type only chooses the wording of the success message below.
                enBlobType = await LicenseKeyHelper.ApplyLicenseAsync(m_SETTINGS.UserId, m_SETTINGS.LicenseId, m_SETTINGS.LicenseActCode, "TSKI", ChSysVersionInfo.AppShortVersionNumber, 1281u);
                await App.LicenseStatus.UpdateAsync();
                // A call that throws nothing can still fail: an error recorded in LicenseStatus is
                // taken and cleared here, and any non-empty text counts as failure.
                strErr = App.LicenseStatus.ClearLastError();
            }
            catch (Exception err)
            {
                strErr = err.Message;
                // An empty exception message, or any ArgumentException, is replaced with a generic
                // hint to recheck the entered data.
                if (string.IsNullOrEmpty(strErr) || err is ArgumentException)
                {
                    strErr = "License activation data error.\nPlease check the information you entered and make sure it's for " + AppBrandingInfo.TerminalAppName + " and you've accurately copied or typed in.";
                }
            }

            // The catch does not rethrow, so both paths reach this point. The ring is hidden and
            // the flag reset before any message appears.
            ShowProgressRing(false);
            m_bIsApplying = false;

            if (!string.IsNullOrEmpty(strErr))
            {
                ShowMsgBoxAfloat_ERROR(strErr);
                return;
            }

            // A LicenseActivationCode result gets the "downloaded and stored" text; any other
            // value gets "stored". Both ask for a restart, and the callback closes the dialog.
            ChInlineMsgBox.ShowAfloat(LayoutRootGrid, enBlobType == IChLicenseKey.EnumBlobType.LicenseActivationCode ? "Your license key was successfully downloaded and stored.\nPlease restart " + AppBrandingInfo.TerminalAppName + " to have your new license key take full effect." : "Your license key was successfully stored.\nPlease restart " + AppBrandingInfo.TerminalAppName + " to have your new license key take full effect.", null, MessageBoxImage.Information, MessageBoxButton.OK, CloseWindowOnSuccess);
        }

        void CloseWindowOnSuccess()
        {
            Close(ChCommitButtonsBar.EnumCommit.Ok);
        }

        /// <summary>
        /// Returns false in both branches, so the OK button never closes the dialog by itself; only
        /// CloseWindowOnSuccess does.
        /// </summary>
        protected override bool OnCommit_OK()
        {
            if (m_bIsApplying)
            {
                return false;
            }

            ApplyAfloat();

            return false;
        }

        private void CopyDeviceIdClick(object sender, RoutedEventArgs e)
        {
            // Clipboard text is "<product> <version>\r\n<device id>\r\n".
            Clipboard.SetText($"{m_SETTINGS.ProductName} {m_SETTINGS.ProductVersion}\r\n{m_SETTINGS.DeviceId}\r\n");
        }

        protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement? PositionRefControl)
        {
            RootWindow.MinWidth = 320;
            RootWindow.MinHeight = 520;

            SetWindowChromeButtons(false, false, true);
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        private bool DoShow(FrameworkElement PositionRefControl)
        {
            // Opens at 490×540; the 520 minimum height set above still applies. A null dialog
            // result is reported as false.
            return ShowInWindow(PositionRefControl, InlineDialogPane, 490, 540) ?? false;
        }

        public static bool Show(FrameworkElement PositionRefControl)
        {
            var dlg = new ChLicenseActivationPane();
            return dlg.DoShow(PositionRefControl);
        }
    }
}
