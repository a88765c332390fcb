/*
 * Activates a license from a user id, license id and activation code, either by blocking the
 * caller in silent mode or inside a dialog that starts activation as soon as it loads. Show trims
 * the inputs into an IChLicenseInfo. In the dialog path that object becomes the DataContext, and
 * the Loaded handler runs ApplyLicenseAfloat, which awaits ApplyLicenseAsync. On success the
 * dialog closes with Ok; on an exception it shows an error box whose dismissal closes with Cancel.
 * m_cancellationTokenSource is shared state: ApplyLicenseAsync creates it, and its finally block,
 * an OK commit and window close all release it through DisposeCancellationToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

using ValvoVia;
using ValvoVia.Controls;

namespace Drabedex.Controls
{
    public partial class ChAutoLicenseActivationPane
    {
        /// <summary>
        /// Bound state for the pane. IsApplying starts true, so the applying state holds from the
        /// moment this becomes DataContext until ApplyLicenseAsync's finally or ShowErrorMsg clears
        /// it.
        /// </summary>
        class IChLicenseInfo : IChNotifyPropertyChanged
        {
            public required string UserId { get; init; }
            public required string LicenseId { get; init; }
            public required string ActivationCode { get; init; }

            public bool IsApplying
            {
                get { return m_bIsApplying; }
                set { this.SetValue(ref m_bIsApplying, value); }
            }
            public string StatusMsg
            {
                get { return m_strStatusMsg; }
                set { this.SetValue(ref m_strStatusMsg, value); }
            }

            private bool m_bIsApplying = true;
            private string m_strStatusMsg = string.Empty;
        }

        private const string _CONST_strLicenseActivationFailedMsg = "License activation failed due to incomplete or corrupted required information.";
        private CancellationTokenSource? m_cancellationTokenSource = null;

        public ChAutoLicenseActivationPane() => InitializeComponent();

        /// <summary>
        /// A live token source means activation is still running. In that case OK cancels it and
        /// closes with Cancel instead of committing.
        /// </summary>
        protected override bool OnCommit_OK()
        {
            if (DisposeCancellationToken())
            {
                UIHelper.DispatchToUI(this, CloseWindow_ERROR);
                return false;
            }
            return base.OnCommit_OK();
        }

        private void CloseWindow_SUCCESS() => Close(ChCommitButtonsBar.EnumCommit.Ok);
        private void CloseWindow_ERROR() => Close(ChCommitButtonsBar.EnumCommit.Cancel);

        /// <summary>
        /// The field is set to null before cancelling so that a later or nested call sees null and
        /// returns false. The return value tells callers whether a source existed.
        /// </summary>
        private bool DisposeCancellationToken()
        {
            if (m_cancellationTokenSource != null)
            {
                CancellationTokenSource cancellationTokenSource = m_cancellationTokenSource;
                m_cancellationTokenSource = null;
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
                cancellationTokenSource.Dispose();
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Only acts when the DataContext is the info object. The floating box gets
        /// CloseWindow_ERROR as its callback, so dismissing it closes the pane with Cancel.
        /// </summary>
        private void ShowErrorMsg(string strMsg)
        {
            if (DataContext is IChLicenseInfo iLicenseInfo)
            {
                iLicenseInfo.StatusMsg = string.Empty;
                iLicenseInfo.IsApplying = false;
                InlineDialogPane.OkButtonContent = "Close";
                ChInlineMsgBox.ShowAfloat(LayoutRootGrid, strMsg, null, System.Windows.MessageBoxImage.Error, System.Windows.MessageBoxButton.OK, CloseWindow_ERROR);
            }
        }
        
        private Task<IChLicenseKey.EnumBlobType> DoApplyLicenseAsync(IChLicenseInfo LicenseInfo) => LicenseKeyHelper.ApplyLicenseAsync(LicenseInfo.UserId, LicenseInfo.LicenseId, LicenseInfo.ActivationCode, "TSKI", "1.1.0", 1281u);

        private async Task ApplyLicenseAsync(IChLicenseInfo LicenseInfo)
        {
            // Inputs arrive already trimmed, so a value made only of spaces becomes empty and
            // fails here, before any token source is created.
            if (string.IsNullOrEmpty(LicenseInfo.UserId) ||
                string.IsNullOrEmpty(LicenseInfo.LicenseId) ||
                string.IsNullOrEmpty(LicenseInfo.ActivationCode))
            {
                throw new Exception(_CONST_strLicenseActivationFailedMsg);
            }
            
            LicenseInfo.StatusMsg = "Automatic license activation is in progress. Please wait...";
            LicenseInfo.IsApplying = true;
            
            // Releases any source left from an earlier run before replacing it.
            DisposeCancellationToken();
            m_cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = m_cancellationTokenSource.Token;
            try
            {
                // The token is passed to Task.Run. The blob type returned by DoApplyLicenseAsync
                // is discarded.
                _ = await Task.Run(() => DoApplyLicenseAsync(LicenseInfo), cancellationToken);
            }
            catch
            {
                // Failures after cancellation was requested (by OK or window close) are swallowed.
                // Any other failure propagates to ApplyLicenseAfloat or to the silent caller.
                if (!cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
            finally
            {
                // Runs on success, failure and cancellation. It returns false when OK or close
                // already released the source.
                DisposeCancellationToken();
                LicenseInfo.IsApplying = false;
            }
        }
        
        /// <summary>
        /// Being async void, this method catches every exception itself, because nothing awaits it.
        /// </summary>
        private async void ApplyLicenseAfloat(IChLicenseInfo LicenseInfo)
        {
            try
            {
                await ApplyLicenseAsync(LicenseInfo);
                UIHelper.DispatchToUI(this, CloseWindow_SUCCESS);
            }
            catch (Exception ex)
            {
                ShowErrorMsg(Win32Helper.GetErrorMessage(ex));
            }
        }
        
        protected override void OnWindowClosed(Telerik.Windows.Controls.RadWindow RootWindow)
        {
            DisposeCancellationToken();
            base.OnWindowClosed(RootWindow);
        }

        protected override void OnBeforeShowingWindow(Telerik.Windows.Controls.RadWindow RootWindow, System.Windows.FrameworkElement PositionRefControl)
        {
            RootWindow.MinWidth = 480.0;
            RootWindow.MinHeight = 230.0;
            SetWindowChromeButtons(true, false, true);
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        private bool DoShow(IChLicenseInfo LicenseInfo)
        {
            DataContext = LicenseInfo;
            // Activation starts on the first Loaded event only, not at construction.
            UIHelper.OneTimeEvent_Loaded(this, () => ApplyLicenseAfloat(LicenseInfo));
            // A null or false result from ShowInWindow both count as not activated.
            return ShowInWindow(null, InlineDialogPane, 480.0, 230.0) == true;
        }
        

        public static bool Show(string strUserId, string strLicenseId, string strActCode, bool bSilent)
        {
            IChLicenseInfo LicenseInfo = new()
            {
                UserId = strUserId.Trim(),
                LicenseId = strLicenseId.Trim(),
                ActivationCode = strActCode.Trim(),
            };
            
            ChAutoLicenseActivationPane DLG_AutoLicenseActivationPane = new();
            if (bSilent)
            {
                try
                {
                    // The work runs on the thread pool, so its awaits do not need the blocked
                    // calling thread. Wait wraps any failure, validation included, in an
                    // AggregateException, which maps to false here.
                    Task.Run(() => DLG_AutoLicenseActivationPane.ApplyLicenseAsync(LicenseInfo)).Wait();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return DLG_AutoLicenseActivationPane.DoShow(LicenseInfo);
            }
        }
    }
}
