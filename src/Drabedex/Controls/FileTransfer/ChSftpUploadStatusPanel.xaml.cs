/*
 * Bindable state for the upload panel: the SSH core, code page, remote folder, item fonts and the
 * done flag, plus the relay command its buttons use. Setters go through SetValue so bindings are
 * notified. Changing the done flag also refreshes the done-only visibility and the command's
 * CanExecute.
 */
using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Util;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Drabedex.Controls.FileTransfer
{
	public partial class ChSftpUploadStatusPanel
	{
		private class IChSettings : IChNotifyPropertyChanged
		{
			/// <summary>
			/// Throws until Init has supplied a core, so reading it before Init fails immediately
			/// instead of returning null.
			/// </summary>
			public IChSSH2 CoreSSH2
			{
				get
				{
					ArgumentNullException.ThrowIfNull(m_CoreSSH2);
					return m_CoreSSH2;
				}
			}

			public CodePage CharCodePage => m_enCharCodePage;

			public string RemoteFolderPath
			{
				get => m_strRemoteFolderPath;
				set => SetValue(ref m_strRemoteFolderPath, value);
			}

			public bool IsTransferDone
			{
				get => m_bIsTransferDone;
				set
				{
					// SetValue returns true only on a real change, so repeated assignments raise
					// no extra notifications.
					if(SetValue(ref m_bIsTransferDone, value)) {
						NotifyPropertyChanged(nameof(IsTransferDoneVisibility));

						m_RelayCommand.NotifyCanExecuteChanged();
					}
				}
			}
			/// <summary>
			/// Visible only when the transfer is done and the link is ready for user interaction.
			/// It is re-evaluated only when IsTransferDone changes.
			/// </summary>
			public Visibility IsTransferDoneVisibility => m_bIsTransferDone && m_CoreSSH2?.LinkState == EnumLinkState.UserInteractionReady ? Visibility.Visible : Visibility.Collapsed;

			public IChRelayCommand RelayCommand => m_RelayCommand;

			public FontFamily ItemsFontFamily
			{
				get => m_ItemsFontFamily;
				set => SetValue(ref m_ItemsFontFamily, value);
			}

			public double ItemsFontSize
			{
				get => m_dItemsFontSize;
				set => SetValue(ref m_dItemsFontSize, value);
			}

			public FontWeight ItemsFontWeight
			{
				get => m_ItemsFontWeight;
				set => SetValue(ref m_ItemsFontWeight, value);
			}

			private IChSSH2? m_CoreSSH2;

			private CodePage m_enCharCodePage = CodePage.utf8;

			private string m_strRemoteFolderPath = string.Empty;
			private FontFamily m_ItemsFontFamily = App.SharedResources.DefaultFontFamily;
			private double m_dItemsFontSize = App.SharedResources.DefaultFontSize;
			private FontWeight m_ItemsFontWeight = FontWeights.Normal;
			private bool m_bIsTransferDone;
			
			private IChRelayCommand m_RelayCommand;

			
			
			public IChSettings(Action<object?>? ExecuteFunc, Predicate<object?>? CanExecuteFunc)
			{
				m_RelayCommand = new(ExecuteFunc, CanExecuteFunc);
			}

			public void Init(IChSSH2 CoreSSH2, CodePage enCharCodePage, string strRemoteFolderPath)
			{
				m_CoreSSH2 = CoreSSH2;

				m_enCharCodePage = enCharCodePage;
				// Goes through the property setter so the bound path display updates.
				RemoteFolderPath = strRemoteFolderPath;
			}
		}
	}
}
