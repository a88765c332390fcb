/*
 * Holds the download panel's bindable state and raises change notifications for the paths, fonts
 * and done flag. It owns the relay command that routes UI commands back to the panel's callbacks,
 * and stores the SSH session and code page given by Init. Setting LocalFolderPath saves it as the
 * common download folder, and changing IsTransferDone also refreshes the derived visibility and
 * the commands' enabled state.
 */
using System.Windows;
using System.Windows.Media;

using ValvoVia;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Sockets;
using ValvoVia.Util;

namespace Drabedex.Controls.FileTransfer;

public partial class ChSftpDownloadStatusPanel
{
    class IChSettings : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Null until Init; reading CoreSSH2 before then throws ArgumentNullException.
        /// </summary>
        private IChSSH2?            m_CoreSSH2              = null;
        public IChSSH2              CoreSSH2
        {
            get
            {
                ArgumentNullException.ThrowIfNull(m_CoreSSH2, nameof(m_CoreSSH2));
                return m_CoreSSH2;
            }
        }

        private CodePage            m_enCharCodePage        = CodePage.utf8;
        public CodePage             CharCodePage
        {
            get => m_enCharCodePage;
        }


        private string              m_strRemoteFolderPath   = string.Empty;
        public string               RemoteFolderPath
        {
            get => m_strRemoteFolderPath;
            set => SetValue(ref m_strRemoteFolderPath, value);
        }

        private string              m_strLocalFolderPath    = string.Empty;
        public string               LocalFolderPath
        {
            get => m_strLocalFolderPath;
            set
            {
                // The folder is saved as the common download folder only when SetValue returns
                // true; this includes the assignment made by Init.
                if (SetValue(ref m_strLocalFolderPath, value))
                {
                    App.HomeFolderManager.SaveCommonFolderPath_DOWNLOAD(m_strLocalFolderPath);
                }
            }
        }

        private bool                m_bIsTransferDone       = false;
        public bool                 IsTransferDone
        {
            get => m_bIsTransferDone;
            set
            {
                // On a change the dependent Visibility is announced and commands are re-queried,
                // so SelectLocalFolder becomes enabled when a transfer ends.
                if (SetValue(ref m_bIsTransferDone, value))
                {
                    NotifyPropertyChanged(nameof(IsTransferDoneVisibility));
                    m_RelayCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public Visibility           IsTransferDoneVisibility
        {
            get
            {
                // Visible only after a transfer has finished and the session is in
                // UserInteractionReady; a null session gives Collapsed.
                return (m_bIsTransferDone && m_CoreSSH2?.LinkState == EnumLinkState.UserInteractionReady) ?
                    Visibility.Visible :
                    Visibility.Collapsed;
            }
        }

        private IChRelayCommand     m_RelayCommand;
        public IChRelayCommand      RelayCommand
        {
            get => m_RelayCommand;
        }

        private FontFamily          m_ItemsFontFamily       = App.SharedResources.DefaultFontFamily;
        public FontFamily           ItemsFontFamily
        {
            get => m_ItemsFontFamily;
            set => SetValue(ref m_ItemsFontFamily, value); 
        }

        private double              m_dItemsFontSize        = App.SharedResources.DefaultFontSize;
        public double               ItemsFontSize
        {
            get => m_dItemsFontSize;
            set => SetValue(ref m_dItemsFontSize, value);
        }

        private FontWeight          m_ItemsFontWeight       = FontWeights.Normal;
        public FontWeight           ItemsFontWeight
        {
            get => m_ItemsFontWeight;
            set => SetValue(ref m_ItemsFontWeight, value);
        }


        public IChSettings(Action<object?> ExecuteFunc, Predicate<object?> CanExecuteFunc)
        {
            // The panel's callbacks become the command's execute and can-execute handlers.
            m_RelayCommand  = new(ExecuteFunc, CanExecuteFunc);
        }


        public void Init(
            IChSSH2         CoreSSH2,
            CodePage        enCharCodePage,
            string          strLocalFolderPath, 
            string          strRemoteFolderPath)
        {
            // The session and code page are stored directly, while the paths go through their
            // properties so change notifications fire and the local folder is saved.
            m_CoreSSH2          = CoreSSH2;
            m_enCharCodePage    = enCharCodePage;

            LocalFolderPath     = strLocalFolderPath;
            RemoteFolderPath    = strRemoteFolderPath;
        }
    }
}
