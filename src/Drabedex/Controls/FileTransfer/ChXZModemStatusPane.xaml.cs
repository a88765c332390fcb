/*
 * The bindable status object behind the XZModem progress pane. Each setter that feeds a derived
 * value also raises a change for it: file-name presence, unknown current progress, the
 * extra-status visibility and the total-bar visibility. A negative progress value means unknown
 * (current) or hidden (total).
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Terminal;
using ValvoVia.Util;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using Telerik.Windows.Controls;

namespace Drabedex.Controls.FileTransfer
{
	public partial class ChXZModemStatusPane
	{
		private class IChStatus : IChNotifyPropertyChanged
		{
			public string FileName
			{
				get => m_strFileName;
				set
				{
					// HasFileName is notified even when the value is unchanged, since the
					// notification does not depend on SetValue's result.
					SetValue(ref m_strFileName, value);
					NotifyPropertyChanged(nameof(HasFileName));
				}
			}

			public bool HasFileName => !string.IsNullOrEmpty(m_strFileName);

			public string FolderPath
			{
				get => m_strFolderPath;
				set => SetValue(ref m_strFolderPath, value);
			}

			public double CurrentProgress
			{
				get => m_dCurrentProgress;
				set
				{
					SetValue(ref m_dCurrentProgress, value);
					NotifyPropertyChanged(nameof(IsUnknownCurrentProgress));
				}
			}
			/// <summary>
			/// True for the -1 set when the current file's size is unknown, so the view can show an
			/// indeterminate bar.
			/// </summary>
			public bool IsUnknownCurrentProgress => m_dCurrentProgress < 0;

			public string CurrentStatus
			{
				get => m_strCurrentStatus;
				set => SetValue(ref m_strCurrentStatus, value);
			}

			public string CurrentStatusExtra
			{
				get => m_strCurrentStatusExtra;
				set
				{
					SetValue(ref m_strCurrentStatusExtra, value);
					NotifyPropertyChanged(nameof(CurrentStatusExtraVisibility));
				}
			}
			public Visibility CurrentStatusExtraVisibility => !string.IsNullOrEmpty(m_strCurrentStatusExtra) ? Visibility.Visible : Visibility.Collapsed;

			public double TotalProgress
			{
				get => m_dTotalProgress; 
				set
				{
					SetValue(ref m_dTotalProgress, value);
					NotifyPropertyChanged(nameof(TotalProgressVisibility));
				}
			}
			public Visibility TotalProgressVisibility => m_dTotalProgress < 0 ? Visibility.Collapsed : Visibility.Visible;

			public string TotalStatus
			{
				get => m_strTotalStatus;
				set => SetValue(ref m_strTotalStatus, value);
			}

			private string m_strFileName = string.Empty;
			private string m_strFolderPath = string.Empty;

			private string m_strCurrentStatus = string.Empty;
			private string m_strCurrentStatusExtra = string.Empty;
			private double m_dCurrentProgress;

			private string m_strTotalStatus = string.Empty;
			/// <summary>
			/// Starts at -1 so the total bar stays collapsed until a first real value is set.
			/// </summary>
			private double m_dTotalProgress = -1;
		}
	}
}
