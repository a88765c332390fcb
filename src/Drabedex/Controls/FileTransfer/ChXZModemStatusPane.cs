/*
 * A dialog pane that shows progress for an XMODEM/ZMODEM-style transfer driven by an
 * IChXZModemBase. Init subscribes to the transfer's new-file and completed events, then starts a
 * one-second timer. Each refresh copies a status snapshot and derives file name, byte count,
 * percent, speed, time left and bar values into the bound status object. The speed baseline lives
 * in fields and is reset for each new file or after a stall. OK (labelled Abort) and Cancel both
 * abort the transfer.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Terminal;
using ValvoVia.Util;
using System.Timers;
using System.Windows;

namespace Drabedex.Controls.FileTransfer
{
	public partial class ChXZModemStatusPane : ChDialogUserControl
	{
		/// <summary>
		/// Progress values are percentages; -1 is used below for "unknown".
		/// </summary>
		private const double _CONST_sMaxProgress = 100;

		private IChStatus m_STATUS = new();

		private IChXZModemBase? m_XZModemBase;
		/// <summary>
		/// Reused buffer filled in place by TakeStatusSnapshot on every refresh.
		/// </summary>
		private IChXZModemBase.IChTransferStatus m_StatusSnapshot = new();
		
		private DateTimeOffset? m_DTO_SpeedCalcStartTime;
		private DateTimeOffset? m_DTO_SpeedCalcLastTime;

		private ulong m_ulSpeedCalcStartSize;
		private ulong m_ulSpeedCalcLastSize;

		private System.Timers.Timer? m_TIMER_UpdateStatus;


		public ChXZModemStatusPane()
		{
			InitializeComponent();
			DataContext = m_STATUS;

			InlineDialogPane.OkButtonContent = "Abort";
		}


		public void Init(IChXZModemBase SourceXZModemBase)
		{
			m_XZModemBase = SourceXZModemBase;
			m_XZModemBase.GotNewFileInfo += XZModemBase_GotNewFileInfo;
			m_XZModemBase.Completed += XZModemBase_Completed;

			InlineDialogPane.Header = SourceXZModemBase.StatusTitle;

			m_STATUS.FileName = SourceXZModemBase.LocalFilePath.GetLastPathItem();

			m_STATUS.FolderPath = SourceXZModemBase.LocalFolderPath;
			// When no folder is given, the parent of the local file path is shown instead.
			if(string.IsNullOrEmpty(m_STATUS.FolderPath)) {
				m_STATUS.FolderPath = SourceXZModemBase.LocalFilePath.RemoveLastPathItem();
			}

			// -1 marks both bars as unknown until the first snapshot arrives.
			m_STATUS.CurrentProgress = -1;
			m_STATUS.CurrentStatus = string.Empty;
			m_STATUS.CurrentStatusExtra = string.Empty;
			m_STATUS.TotalProgress = -1;
			m_STATUS.TotalStatus = string.Empty;

			UpdateStatus(true);
			
			this.DispatchToUI(UpdateStatusTimer_START);
		}

		private void XZModemBase_GotNewFileInfo(object? sender, EventArgs e)
		{
			UpdateStatus(false);

			if(m_XZModemBase != null) {
				// Runs after UpdateStatus, so the transfer's local file name replaces the snapshot
				// name set there.
				m_STATUS.FileName = m_XZModemBase.LocalFileName;
				m_STATUS.FolderPath = m_XZModemBase.LocalFolderPath;
			}
		}

		private void XZModemBase_Completed(object? sender, EventArgs e)
		{
			UpdateStatusTimer_STOP();
			UpdateStatus(false);
		}


		private void ResetSpeedCalcBase()
		{
			m_DTO_SpeedCalcStartTime = null;
			m_ulSpeedCalcStartSize = 0;
			m_ulSpeedCalcLastSize = 0;
		}

		private void UpdateStatusTimer_START()
		{
			if(m_TIMER_UpdateStatus == null) {
				// Fires every 1000 ms on a thread-pool thread; the handler marshals the refresh
				// onto the UI thread.
				m_TIMER_UpdateStatus = new(1000);
				m_TIMER_UpdateStatus.Elapsed += TIMER_UpdateStatus_Elapsed;
			}

			ResetSpeedCalcBase();
			m_TIMER_UpdateStatus.Start();
		}

		private void TIMER_UpdateStatus_Elapsed(object? sender, ElapsedEventArgs e)
		{
			this.DispatchToUI(() =>
			{
				UpdateStatus(false);
			});
		}

		private void UpdateStatusTimer_STOP()
		{
			m_TIMER_UpdateStatus?.Stop();
		}

		public void UpdateStatus(bool bIsNewFile = false)
		{
			m_XZModemBase?.TakeStatusSnapshot(m_StatusSnapshot);

			m_STATUS.FileName = m_StatusSnapshot.CURRENT.Name ?? string.Empty;

			m_STATUS.CurrentStatus = GetCurrentStatusText(m_StatusSnapshot);
			m_STATUS.CurrentStatusExtra = m_XZModemBase?.TransferMode ?? string.Empty;

			UpdateProgress(m_StatusSnapshot);

			if(bIsNewFile) {
				string strTotalStatus = string.Empty;

				int? nTargetItemCount = m_StatusSnapshot.TOTAL.Count;
				int nProcessedItemCount = m_StatusSnapshot.TOTAL.CompletedCount;

				// The count is shown only when it is known, positive and not exceeded, e.g. "2 /
				// 5".
				if(nTargetItemCount != null && nTargetItemCount > 0 && nProcessedItemCount <= nTargetItemCount) {
					strTotalStatus = string.Format("{0} / {1}", nProcessedItemCount, nTargetItemCount);
				}

				m_STATUS.TotalStatus = strTotalStatus;

				ResetSpeedCalcBase();
				UpdateStatusTimer_START();
			}
		}

		public string GetCurrentStatusText(IChXZModemBase.IChTransferStatus StatusSnapshot)
		{
			
			if(string.IsNullOrEmpty(StatusSnapshot.CURRENT.Name)) {
				return string.Empty;
			}

			string strResult = StatusSnapshot.CURRENT.TransferredBytes.GetFileSizeAsString();
			
			try {
				// The percent is skipped when size is unknown or zero, avoiding division by zero;
				// e.g. 512 of 2048 bytes gives " (25%)".
				if(StatusSnapshot.CURRENT.Size != null && StatusSnapshot.CURRENT.Size.Value > 0) {
					strResult += string.Format(" ({0}%)", (int)((StatusSnapshot.CURRENT.TransferredBytes * _CONST_sMaxProgress) / StatusSnapshot.CURRENT.Size.Value));
				}

				double dSpeed = GetTransferSpeed(StatusSnapshot);

				// Speeds of 10 bytes/s or less count as no measurement, so no rate or time left is
				// shown.
				if(dSpeed > 10) {
					strResult += " • " + string.Format("{0}/Sec", ((ulong)dSpeed).GetFileSizeAsString());

					if(StatusSnapshot.CURRENT.Size != null && StatusSnapshot.CURRENT.Size > StatusSnapshot.CURRENT.TransferredBytes) {
						// Seconds remaining: e.g. 1,000,000 bytes left at 100,000 B/s gives 10 s,
						// shown as 00:00:10. Values under one second round up to 1, and a day or
						// more shows --:--:--.
						dSpeed = (StatusSnapshot.CURRENT.Size.Value - StatusSnapshot.CURRENT.TransferredBytes) / dSpeed;
						if(dSpeed > 0 && dSpeed < 1) {
							dSpeed = 1;
						}

						TimeSpan time = TimeSpan.FromSeconds(dSpeed);

						strResult += " • " + (dSpeed > 0 && time.TotalDays < 1 ? time.ToString(@"hh\:mm\:ss") : "--:--:--");
					}
				}
			}
			catch { }

			return strResult;
		}
		
		private double GetTransferSpeed(IChXZModemBase.IChTransferStatus StatusSnapshot)
		{
			ulong ulNewlyTransferredBytes = StatusSnapshot.CURRENT.TransferredBytes;

			// The baseline is restarted when absent or when the count has not grown past it, e.g.
			// for a new file. That tick reports 0.
			if(m_DTO_SpeedCalcStartTime == null || m_ulSpeedCalcStartSize >= ulNewlyTransferredBytes) {
				m_DTO_SpeedCalcStartTime = DateTimeOffset.Now;
				m_ulSpeedCalcStartSize = m_ulSpeedCalcLastSize = ulNewlyTransferredBytes;
				return 0;
			}

			// If the byte count stays unchanged for 5 seconds or more, the baseline is dropped so
			// a stalled transfer shows no speed.
			if(m_ulSpeedCalcLastSize == ulNewlyTransferredBytes) {
				if(m_DTO_SpeedCalcLastTime == null) {
					m_DTO_SpeedCalcLastTime = DateTimeOffset.Now;
				}
				else if((DateTimeOffset.Now - m_DTO_SpeedCalcLastTime.Value).TotalSeconds >= 5) {
					ResetSpeedCalcBase();
					return 0;
				}
			}
			else {
				m_DTO_SpeedCalcLastTime = null;
				m_ulSpeedCalcLastSize = ulNewlyTransferredBytes;
			}

			// Average since the baseline: starting at 1,000 bytes and reaching 501,000 five
			// seconds later gives 100,000 B/s.
			return (ulNewlyTransferredBytes - m_ulSpeedCalcStartSize) / (DateTimeOffset.Now - m_DTO_SpeedCalcStartTime.Value).TotalSeconds;
		}


		private double? CalcProgress(ulong ulTransferredBytes, ulong? ulExpectedSize)
		{
			// Null when the expected size is unknown or zero. Otherwise the ratio is capped at
			// 1.0, so overshoot never passes 100%.
			return ulExpectedSize != null && ulExpectedSize.Value > 0 ? Math.Min(1.0, ulTransferredBytes / (double)ulExpectedSize.Value) : null;
		}
		
		private void UpdateProgress(IChXZModemBase.IChTransferStatus StatusSnapshot)
		{
			var TOTAL = StatusSnapshot.TOTAL;
			var CURRENT = StatusSnapshot.CURRENT;

			// An unknown total size is treated as ulong.MaxValue, so this completion check
			// effectively needs a known size.
			if(TOTAL.TransferredBytes > 0 && TOTAL.TransferredBytes >= TOTAL.Size.GetValueOrDefault(ulong.MaxValue)) {
				m_STATUS.CurrentProgress = _CONST_sMaxProgress;
				return;
			}			

			double? dSessionRatio = CalcProgress(CURRENT.TransferredBytes, CURRENT.Size);
			m_STATUS.CurrentProgress = dSessionRatio != null ? (dSessionRatio.Value * _CONST_sMaxProgress) : -1;

			double? dTarget;
			if(TOTAL.Size != null && TOTAL.Size.Value > 0) {
				// The completed-files total plus the current file's bytes: e.g. 2,000 + 500 of
				// 5,000 gives 50.
				dTarget = CalcProgress(TOTAL.TransferredBytes + CURRENT.TransferredBytes, TOTAL.Size);
				// The total bar only moves forward; a lower value is ignored.
				if(dTarget != null && dTarget.Value > 0 && (dTarget = dTarget.Value * _CONST_sMaxProgress) > m_STATUS.TotalProgress) {
					m_STATUS.TotalProgress = dTarget.Value;
				}
			}
		}


		private void OpenLocalFolderButton_Click(object sender, RoutedEventArgs e)
		{
			if(!string.IsNullOrEmpty(m_STATUS.FolderPath)) {
				// The trailing separator makes the path open as a folder.
				m_STATUS.FolderPath.EnsureLastPathSeparatorChar()
					.OpenUrl(true);
			}
		}

		protected override bool OnCommit_OK()
		{
			m_XZModemBase?.Abort();

			return base.OnCommit_OK();
		}

		protected override bool OnCommit_CANCEL()
		{
			m_XZModemBase?.Abort();

			return base.OnCommit_CANCEL();
		}


		public string GetLastMsg(out string strTitle)
		{
			strTitle = string.Empty;
			return m_XZModemBase?.GetLastMsg(out strTitle) ?? string.Empty;
		}
	}
}
