/*
 * Implements the client side of an SSH-2 connection over a TCP link, plus the session channels
 * built on it: remote command execution, SCP download and upload, an SFTP client that requests
 * protocol version 3, and transfer handlers that drive these clients. Received bytes first go
 * through a version-line scanner and then through the packet loop. That loop routes key exchange,
 * user authentication and channel messages; channel messages reach session objects through
 * callbacks stored on each channel's LOCAL side. Session objects wait on task sources and events
 * that these callbacks complete, so code running inside a callback must not wait for its own
 * reply. Channel data sends wait while a key exchange is running, and closing a channel or
 * aborting a transfer releases the pending waits so worker threads can finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;

using ValvoVia.Security;
using ValvoVia.Security.SmartCards;

using ValvoVia.Terminal;
using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;
using ValvoVia.Terminal.Session.ConfigurationProfile;

namespace ValvoVia.Sockets.SSH2
{
	/// <summary>
	/// SSH-2 link built on the TCP link base. It owns the protocol settings, the incoming packet
	/// assembler and the list of channels this side opened. The nested types are session-level
	/// clients that open and drive channels through the protected ChannelMsg_ methods.
	/// </summary>
	public class IChSSH2 : IChTcpLink
	{
		/// <summary>
		/// Message and reason codes re-exported from SSH2Protocol, so callers can compare against
		/// them through this class.
		/// </summary>
		public const byte SSH2_MSG_CHANNEL_OPEN_CONFIRMATION = SSH2Protocol.MSG_CHANNEL_OPEN_CONFIRMATION;
		public const byte SSH2_MSG_CHANNEL_SUCCESS = SSH2Protocol.MSG_CHANNEL_SUCCESS;
		public const uint SSH2_OPEN_UNKNOWN_CHANNEL_TYPE = SSH2Protocol.OPEN_UNKNOWN_CHANNEL_TYPE;

		/// <summary>
		/// Query-string keys used by EncodeSettings and DecodeSettings. Renaming one stops
		/// DecodeSettings from reading settings already encoded with the old key.
		/// </summary>
		private const string _CONST_strUrlArg_ExecCommand = "exec";
		private const string _CONST_strUrlArg_EnableX11 = "x11";
		private const string _CONST_strUrlArg_UserAuthPublicKey = "publickey";
		private const string _CONST_strUrlArg_PrivateKeyFile = "pkey";
		private const string _CONST_strUrlArg_PivCardId = "piv";

		/// <summary>
		/// Base class for one SSH 'session' channel. It binds to an IChChannel created by the core
		/// and installs reply callbacks on its LOCAL side. It then turns the asynchronous open and
		/// request replies into an awaitable bool through one task source that is reused from
		/// request to request.
		/// </summary>
		public class IChSessionChannel
		{
			protected const string _CONST_strErrorMsg_OpeningChannelFailed = "Opening a new session channel failed.";

			protected IChSSH2 m_CoreSSH2;
			protected IChChannel m_CHANNEL;

			/// <summary>
			/// Task source for the reply currently awaited, such as the open confirmation, the exec
			/// reply or the SFTP version. Callbacks complete it; OpenChannelAsync, RunAsync and the
			/// SFTP open hook await it.
			/// </summary>
			private TaskCompletionSource<bool> m_TaskCompSrc_WaitForReply;

			public IChChannel Channel => m_CHANNEL;

			public EnumLinkState LinkState => m_CoreSSH2.LinkState;

			/// <summary>
			/// True only while the link is connected, a channel is bound and IsStateFlagSet does
			/// not report the eof or closed flags on the local side. Transfer loops poll this to
			/// stop once the channel goes away.
			/// </summary>
			public bool CanTransferData
			{
				get
				{
					if ( m_CoreSSH2.IsConnected() )
					{
						// Copies the field once, so the null test and the flag test both see the
						// same channel object.
						IChChannel CHANNEL_current = m_CHANNEL;
						if ( CHANNEL_current == null )
						{
							return (false);
						}

						return (!CHANNEL_current.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.eof | IChChannel.EnumStateFlags.closed));
					}

					return (false);
				}
			}

			/// <summary>
			/// Empty until a failure path sets it. IChSFTP overrides it to report the status of the
			/// last SFTP reply instead.
			/// </summary>
			public virtual string ErrorMsg { get; protected set; }

			public IChSessionChannel(IChSSH2 CoreSSH2)
			{
				m_CoreSSH2 = CoreSSH2;
				this.ErrorMsg = string.Empty;
			}

			/// <summary>
			/// Creates a new task source only when none exists or the previous one has completed,
			/// so calling it while a wait is pending keeps that wait. Each request must call this
			/// before sending; otherwise the completed result of the previous request would be
			/// returned at once.
			/// </summary>
			protected void WaitForChannelReply_INIT()
			{
				if ( (m_TaskCompSrc_WaitForReply == null) || m_TaskCompSrc_WaitForReply.Task.IsCompleted )
				{
					m_TaskCompSrc_WaitForReply = new TaskCompletionSource<bool>();
				}
			}

			/// <summary>
			/// Returns the pending task, a completed copy of a finished result, or false when INIT
			/// was never called. For example, after the open confirmation completed with true,
			/// calling this again still yields true until INIT replaces the source.
			/// </summary>
			protected Task<bool> WaitForChannelReply_WaitAsync()
			{
				TaskCompletionSource<bool> TaskCompSrc = m_TaskCompSrc_WaitForReply;
				if ( TaskCompSrc != null )
				{
					if ( TaskCompSrc.Task.IsCompleted )
					{
						return (Task.FromResult(TaskCompSrc.Task.Result));
					}

					return (TaskCompSrc.Task);
				}

				return (Task.FromResult(false));
			}

			/// <summary>
			/// Only the first result for each task source counts. Later calls, such as a close that
			/// follows a successful open, are ignored, and calls made before INIT do nothing.
			/// </summary>
			protected void WaitForChannelReply_SetResult(bool bResult)
			{
				TaskCompletionSource<bool> TaskCompSrc = m_TaskCompSrc_WaitForReply;
				if ( (TaskCompSrc != null) && !TaskCompSrc.Task.IsCompleted )
				{
					TaskCompSrc.TrySetResult(bResult);
				}
			}

			/// <summary>
			/// Delegates to the core, which creates and registers the channel and throws with
			/// ErrorMsg when opening fails.
			/// </summary>
			public Task OpenAsync()
			{
				return (m_CoreSSH2.OpenChannelAsync(this));
			}

			/// <summary>
			/// Binds the new channel and stores this object on it, which is how the core's
			/// CloseSession finds it. The open and close callbacks are installed before the open
			/// request goes out, so a quick reply finds them in place. A confirmation completes the
			/// wait with true, and then the subclass hook runs (SFTP starts its subsystem there). A
			/// failure reply, a close, or a false result from the hook closes the channel and
			/// records an error.
			/// </summary>
			public async Task<bool> OpenChannelAsync(IChChannel SourceChannel)
			{
				m_CHANNEL = SourceChannel;
				m_CHANNEL.ObjUserArgs = this;
				m_CHANNEL.LOCAL.OnChannelMsg_OpenReply = new ChannelMsgCallback(OnChannelOpenReply_SESSION);
				m_CHANNEL.LOCAL.OnChannelMsg_CLOSE = new ChannelMsgCallback(OnChannelClose);

				// INIT must come before the send; otherwise the reply callback could complete a
				// stale source.
				WaitForChannelReply_INIT();
				m_CoreSSH2.ChannelMsg_SendOpen_SESSION(m_CHANNEL);

				bool bOpened = await WaitForChannelReply_WaitAsync();
				if ( bOpened )
				{
					bOpened = await OnSessionChannelOpenedAsync();
				}

				if ( bOpened )
				{
					return (true);
				}

				CloseChannel();
				OnSessionChannelOpenFailed();
				return (false);
			}

			/// <summary>
			/// Subclasses override this to run further setup once the server confirms the channel.
			/// Returning false makes OpenChannelAsync close the channel and report failure.
			/// </summary>
			protected virtual Task<bool> OnSessionChannelOpenedAsync()
			{
				return (Task.FromResult(true));
			}

			protected virtual void OnSessionChannelOpenFailed()
			{
				this.ErrorMsg = _CONST_strErrorMsg_OpeningChannelFailed;
			}

			/// <summary>
			/// Removes itself so only the first open reply is handled, then reports success only
			/// for a confirmation; an open failure yields false.
			/// </summary>
			protected void OnChannelOpenReply_SESSION(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
			{   // Callback for LOCAL.OnChannelMsg_OpenReply
				m_CHANNEL.LOCAL.OnChannelMsg_OpenReply = null;
				WaitForChannelReply_SetResult(btMsgID == SSH_MSG_ChannelOpenConfirmation.MsgID);
			}

			/// <summary>
			/// A close from the server while a reply is awaited ends that wait with false.
			/// </summary>
			protected virtual void OnChannelClose(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
			{   // Callback for LOCAL.OnChannelMsg_CLOSE
				WaitForChannelReply_SetResult(false);
			}

			/// <summary>
			/// Closes the channel, then releases any pending wait with false so awaiting code
			/// resumes instead of hanging.
			/// </summary>
			public virtual void Close()
			{
				CloseChannel();
				WaitForChannelReply_SetResult(false);
			}

			/// <summary>
			/// A channel that was never bound is a no-op. Otherwise the data callback is detached
			/// first, so no further data reaches this object, and CHANNEL_CLOSE is sent unless the
			/// local side is already closed.
			/// </summary>
			protected virtual void CloseChannel()
			{
				if ( m_CHANNEL == null )
				{
					return;
				}

				m_CHANNEL.LOCAL.OnChannelData = null;

				if ( !m_CHANNEL.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.closed) )
				{
					m_CoreSSH2.ChannelMsg_SendClose(m_CHANNEL);
				}
			}

			/// <summary>
			/// Sends the first iSendSize bytes as channel data and does nothing before a channel is
			/// bound. The core splits the data to fit the window and maximum packet size, and can
			/// block while the window is exhausted.
			/// </summary>
			public void SendBytes(byte[] ARR_btSend, int iSendSize)
			{
				if ( m_CHANNEL == null )
				{
					return;
				}

				m_CoreSSH2.ChannelMsg_SendData(m_CHANNEL, ARR_btSend, 0, iSendSize);
			}

			/// <summary>
			/// Sends only the used length reported by GetBytes, not the whole backing array.
			/// </summary>
			public void SendBlob(IChBlob blobSource)
			{
				int iBlobSize;
				byte[] ARR_btBlob = blobSource.GetBytes(out iBlobSize);
				SendBytes(ARR_btBlob, iBlobSize);
			}
		}	// IChSessionChannel class ends

		/// <summary>
		/// Runs one remote command over a session channel with an 'exec' request and keeps the run
		/// open until the server sends EOF or the channel is closed. Both SCP directions build on
		/// this.
		/// </summary>
		public class IChExec : IChSessionChannel
		{
			private const string _CONST_strErrorMsg_RunningCommandFailed = "Executing the command line failed.";

			/// <summary>
			/// Completed when the run ends, through EOF, a close from the server or Close on this
			/// side. RunAsync awaits it once the command has been accepted.
			/// </summary>
			private System.Threading.Tasks.TaskCompletionSource<bool> m_TaskCompSrc_ChannelClosed = new System.Threading.Tasks.TaskCompletionSource<bool>();

			public IChExec(IChSSH2 CoreSSH2)
				: base(CoreSSH2)
			{
				m_CoreSSH2 = CoreSSH2;
			}

			/// <summary>
			/// TrySetResult makes repeated calls harmless.
			/// </summary>
			private void SetChannelClosed()
			{
				m_TaskCompSrc_ChannelClosed.TrySetResult(true);
			}

			protected override void OnChannelClose(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
			{
				base.OnChannelClose(CHANNEL_target, btMsgID, PACKET_rcvd);
				SetChannelClosed();
			}

			public override void Close()
			{
				base.Close();
				SetChannelClosed();
			}
	
			/// <summary>
			/// Installs the data, EOF and request-reply callbacks, sends 'exec' with want-reply
			/// set, and waits for the server's answer. When the command is accepted, it can send
			/// ARR_btSendOnRequestOk (SCP download uses one zero byte) and then waits until the run
			/// ends. It then removes the data callback and returns whether the command was
			/// accepted, not how the command finished.
			/// </summary>
			public async System.Threading.Tasks.Task<bool> RunAsync
				(
					byte[] ARR_btCmdLine, int iCmdLineSize, ChannelDataCallback OnChannelDataFunc,
					byte[] ARR_btSendOnRequestOk = null
				)
			{
				bool bCmdAccepted = false;

				m_CHANNEL.LOCAL.OnChannelData = OnChannelDataFunc;
				m_CHANNEL.LOCAL.OnChannelMsg_EOF = new ChannelMsgCallback(OnChannelEOF_EXEC);
				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = new ChannelMsgCallback(OnChannelRequestReply_EXEC);

				// Renews the reply wait so the completed result of the open confirmation is not
				// mistaken for the exec reply.
				this.WaitForChannelReply_INIT();

				// ARR_btCmdLine must already hold its own 4-byte length prefix (see
				// IChCommandLineBlob.Pack), because the core appends request data as raw bytes.
				m_CoreSSH2.ChannelMsg_SendRequest(m_CHANNEL, _CONST_strUrlArg_ExecCommand, true, ARR_btCmdLine, iCmdLineSize);
				if ( await WaitForChannelReply_WaitAsync() )
				{
					bCmdAccepted = true;

					if ( ARR_btSendOnRequestOk != null )
					{
						m_CoreSSH2.ChannelMsg_SendData(m_CHANNEL, ARR_btSendOnRequestOk, 0, ARR_btSendOnRequestOk.Length);
					}

					await m_TaskCompSrc_ChannelClosed.Task;
				}

				m_CHANNEL.LOCAL.OnChannelData = null;

				return (bCmdAccepted);
			}

			/// <summary>
			/// Server EOF means the command's output is complete. It releases the reply wait with
			/// true, marks the run finished and closes the channel from this side.
			/// </summary>
			private void OnChannelEOF_EXEC(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
			{   // Callback for LOCAL.OnChannelMsg_EOF
				WaitForChannelReply_SetResult(true);
				SetChannelClosed();
				CloseChannel();
			}

			/// <summary>
			/// Handles the single reply to the exec request. On success it tags the channel type as
			/// Exec; otherwise it records the failure text, which makes RunAsync return false.
			/// </summary>
			private void OnChannelRequestReply_EXEC(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
			{   // Callback for LOCAL.OnChannelMsg_RequestReply
				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

				if ( btMsgID == SSH_MSG_ChannelRequestSuccess.MsgID )
				{
					m_CHANNEL.SetChannelType(IChChannel.EnumChannelType.Exec);
					WaitForChannelReply_SetResult(true);
				}
				else
				{
					this.ErrorMsg = _CONST_strErrorMsg_RunningCommandFailed;
					WaitForChannelReply_SetResult(false);
				}
			}

			/// <summary>
			/// Builds the exec command line as an SSH string: 4 reserved length bytes, then the
			/// command text and the quoted arguments encoded in the chosen code page.
			/// </summary>
			public class IChCommandLineBlob : IChBlob
			{
				/// <summary>
				/// Add returns false once the value returned by Append reaches this limit; the
				/// argument is appended regardless.
				/// </summary>
				private const int _CONST_iCommandMaxLength = 2048;
				/// <summary>
				/// Set by Reset and cleared by Add, so callers can tell whether any argument was
				/// added after the command start.
				/// </summary>
				public bool IsEmpty { get; protected set; }

				private ValvoVia.Text.CharacterEncoding.CodePage m_enCharCodePage = ValvoVia.Text.CharacterEncoding.CodePage.utf8;

				public IChCommandLineBlob(ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
					: base(256)
				{
					m_enCharCodePage = enCharCodePage;
				}

				/// <summary>
				/// Plain text is encoded unchanged. With bIsFileNameArgs, the argument gets a
				/// leading space and is wrapped in double quotes. Each backslash is doubled, and
				/// each double quote becomes quote, backslash, quote, quote: this closes the quoted
				/// part, adds an escaped quote and reopens it. Example: a"b becomes a space
				/// followed by "a"\""b". A null encoding result becomes an empty array.
				/// </summary>
				protected byte[] GetStringAsBytes(string strSource, bool bIsFileNameArgs = false)
				{
					if ( bIsFileNameArgs )
					{
						string strTemp = string.Empty;
						// Counts how many characters of strSource are already copied into strTemp;
						// each special character flushes the text before it.
						int iStrProcessedTill = 0;
						strTemp += strSource.Substring(0, iStrProcessedTill);

						// Treat backslashes and double quotes as special characters
						for ( int i = 0; i < strSource.Length; i++ )
						{
							if ( strSource[i] == '\\' )
							{
								strTemp += strSource.Substring(iStrProcessedTill, i - iStrProcessedTill);
								strTemp += @"\\";
								iStrProcessedTill = (i + 1);
							}
							else if ( strSource[i] == '"' )
							{
								strTemp += strSource.Substring(iStrProcessedTill, i - iStrProcessedTill);
								strTemp += "\"\\\"\"";
								iStrProcessedTill = (i + 1);
							}
						}

						// Quote the argument
						if ( iStrProcessedTill > 0 )
						{
							if ( iStrProcessedTill < strSource.Length )
							{
								strTemp += strSource.Substring(iStrProcessedTill, strSource.Length - iStrProcessedTill);
							}
							strSource = " \"" + strTemp + "\"";
						}
						else
						{
							strSource = " \"" + strSource + "\"";
						}
					}

					return (UnicodeHelper.StringToMultiByteArray((uint) m_enCharCodePage, strSource) ?? Array.Empty<byte>());
				}

				/// <summary>
				/// Setting the length to 4 keeps the length prefix reserved. The command start is
				/// appended unquoted, and the blob counts as empty until an argument is added.
				/// </summary>
				public void Reset(string strCmdLineStart)
				{
					SetLength(4);
					Append(this.GetStringAsBytes(strCmdLineStart));

					this.IsEmpty = true;
				}

				public bool Add(string strArg)
				{
					this.IsEmpty = false;
					return Append(this.GetStringAsBytes(strArg, true)) < _CONST_iCommandMaxLength;
				}

				/// <summary>
				/// Writes the length prefix as the total length minus 4 and returns the backing
				/// array, which may be longer than iLength. Example: a 30-byte command after Reset
				/// gives iLength 34 and a prefix of 30.
				/// </summary>
				public byte[] Pack(out int iLength)
				{
					iLength = base.m_iLength;

					// Write BLOB size at byte 0:4
					IChPacket.write_UINT32(ref m_ARR_btBlob, 0, (uint) (iLength - sizeof(uint)));
					return m_ARR_btBlob;
				}
			}	// End of IChCommandLineBlob class
		}

		/// <summary>
		/// State and helpers shared by both SCP directions. It reassembles control lines from the
		/// remote scp, turns them into text and arguments, and sends the one-byte OK reply. Replies
		/// from the server start with 0x00 (OK), 0x01 (warning) or 0x02 (error).
		/// </summary>
		public class IChSCP : IChExec
		{
			#region Definitions

			protected const byte _CONST_btReplyCode_OK = 0x00;
			protected const byte _CONST_btReplyCode_WARNING = 0x01;
			protected const byte _CONST_btReplyCode_ERROR = 0x02;

			protected const string _CONST_strErrorMsg_BadCommand = "Unexpected command reply from server.";
			protected const string _CONST_strErrorMsg_FatalErrorFromServer = "Fatal error received.";

			#endregion

			#region Local variables

			/// <summary>
			/// Progress and abort state of the current transfer. It is null after
			/// RemoveFileTransferStatus, and IsAborted then reports false.
			/// </summary>
			protected IChFileTransferStatus m_FileTransferStatus;
			protected bool IsAborted { get { return (m_FileTransferStatus?.IsAborted ?? false); } }

			protected ValvoVia.Text.CharacterEncoding.CodePage m_enCharCodePage = ValvoVia.Text.CharacterEncoding.CodePage.utf8;

			/// <summary>
			/// The remote buffer collects one control line across data callbacks until its newline
			/// arrives, and is cleared after each message is handled. The local buffer is reused
			/// for every outgoing command.
			/// </summary>
			protected IChBlob m_BLOB_RemoteCtrlMsg = new IChBlob(256);
			protected IChBlob m_BLOB_LocalCtrlMsg = new IChBlob(256);

			#endregion

			public IChSCP(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
				: base(CoreSSH2)
			{
				m_CoreSSH2 = CoreSSH2;
				m_enCharCodePage = enCharCodePage;
			}

			public void RemoveFileTransferStatus()
			{
				m_FileTransferStatus = null;
			}

			/// <summary>
			/// Marks the active transfer aborted unless it already is, and picks the message
			/// through the status's EnsureErrorMsg. The first non-empty ErrorMsg recorded is kept.
			/// It then ends the status update and closes the channel. Both the receive callbacks
			/// and the user abort path call this.
			/// </summary>
			public virtual void Abort(string strErrorMsg = null)
			{
				IChFileTransferStatus scpActiveSubEntry = m_FileTransferStatus;
				if ( scpActiveSubEntry != null )
				{
					if ( !scpActiveSubEntry.IsAborted )
					{
						scpActiveSubEntry.Abort(false);
					}

					strErrorMsg = scpActiveSubEntry.EnsureErrorMsg(strErrorMsg);
				}

				if ( string.IsNullOrEmpty(this.ErrorMsg) )
				{
					this.ErrorMsg = strErrorMsg ?? string.Empty;
				}

				scpActiveSubEntry?.EndUpdate(true);
				CloseChannel();
			}

			/// <summary>
			/// Moves bytes from the data block into the control buffer and advances iOffset and
			/// iSize past what it used. A lone 0x00 at the start of an empty buffer is a complete
			/// OK reply. Otherwise it copies up to the first newline, excluding it, and consumes
			/// the newline. With no newline, it stores the whole block and returns false to wait
			/// for more data. Example: "C0644 12 a.txt" plus newline, iSize 15, stores 14 bytes and
			/// leaves iSize 0.
			/// </summary>
			protected bool BuildRemoteCtrlMsg(byte[] ARR_btData, ref int iOffset, ref int iSize)
			{   // Returns true if a complete control message is built. Otherwise returns false.
				if ( (m_BLOB_RemoteCtrlMsg.Length == 0) && (ARR_btData[iOffset] == _CONST_btReplyCode_OK) )
				{
					m_BLOB_RemoteCtrlMsg.Append(ARR_btData, iOffset, 1);
					iOffset ++;
					iSize --;

					return true;
				}

				for ( int i = 0 ; i < iSize ; i ++ )
				{
					if ( ARR_btData[iOffset + i] == '\n')
					{
						this.m_BLOB_RemoteCtrlMsg.Append(ARR_btData, iOffset, i);
						i ++;
						iOffset += i;
						iSize -= i;
						return true;
					}
				}

				this.m_BLOB_RemoteCtrlMsg.Append(ARR_btData, iOffset, iSize);
				return false;
			}

			/// <summary>
			/// Drops the first byte, which is the command letter or reply code, and decodes the
			/// rest. A message of 0 or 1 bytes yields an empty string.
			/// </summary>
			protected string CtrlMsgToString(byte[] ARR_btCtrlMsg, int iCtrlMsgSize)
			{
				if ( iCtrlMsgSize <= 1 )
				{
					return string.Empty;
				}

				return UnicodeHelper.MultiByteArrayToString((uint) m_enCharCodePage, ARR_btCtrlMsg, 1, iCtrlMsgSize - 1);
			}

			/// <summary>
			/// Splits the text after the command letter into ARR_strArgs at single spaces.
			/// Splitting stops when only the last slot is left, so the last argument keeps its
			/// spaces. Example with three slots: "C0644 12 my file.txt" gives "0644", "12" and "my
			/// file.txt". Slots not filled stay null, and an empty message leaves all of them null.
			/// </summary>
			protected void ExtractArgsFromCtrlMsg(byte[] ARR_btCtrlMsg, int iCtrlMsgSize, string[] ARR_strArgs)
			{
				if ( (ARR_strArgs == null) || (ARR_strArgs.Length <= 0) )
				{
					return;
				}

				string strCtrlMsg = CtrlMsgToString(ARR_btCtrlMsg, iCtrlMsgSize);
				int iStartIndex = 0;
				int iArgIndex = 0;

				if ( string.IsNullOrEmpty(strCtrlMsg) )
				{
					return;
				}

				for ( int i = 0 ; i < strCtrlMsg.Length ; i ++ )
				{
					if ( strCtrlMsg[i] == ' ' )
					{
						ARR_strArgs[iArgIndex ++] = strCtrlMsg.Substring(iStartIndex, i - iStartIndex);
						iStartIndex = (i + 1);

						// Leaves the final slot for the remainder, which can contain spaces, such
						// as a file name.
						if ( (iArgIndex + 1) >= ARR_strArgs.Length )
						{
							break;
						}
					}
				}

				if ( iStartIndex < strCtrlMsg.Length )
				{
					ARR_strArgs[iArgIndex] = strCtrlMsg.Substring(iStartIndex);
				}
			}

			/// <summary>
			/// Uses the server's text after the reply byte, or a fixed message when there is none,
			/// and aborts the transfer with it.
			/// </summary>
			protected void ProcessCtrlMsg_FatalError(byte[] ARR_btCtrlMsg, int iCtrlMsgSize)
			{
				string strMsg = CtrlMsgToString(ARR_btCtrlMsg, iCtrlMsgSize);
				if ( string.IsNullOrEmpty(strMsg) )
				{
					strMsg = _CONST_strErrorMsg_FatalErrorFromServer;
				}
				Abort(strMsg);
			}

			/// <summary>
			/// Decodes the buffered control line and skips a leading warning or error byte. Returns
			/// empty when the buffer is empty or nothing follows that byte.
			/// </summary>
			protected string ExtractRemoteErrorMsg()
			{
				int iBlobLength;
				int iArgIndex = 0;
				byte[] ARR_btRemoteCtrlMsg = m_BLOB_RemoteCtrlMsg.GetBytes(out iBlobLength);

				if ( iBlobLength > 0 )
				{
					if ( (ARR_btRemoteCtrlMsg[0] == _CONST_btReplyCode_WARNING) || (ARR_btRemoteCtrlMsg[0] == _CONST_btReplyCode_ERROR) )
					{
						iArgIndex ++;
						iBlobLength --;

						if ( iBlobLength <= 0 )
						{
							return string.Empty;
						}
					}

					return (UnicodeHelper.MultiByteArrayToString((uint) m_enCharCodePage, ARR_btRemoteCtrlMsg, iArgIndex, iBlobLength));
				}

				return string.Empty;
			}

			/// <summary>
			/// Sends a single 0x00 byte, which tells the remote scp that its last message or file
			/// was accepted.
			/// </summary>
			protected void SendReply_OK()
			{
				byte[] ARR_btLocalCtrlMsg = m_BLOB_LocalCtrlMsg.SetLength(1);
				ARR_btLocalCtrlMsg[0] = _CONST_btReplyCode_OK;
				SendBytes(ARR_btLocalCtrlMsg, 1);
			}
		} // IChSCP class ends

		/// <summary>
		/// Receives files and folders by running scp in source mode on the server and following its
		/// control stream. The data callback moves through three states. FEED parses control lines;
		/// PRESAVE marks the file in progress on its first content block; SAVE writes exactly
		/// FileSize bytes and hands any leftover bytes back to FEED.
		/// </summary>
		public class IChSCP_download : IChSCP
		{
			public class IChCommandLineBlob : IChExec.IChCommandLineBlob
			{
				public IChCommandLineBlob(ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
					: base(enCharCodePage)
				{
				}

				/// <summary>
				/// The -r flag recurses, -p preserves times and -f asks the remote scp to send.
				/// Remote paths are added afterwards with Add, which quotes them.
				/// </summary>
				public void Reset()
				{
					this.Reset("scp -r -p -f");
				}
			}	// End of IChCommandLineBlob class

			private string m_strLocalRootFolderAbsPath;

			/// <summary>
			/// The local root folder combined with the status's current relative folder. Throws
			/// when no transfer status is set.
			/// </summary>
			protected string LocalCurrentFolderAbsPath
			{
				get
				{
					ArgumentNullException.ThrowIfNull(m_FileTransferStatus, "m_FileTransferStatus");
					return (Path.Combine(m_strLocalRootFolderAbsPath, m_FileTransferStatus.LocalFolderPath));
				}
			}

			public IChSCP_download
				(
					IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage,
					string strLocalRootFolderAbsPath
				)
				: base(CoreSSH2, enCharCodePage)
			{
				m_strLocalRootFolderAbsPath = strLocalRootFolderAbsPath;
			}

			/// <summary>
			/// Resets the status, opens the channel and runs the packed command. One zero byte goes
			/// out once the exec request is accepted, which lets the remote scp start sending.
			/// RunAsync returns only after the channel ends. If the run was accepted and not
			/// aborted but a file is still marked incomplete, its local stream is closed here. The
			/// return value reports only command acceptance.
			/// </summary>
			public async Task<bool> DownloadAsync(IChCommandLineBlob CmdLineBlob, IChFileTransferStatus FileTransferStatus)
			{
				m_FileTransferStatus = FileTransferStatus;
				m_FileTransferStatus.Reset();
				m_FileTransferStatus.InitUpdate();

				await OpenAsync();

				int  iBlobSize;
				byte[] ARR_btReplyAck_OK = new byte[] { _CONST_btReplyCode_OK };
				byte[] ARR_btCmdLine = CmdLineBlob.Pack(out iBlobSize);

				if ( await RunAsync(ARR_btCmdLine, iBlobSize, this.OnChannelData_FEED, ARR_btReplyAck_OK) )
				{
					if ( !IsAborted && (m_FileTransferStatus?.IsTransferCompleted == false) )
					{
						m_FileTransferStatus.CloseLocalFileStream();
					}

					return (true);
				}

				return (false);
			}

			/// <summary>
			/// Counts control bytes toward the total. It then extracts and handles complete control
			/// lines one at a time until the block is used up, a line is still incomplete, or the
			/// transfer is aborted. Any exception aborts with its base message.
			/// </summary>
			void OnChannelData_FEED(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize)
			{   // Processes control messages; file content is handled by OnChannelData_SAVE
				try
				{
					m_FileTransferStatus.AddToTotalTransferredBytes(iSize);

					while ( iSize > 0 )
					{
						if ( !BuildRemoteCtrlMsg(ARR_btData, ref iOffset, ref iSize) )
						{
							break; // while
						}
						ProcessCtrlMsg();

						if ( IsAborted )
						{
							break; // while
						}
					}	// while ( iSize > 0 ) loop ends
				}
				catch ( Exception eUnknown )
				{
					Abort(eUnknown.GetBaseException().Message);
				}
			}

			void OnChannelData_PRESAVE(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize)
			{   // Called once for the first data block of a file
				// Marks the file in progress once per file, because the callback then switches
				// itself to SAVE for all later blocks.
				m_FileTransferStatus.SetState(IChFileTransferStatusBase.EnumState.InProgress);

				// Reset to next callback
				CHANNEL_target.LOCAL.OnChannelData = OnChannelData_SAVE;

				OnChannelData_SAVE(CHANNEL_target, ARR_btData, iOffset, iSize);
			}

			/// <summary>
			/// Writes no more than the bytes still missing from FileSize, because the remote scp
			/// follows the content with its own status byte, which must not reach the file.
			/// Example: FileSize 10, 8 already written, block of 5. Two bytes are written, the file
			/// completes, and the remaining 3 bytes from offset+2 go to FEED. On completion it ends
			/// the update, switches back to FEED and sends OK.
			/// </summary>
			void OnChannelData_SAVE(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize)
			{
				try
				{
					int iToSave = iSize;
					if ( (m_FileTransferStatus.TransferredBytes + iToSave) > m_FileTransferStatus.FileSize )
					{
						iToSave = (int) (m_FileTransferStatus.FileSize - m_FileTransferStatus.TransferredBytes);
					}
					m_FileTransferStatus.AddToTotalTransferredBytes(iToSave);

					m_FileTransferStatus.LocalFileStream.Write(ARR_btData, iOffset, iToSave);
					m_FileTransferStatus.TransferredBytes += iToSave;

					// Completion depends on the byte count alone, so a file whose content arrives
					// over many blocks completes on the block that reaches FileSize.
					if ( m_FileTransferStatus.TransferredBytes >= m_FileTransferStatus.FileSize )
					{
						m_FileTransferStatus.EndUpdate(this.CanTransferData);

						iSize -= iToSave;
						if ( iSize > 0 )
						{
							// Feed the remainder data to OnChannelData_FEED
							iOffset += iToSave;
							OnChannelData_FEED(CHANNEL_target, ARR_btData, iOffset, iSize);
						}

						// Reset to next callback
						CHANNEL_target.LOCAL.OnChannelData = OnChannelData_FEED;
						// The OK after the file body confirms the file to the server and lets it
						// send its next message.
						SendReply_OK();
					}
				}
				catch ( Exception eUnknown )
				{
					// NullReferenceException may come from INVALID m_FileTransferStatus?.FileName
					// It won't occur in most cases, so we hide its message here by direction sending empty string
					Abort( (eUnknown is NullReferenceException) ? null : eUnknown.GetBaseException().Message );
				}
			}

			/*
				Control messages from the server:
					"T" + "<Unix timestamp>" + " 0 " + "<Unix timestamp>" + " 0\n"		[Timestamp to change to]
					"C0644 " + "<file size>" + " " + "<file name>" + "\n"					[Copy Command]
					"D0755 0 " + "<folder name>" + "\n"										[Create Directory Command]
					"E\n"																	[End Directory Command]

				Control Code (result code) from the server:
					NUL (0x00)																[Reply OK]
					SOH (0x01) + error String + LF (0x0A)									[Reply Warning]
					STX (0x02) + error String + LF (0x0A)									[Reply Error]
			*/

			private void ProcessCtrlMsg()
			{
				// Dispatches on the first byte of the completed control line, then clears the
				// buffer for the next one. An OK after a completed file resets the status but
				// keeps it flagged complete. Warnings and errors abort with the server's text. C,
				// D, E and T handle a file, a directory entry, a directory exit and file times;
				// any other first byte aborts.
				int  iBlobSize;
				byte[] ARR_btRemoteCtrlMsg = m_BLOB_RemoteCtrlMsg.GetBytes(out iBlobSize);

				switch ( ARR_btRemoteCtrlMsg[0] )
				{
					case _CONST_btReplyCode_OK :
					{
						if ( m_FileTransferStatus?.IsTransferCompleted == true )
						{
							m_FileTransferStatus.Reset();
							m_FileTransferStatus.IsTransferCompleted = true;	// The server's OK ends the completed file; nothing is left in transfer
						}
					}
					break;

					case _CONST_btReplyCode_WARNING : case _CONST_btReplyCode_ERROR :
					{
						ProcessCtrlMsg_FatalError(ARR_btRemoteCtrlMsg, iBlobSize);
					}
					break;

					case (byte) 'C' :
					{
						ProcessCtrlMsg_CreateFile(ARR_btRemoteCtrlMsg, iBlobSize);
					}
					break;

					case (byte) 'D' :
					{
						ProcessCtrlMsg_EnterDir(ARR_btRemoteCtrlMsg, iBlobSize);
					}
					break;

					case (byte) 'E' :
					{
						ProcessCtrlMsg_ExitDir();
					}
					break;

					case (byte) 'T' :
					{
						ProcessCtrlMsg_SetFileTime(ARR_btRemoteCtrlMsg, iBlobSize);
					}
					break;

					default :
					{
						Abort(_CONST_strErrorMsg_BadCommand);
					}
					break;
				}	// End of switch ( ARR_btRemoteCtrlMsg[0] )

				// Reset control message buffer
				m_BLOB_RemoteCtrlMsg.SetLength(0);
			}

			/// <summary>
			/// Expects C&lt;mode&gt; &lt;size&gt; &lt;name&gt;. A missing, unparsable or negative
			/// size aborts. Otherwise it prepares the local file under the current folder, routes
			/// the next data block to PRESAVE, and sends OK so the server starts sending the
			/// content.
			/// </summary>
			void ProcessCtrlMsg_CreateFile(byte[] ARR_btCtrlMsg, int iCtrlMsgSize)
			{
				long iFileSize;
				string[] ARR_strArgs = new string[3];
				ExtractArgsFromCtrlMsg(ARR_btCtrlMsg, iCtrlMsgSize, ARR_strArgs);

				if ( string.IsNullOrEmpty(ARR_strArgs[1]) ||
					 (long.TryParse(ARR_strArgs[1], out iFileSize) == false) || (iFileSize < 0) )
				{
					Abort(_CONST_strErrorMsg_BadCommand);
					return;
				}

				m_FileTransferStatus.Init_DOWNLOAD(ARR_strArgs[2], iFileSize, LocalCurrentFolderAbsPath);
				m_FileTransferStatus.InitUpdate();
				this.m_CHANNEL.LOCAL.OnChannelData = OnChannelData_PRESAVE;	// Callback for next data block
				SendReply_OK();
			}

			/// <summary>
			/// Expects D&lt;mode&gt; 0 &lt;name&gt;. It enters the named folder in the status,
			/// creates it locally (Directory.CreateDirectory does not fail when the folder exists)
			/// and acknowledges.
			/// </summary>
			void ProcessCtrlMsg_EnterDir(byte[] ARR_btCtrlMsg, int iCtrlMsgSize)
			{
				string[] ARR_strArgs = new string[3];
				ExtractArgsFromCtrlMsg(ARR_btCtrlMsg, iCtrlMsgSize, ARR_strArgs);

				m_FileTransferStatus.EnterFolder(ARR_strArgs[2], m_strLocalRootFolderAbsPath);

				Directory.CreateDirectory(LocalCurrentFolderAbsPath);

				SendReply_OK();
			}

			/// <summary>
			/// E leaves the current folder. The status is told whether the channel can still carry
			/// data, and then the server is acknowledged.
			/// </summary>
			void ProcessCtrlMsg_ExitDir()
			{
				m_FileTransferStatus?.ExitFolder(CanTransferData);

				SendReply_OK();
			}

			/// <summary>
			/// Expects T&lt;mtime&gt; 0 &lt;atime&gt; 0. Only the first number is used, as the
			/// modified time in Unix seconds, and an unparsable value is skipped rather than
			/// aborting. Example: "T100 0 200 0" sets the time to 100 seconds after the epoch. OK
			/// is sent in either case.
			/// </summary>
			void ProcessCtrlMsg_SetFileTime(byte[] ARR_btCtrlMsg, int iCtrlMsgSize)
			{
				long iTimestamp;
				string[] ARR_strArgs = new string[4];
				ExtractArgsFromCtrlMsg(ARR_btCtrlMsg, iCtrlMsgSize, ARR_strArgs);

				// Argument 0: modified time
				if ( (string.IsNullOrEmpty(ARR_strArgs[0]) == false) &&
					 (long.TryParse(ARR_strArgs[0], out iTimestamp) == true) )
				{
					m_FileTransferStatus.FileModifiedTime = DateTimeOffset.FromUnixTimeSeconds(iTimestamp);
				}

				SendReply_OK();
			}
		}	// IChSCP_download class ends

		/// <summary>
		/// Sends files and folders by running scp in sink mode on the server. A worker thread runs
		/// UploadLoop, which writes control lines and content and blocks on an auto-reset event
		/// between steps. The data callback sets that event for each OK from the server and aborts
		/// on anything else.
		/// </summary>
		public class IChSCP_upload : IChSCP
		{
			public class IChCommandLineBlob : IChExec.IChCommandLineBlob
			{
				public IChCommandLineBlob(ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
					: base(enCharCodePage)
				{
				}

				/// <summary>
				/// Builds "scp -r -p -t". When a target folder is given, it adds " -d" and the
				/// quoted folder with trailing slashes removed. IsEmpty is cleared even without a
				/// folder, so the command counts as complete.
				/// </summary>
				public static IChCommandLineBlob Create(ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage, string strRemoteRootFolderPath)
				{
					IChCommandLineBlob BOUNDR_commandLine = new IChCommandLineBlob(enCharCodePage);
					BOUNDR_commandLine.Reset("scp -r -p -t");

					if ( string.IsNullOrEmpty(strRemoteRootFolderPath) == false )
					{
						BOUNDR_commandLine.Append(BOUNDR_commandLine.GetStringAsBytes(" -d"));
						BOUNDR_commandLine.Add(strRemoteRootFolderPath.TrimEnd('/'));
					}
					BOUNDR_commandLine.IsEmpty = false;

					return (BOUNDR_commandLine);
				}
			}	// End of IChCommandLineBlob class

			/// <summary>
			/// True while file content is being streamed. The server is expected to stay silent
			/// then, so any data received during that time is treated as an error reply.
			/// </summary>
			private bool m_bIsUploadingFile;

			/// <summary>
			/// 128 KiB read buffer for file content. Each read is sent as channel data, which the
			/// core splits into packets.
			/// </summary>
			private byte[] m_ARR_btRead = new byte[128*1024];
			private byte[] m_ARR_btCmdEnd = new byte[] { (byte) '\n' };

			/// <summary>
			/// Set once for each OK from the server. Abort and Close replace it with null and
			/// dispose it, so UploadLoop stops waiting.
			/// </summary>
			private AutoResetEvent m_EVENT_GotReplyOk = new AutoResetEvent(false);

			public IChSCP_upload(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
				: base(CoreSSH2, enCharCodePage)
			{
			}

			/// <summary>
			/// Opens the channel, starts UploadLoop on the thread pool, then runs the scp command.
			/// RunAsync completes only when the channel ends. The loop begins by waiting for the
			/// server's first OK, which can only come once the command runs. The result is the
			/// command acceptance, returned after the loop task has finished.
			/// </summary>
			public async Task<bool> UploadAsync(string strRemoteRootFolderPath, System.Collections.IList FileTransferItemList, IChFileTransferStatus FileTransferStatus)
			{
				m_FileTransferStatus = FileTransferStatus;
				m_FileTransferStatus.Reset();
				m_FileTransferStatus.InitUpdate();

				await OpenAsync();

				IChCommandLineBlob BOUNDR_commandLine = IChCommandLineBlob.Create(m_enCharCodePage, strRemoteRootFolderPath);

				Task taskUpload = Task.Run(
					() =>
					{
						UploadLoop(FileTransferItemList);
					}
				);

				int  iBlobSize;
				var bRet = await RunAsync(BOUNDR_commandLine.Pack(out iBlobSize), iBlobSize, this.OnChannelData_FEED);
				await taskUpload;

				return (bRet);
			}

			/// <summary>
			/// While content is streaming, any incoming data aborts; if it forms a complete warning
			/// or error line, that line's text is used. Otherwise a complete control line must use
			/// up the whole block, and leftover bytes abort. An OK releases UploadLoop, and warning
			/// or error replies abort with the server's text.
			/// </summary>
			private void OnChannelData_FEED(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize)
			{
				try
				{
					if ( m_bIsUploadingFile )
					{
						string strErrorMsg = null;
						if ( (ARR_btData[iOffset] != _CONST_btReplyCode_OK) &&
							 (BuildRemoteCtrlMsg(ARR_btData, ref iOffset, ref iSize) == true) )
						{
							strErrorMsg = ExtractRemoteErrorMsg();
						}

						Abort( !string.IsNullOrEmpty(strErrorMsg) ? strErrorMsg : _CONST_strErrorMsg_BadCommand );
						return;
					}

					if ( BuildRemoteCtrlMsg(ARR_btData, ref iOffset, ref iSize) == false )
					{
						return;
					}

					// Only one reply per block is expected, because this side sends one command
					// and then waits for its single reply.
					if ( iSize != 0 )
					{
						Abort(_CONST_strErrorMsg_BadCommand);
						return;
					}

					int  iBlobSize;
					byte[] ARR_btRemoteCtrlMsg = m_BLOB_RemoteCtrlMsg.GetBytes(out iBlobSize);

					switch ( ARR_btRemoteCtrlMsg[0] )
					{
						case _CONST_btReplyCode_OK :
						{
							ReplyOk_SET();
						}
						break;

						case _CONST_btReplyCode_WARNING : case _CONST_btReplyCode_ERROR :
						{
							ProcessCtrlMsg_FatalError(ARR_btRemoteCtrlMsg, iBlobSize);
						}
						break;

						default :
						{
							Abort(_CONST_strErrorMsg_BadCommand);
							return;
						}
					}	// End of switch ( ARR_btRemoteCtrlMsg[0] )
 
					// Reset control message buffer
					m_BLOB_RemoteCtrlMsg.SetLength(0);
				}
				catch ( Exception eUnknown )
				{
					Abort(eUnknown.GetBaseException().Message);
				}
			}

			/// <summary>
			/// After the base abort, disposes the reply event, so a blocked UploadLoop wakes and
			/// sees the abort.
			/// </summary>
			public override void Abort(string strErrorMsg)
			{
				base.Abort(strErrorMsg);
				ReplyOk_SET(true);
			}

			/// <summary>
			/// Blocks the upload thread until the next OK. Returns false when the transfer was
			/// aborted or the event was disposed, before or during the wait, so callers stop
			/// sending.
			/// </summary>
			private bool ReplyOk_WAIT()
			{
				AutoResetEvent EVENT_GotReplyOk = m_EVENT_GotReplyOk;
				if ( (EVENT_GotReplyOk != null) && !IsAborted )
				{
					EVENT_GotReplyOk.WaitOne();
				}

				return ((m_EVENT_GotReplyOk != null) && !IsAborted);
			}

			/// <summary>
			/// Without bDispose, releases one waiter. With it, the field is cleared first so later
			/// waits return at once, the event is set to release a current waiter, and then it is
			/// disposed; a second dispose call finds null and returns.
			/// </summary>
			private void ReplyOk_SET(bool bDispose = false)
			{
				AutoResetEvent EVENT_GotReplyOk = m_EVENT_GotReplyOk;
				if ( EVENT_GotReplyOk == null )
				{
					return;
				}

				if ( !bDispose )
				{
					EVENT_GotReplyOk.Set();
				}
				else
				{
					m_EVENT_GotReplyOk = null;

					// Set WaitOne() no longer wait
					EVENT_GotReplyOk.Set();

					EVENT_GotReplyOk.Dispose();
				}
			}

			/// <summary>
			/// Runs on the worker thread. It waits for the server's first OK, then uploads each
			/// item as a folder or a file and stops at the first failure. Any exception aborts with
			/// its base message. The channel is closed at the end on every path through this
			/// method, which also ends RunAsync.
			/// </summary>
			private void UploadLoop(System.Collections.IList FileTransferItemList)
			{
				try
				{
					if ( ReplyOk_WAIT() )
					{
						foreach ( IChFileTransferItem FileTransferItem in FileTransferItemList )
						{
							if ( FileTransferItem.IsFolder )
							{
								if ( !UploadFolder(FileTransferItem.LocalAbsPath) )
								{
									break;
								}
							}
							else
							{
								if ( !UploadFile(FileTransferItem.LocalAbsPath) )
								{
									break;
								}
							}
						}	// End of foreach ( FileTransferItem )
					}
				}
				catch ( Exception eUnknown )
				{
					Abort(eUnknown.GetBaseException().Message);
				}

				Close();
			}

			/// <summary>
			/// The base chain closes the channel and completes the run wait that RunAsync is
			/// blocked on.
			/// </summary>
			public override void Close()
			{
				base.Close();
				ReplyOk_SET(true);		// Set WaitOne() no longer wait
			}

			/// <summary>
			/// Streams the file. On success it sends the trailing zero byte that ends the file and
			/// waits for the server's OK, which becomes the result. The streaming flag and the
			/// speed are reset in every case, and the status update ends with whether the channel
			/// is still usable.
			/// </summary>
			private bool UploadFile(string strLocalFileAbsPath)
			{
				bool bRet = false;
				bool bSendFileContentOk = SendFileContent(strLocalFileAbsPath);

				m_bIsUploadingFile = false;
				m_FileTransferStatus.SetTransferSpeedToZero();	// Must set zero speed here so we can see the end UI status

				if ( bSendFileContentOk )
				{
					m_FileTransferStatus.SetState(IChFileTransferStatusBase.EnumState.Cleanup);

					// Tell remote server to move the last copied file
					SendReply_OK();
					bRet = ReplyOk_WAIT();
				}

				m_FileTransferStatus.EndUpdate(this.CanTransferData);

				return (bRet);
			}

			/// <summary>
			/// Sends T with the file time (or the current time if none) and then C with size and
			/// name, waiting for OK after each. It then streams the content in 128 KiB reads. A
			/// missing local stream or a refused T closes the local stream and fails. Abort and
			/// channel state are checked before each read, so no data is sent once the channel is
			/// gone.
			/// </summary>
			private bool SendFileContent(string strLocalFileAbsPath)
			{
				m_FileTransferStatus.Init_UPLOAD(strLocalFileAbsPath);
				m_FileTransferStatus.InitUpdate();

				int iSize;
				var file = m_FileTransferStatus.LocalFileStream;

				if ( (file == null) || !SendCommand_T((m_FileTransferStatus.FileModifiedTime ?? DateTimeOffset.Now)) )
				{
					m_FileTransferStatus.CloseLocalFileStream();
					return false;
				}

				if ( !SendCommand_C(m_FileTransferStatus.FileName, m_FileTransferStatus.FileSize) )
				{
					return false;
				}

				m_FileTransferStatus.SetState(IChFileTransferStatusBase.EnumState.InProgress);

				// An empty file sends no content, so the streaming flag stays off.
				m_bIsUploadingFile = (file.Length > 0);
				while ( file.Position < file.Length )
				{
					// Fail if user aborted / the file maybe corrupted / the channel is closed from remote side
					// We MUST check channel status BEFORE sending any data
					if ( this.IsAborted || !this.CanTransferData || this.IsChannelClosed() )
					{
						return false;
					}
					iSize = file.Read(m_ARR_btRead, 0, m_ARR_btRead.Length);
					SendBytes(m_ARR_btRead, iSize);

					m_FileTransferStatus.TransferredBytes += iSize;
					m_FileTransferStatus.AddToTotalTransferredBytes(iSize);
				}

				return true;
			}

			/// <summary>
			/// CloseChannel and the end of RunAsync both clear the data callback. A null callback,
			/// or no channel at all, means the channel can no longer carry the upload.
			/// </summary>
			private bool IsChannelClosed()
			{
				return (this.m_CHANNEL?.LOCAL.OnChannelData == null);
			}

			/// <summary>
			/// Sends C0644 &lt;size&gt; &lt;name&gt; plus a newline: the prefix is ASCII and the
			/// name uses the session code page. Example: size 12 and a.txt give "C0644 12 a.txt".
			/// Then waits for OK.
			/// </summary>
			private bool SendCommand_C(string strFileName, long iFileSize)
			{
				string strCmd = "C0644 " + iFileSize.ToString() + " ";

				m_BLOB_LocalCtrlMsg.SetLength(0);
				m_BLOB_LocalCtrlMsg.Append(ByteUtil.StringToAsciiByteArray(strCmd));
				m_BLOB_LocalCtrlMsg.Append(UnicodeHelper.StringToMultiByteArray((uint) m_enCharCodePage, strFileName));
				m_BLOB_LocalCtrlMsg.Append(this.m_ARR_btCmdEnd);

				SendBlob(m_BLOB_LocalCtrlMsg);

				return ReplyOk_WAIT();
			}

			/// <summary>
			/// Sends T&lt;t&gt; 0 &lt;t&gt; 0 plus a newline, using the same Unix time for
			/// modification and access, then waits for OK.
			/// </summary>
			private bool SendCommand_T(DateTimeOffset DateModified)
			{
				long iTimestamp = SharedUtil.ToUnixPosixTime(DateModified);
				string strCmd = string.Format("T{0} 0 {1} 0", iTimestamp, iTimestamp);

				m_BLOB_LocalCtrlMsg.SetLength(0);
				m_BLOB_LocalCtrlMsg.Append(ByteUtil.StringToAsciiByteArray(strCmd));
				m_BLOB_LocalCtrlMsg.Append(this.m_ARR_btCmdEnd);

				SendBlob(m_BLOB_LocalCtrlMsg);

				return ReplyOk_WAIT();
			}

			/// <summary>
			/// Enters the folder in the status and sends D. Once that is accepted, it uploads the
			/// entries in enumeration order. Hidden entries are skipped, folders recurse, and files
			/// are uploaded only when they carry ReadOnly, Archive or Normal. Any failure returns
			/// at once without sending E; otherwise the folder is left in the status and E is sent
			/// and acknowledged.
			/// </summary>
			private bool UploadFolder(string strLocalFolderAbsPath)
			{
				string strLocalParentFolderAbsPath;
				string strFolderName;
				SharedUtil.SplitLastPathItem(strLocalFolderAbsPath, out strLocalParentFolderAbsPath, out strFolderName);

				m_FileTransferStatus.EnterFolder(strFolderName, strLocalParentFolderAbsPath);

				if ( !SendCommand_D(strFolderName) )
				{
					return (false);
				}

				IEnumerable<string> LIST_SubFolderAbsPath = Directory.EnumerateFileSystemEntries(strLocalFolderAbsPath);
				FileAttributes fileAttrs;
				foreach ( string strSubPathAbsPath in LIST_SubFolderAbsPath )
				{
					fileAttrs = File.GetAttributes(strSubPathAbsPath);

					if ( (fileAttrs & FileAttributes.Hidden) != 0 )
					{
						continue;
					}

					if ( (fileAttrs & FileAttributes.Directory) != 0 )
					{
						if ( !UploadFolder(strSubPathAbsPath) )
						{
							return (false);
						}
					}
					else if ( (fileAttrs & (FileAttributes.ReadOnly | FileAttributes.Archive | FileAttributes.Normal)) != 0 )
					{
						if ( !UploadFile(strSubPathAbsPath) )
						{
							return (false);
						}
					}
				}	// End of foreach ( strSubPathAbsPath )

				m_FileTransferStatus.ExitFolder(this.CanTransferData);
				return (SendCommand_E());
			}

			/// <summary>
			/// Sends D0755 0 &lt;name&gt; plus a newline, then waits for OK.
			/// </summary>
			private bool SendCommand_D(string strFolderName)
			{
				string strCmd = "D0755 0 ";

				m_BLOB_LocalCtrlMsg.SetLength(0);
				m_BLOB_LocalCtrlMsg.Append(ByteUtil.StringToAsciiByteArray(strCmd));
				m_BLOB_LocalCtrlMsg.Append(UnicodeHelper.StringToMultiByteArray((uint) m_enCharCodePage, strFolderName));
				m_BLOB_LocalCtrlMsg.Append(this.m_ARR_btCmdEnd);

				SendBlob(m_BLOB_LocalCtrlMsg);

				return ReplyOk_WAIT();
			}

			/// <summary>
			/// Sends E plus a newline, which returns the remote scp to the parent folder, then
			/// waits for OK.
			/// </summary>
			private bool SendCommand_E()
			{
				string strCmd = "E";

				m_BLOB_LocalCtrlMsg.SetLength(0);
				m_BLOB_LocalCtrlMsg.Append(ByteUtil.StringToAsciiByteArray(strCmd));
				m_BLOB_LocalCtrlMsg.Append(this.m_ARR_btCmdEnd);

				SendBlob(m_BLOB_LocalCtrlMsg);

				return ReplyOk_WAIT();
			}
		}	// IChSCP_upload class ends
		/// <summary>
		/// SFTP client over an 'sftp' subsystem channel. Each command is built in IChDataBuffer
		/// under a monitor on this object. By default the sending thread waits inside that lock
		/// until the receive callback stores the reply in IChReply, so commands from different
		/// threads run one after another. File reads and writes can be pipelined instead, with the
		/// transfer status checking that reply ids arrive in order.
		/// </summary>
		public class IChSFTP : IChSessionChannel
		{
			#region Definitions
			private const string _CONST_strErrorMsg_UnsupportedVersion = "Unsupported SFTP version error.";

			/// <summary>
			/// Block size for each READ and WRITE request. OnReplyPayload_WRITE also counts the
			/// upload size as the progress made by each write reply.
			/// </summary>
			private const int _CONST_iDownloadReadSize = 16 * 1024;
			private const int _CONST_iUploadReadSize = 16 * 1024;

			/// <summary>
			/// SFTP packet type codes. SSH_FXP_UNKNOWN (0) is what SendMsgID reports when no type
			/// byte has been written, and replies while it is set are ignored.
			/// </summary>
			private const byte SSH_FXP_UNKNOWN = 0;
			private const byte SSH_FXP_INIT = 1;
			private const byte SSH_FXP_VERSION = 2;
			private const byte SSH_FXP_OPEN = 3;
			private const byte SSH_FXP_CLOSE = 4;
			private const byte SSH_FXP_READ = 5;
			private const byte SSH_FXP_WRITE = 6;
			private const byte SSH_FXP_LSTAT = 7;
			private const byte SSH_FXP_SETSTAT = 9;
			private const byte SSH_FXP_OPENDIR = 11;
			private const byte SSH_FXP_READDIR = 12;
			private const byte SSH_FXP_MKDIR = 14;
			private const byte SSH_FXP_REALPATH = 16;
			private const byte SSH_FXP_STAT = 17;
			private const byte SSH_FXP_READLINK = 19;
			private const byte SSH_FXP_STATUS = 101;
			private const byte SSH_FXP_HANDLE = 102;
			private const byte SSH_FXP_DATA = 103;
			private const byte SSH_FXP_NAME = 104;
			private const byte SSH_FXP_ATTRS = 105;

			/// <summary>
			/// Open flags, attribute presence flags and status codes, as carried in SFTP packets.
			/// </summary>
			private const uint SSH_FXF_READ = 0x00000001;
			private const uint SSH_FXF_WRITE = 0x00000002;
			private const uint SSH_FXF_CREAT = 0x00000008;

			private const uint SSH_FILEXFER_ATTR_SIZE = 0x00000001;
			private const uint SSH_FILEXFER_ATTR_UIDGID = 0x00000002;
			private const uint SSH_FILEXFER_ATTR_PERMISSIONS = 0x00000004;
			private const uint SSH_FILEXFER_ATTR_ACMODTIME = 0x00000008;
			private const uint SSH_FILEXFER_ATTR_EXTENDED = 0x80000000;

			private const uint SSH_FX_OK = 0;
			private const uint SSH_FX_EOF = 1;
			private const uint SSH_FX_NoSuchFile = 2;
			private const uint SSH_FX_PermissionDenied = 3;
			private const uint SSH_FX_FAILURE = 4;
			private const uint SSH_FX_BadMessage = 5;
			private const uint SSH_FX_OP_UNSUPPORTED = 8;

			#endregion

			#region Local Variables

			private ValvoVia.Text.CharacterEncoding.CodePage m_enCharCodePage = ValvoVia.Text.CharacterEncoding.CodePage.utf8;

			/// <summary>
			/// Builds outgoing packets and reassembles incoming packets that span several channel
			/// data blocks.
			/// </summary>
			private IChDataBuffer m_DataBuffer;
			/// <summary>
			/// State of the request in flight: sent type and id, status, error text, and the object
			/// a parser should fill.
			/// </summary>
			private IChReply m_REPLY = new IChReply();

			/// <summary>
			/// Incoming packet handler: ProcessReplyPayload_INIT until the server's version is
			/// accepted, then ProcessReplyPayload_NORMAL.
			/// </summary>
			private IChDataBuffer.ProcessReplyPayloadCallback m_FUNC_ProcessReplyPayload;

			/// <summary>
			/// Last request id issued. It is incremented before use, so the first request gets id
			/// 1.
			/// </summary>
			private uint m_uNextSendReqID;
			/// <summary>
			/// Handle from the last OPEN or OPENDIR reply, reused by READ, WRITE, READDIR and
			/// CLOSE. m_bIsValidHandle is cleared when CLOSE is sent.
			/// </summary>
			private byte[] m_ARR_btHandle;
			private bool m_bIsValidHandle;

			private IChSftpFileTransferStatus m_FileTransferStatus;
			#endregion

			/// <summary>
			/// Reports the error text of the last reply only when its status is not OK, so a later
			/// successful command hides an earlier failure.
			/// </summary>
			public override string ErrorMsg
			{
				get
				{
					if ( m_REPLY.StatusCode != SSH_FX_OK )
					{
						return (m_REPLY.ErrorMsg);
					}

					return (string.Empty);
				}
			}

			public IChSFTP(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
				: base(CoreSSH2)
			{
				m_enCharCodePage = enCharCodePage;
				m_DataBuffer = new IChDataBuffer(this);
			}

			public void RemoveFileTransferStatus()
			{
				m_FileTransferStatus = null;
			}

			/// <summary>
			/// Keeps a message already recorded, such as the unsupported-version text, and
			/// otherwise records a generic failure that the ErrorMsg override then exposes.
			/// </summary>
			protected override void OnSessionChannelOpenFailed()
			{
				if ( string.IsNullOrEmpty(this.m_REPLY.ErrorMsg) )
				{
					this.m_REPLY.SetReply(SSH_FX_FAILURE, _CONST_strErrorMsg_OpeningChannelFailed);
				}
			}

			protected override void CloseChannel()
			{
				CloseChannel(null);
			}

			/// <summary>
			/// Closes the channel and then completes the reply wait, so a thread blocked in
			/// SendPacket resumes. With a status code the reply is marked with it; with null the
			/// previous status and message stay.
			/// </summary>
			private void CloseChannel(uint? uStatusCode)
			{
				base.CloseChannel();
				m_REPLY.SetReply(uStatusCode);
			}

			/// <summary>
			/// Requests the 'sftp' subsystem with want-reply set and the name as an SSH string. It
			/// returns the wait that the version check later completes, so the open finishes only
			/// after both the subsystem reply and the VERSION packet.
			/// </summary>
			protected override Task<bool> OnSessionChannelOpenedAsync()
			{
				byte[] ARR_btPayload = Array.Empty<byte>();
				int iOffset = 0;

				iOffset += IChPacket.write_STRING(ref ARR_btPayload, iOffset, ByteUtil.StringToAsciiByteArray("sftp"));

				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = OnChannelRequestReply_SFTP;
				WaitForChannelReply_INIT();

				m_FUNC_ProcessReplyPayload = ProcessReplyPayload_INIT;
				m_CoreSSH2.ChannelMsg_SendRequest(m_CHANNEL, "subsystem", true, ARR_btPayload);

				return (WaitForChannelReply_WaitAsync());
			}

			/// <summary>
			/// On success the channel starts delivering SFTP packets to OnChannelData_SFTP and INIT
			/// is sent; the open wait stays pending until ProcessReplyPayload_INIT answers. A
			/// refusal ends the open wait with false.
			/// </summary>
			private void OnChannelRequestReply_SFTP(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
			{   // Callback for LOCAL.OnChannelMsg_RequestReply
				// Reset to next callback
				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

				if ( btMsgID == SSH_MSG_ChannelRequestSuccess.MsgID )
				{
					m_CHANNEL.SetChannelType(IChChannel.EnumChannelType.SftpSubsystem);
					m_CHANNEL.LOCAL.OnChannelData = OnChannelData_SFTP;
					StartVersionCheck();
				}
				else
				{
					WaitForChannelReply_SetResult(btMsgID == SSH_MSG_ChannelRequestSuccess.MsgID);
				}
			}

			/// <summary>
			/// Splits channel data into SFTP packets, each a 4-byte length, a type byte and a body.
			/// A partly buffered packet is completed first. Complete packets inside the block are
			/// handled in place without copying, and a trailing partial packet is buffered. A
			/// length of 0 or above MAX_PAYLOAD_SIZE closes the channel with a bad-message status;
			/// any exception closes it as well.
			/// </summary>
			private void OnChannelData_SFTP(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize)
			{
				try
				{
					int iSaved;
					while ( iSize > 0 )
					{
						if ( m_DataBuffer.HasRcvdData )
						{
							iSaved = m_DataBuffer.SaveRcvdData(ARR_btData, iOffset, iSize, m_FUNC_ProcessReplyPayload);
							if ( iSaved < 0 )
							{
								CloseChannel(SSH_FX_BadMessage);
								break;
							}
							else
							{
								iSize -= iSaved;
								iOffset += iSaved;
								continue;
							}
						}

						if ( iSize < sizeof(uint) )
						{
							m_DataBuffer.SaveRcvdData(ARR_btData, iOffset, iSize);
							break;
						}

						// Example: the bytes 00 00 00 05 66 followed by 4 more give length 5, so
						// the packet needs 9 bytes. With iSize 9, type 0x66 and a 4-byte body are
						// handled, and offset and size move on by 9.
						iSaved = (int) IChDataBuffer.read_UINT32(ARR_btData, iOffset, iSize);
						if ( (iSaved <= 0) || (iSaved > SFTPConst.MAX_PAYLOAD_SIZE) )
						{
							CloseChannel(SSH_FX_BadMessage);
							break;
						}

						if ( (iSaved + sizeof(uint)) > iSize )
						{
							m_DataBuffer.SaveRcvdData(ARR_btData, iOffset, iSize);
							break;
						}

						byte btMsgID = ARR_btData[iOffset + sizeof(uint)];
						m_FUNC_ProcessReplyPayload.Invoke(btMsgID, ARR_btData, iOffset + sizeof(uint) + sizeof(byte), (iSaved - 1));

						iSaved += sizeof(uint);
						iOffset += iSaved;
						iSize -= iSaved;
					}
				}
				catch
				{
					CloseChannel();
				}
			}

			/// <summary>
			/// Accepts any server version of 3 or higher and switches to normal reply handling. A
			/// lower version, or any packet other than VERSION, fails the open wait with a recorded
			/// status.
			/// </summary>
			private void ProcessReplyPayload_INIT(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{   // SFTP version check
				if ( btMsgID == SSH_FXP_VERSION )
				{
					if ( IChDataBuffer.read_UINT32(ARR_btPayload, iOffset, iSize) >= 3 )
					{
						m_FUNC_ProcessReplyPayload = ProcessReplyPayload_NORMAL;
						WaitForChannelReply_SetResult(true);
					}
					else
					{
						this.m_REPLY.SetReply(SSH_FX_FAILURE, _CONST_strErrorMsg_UnsupportedVersion);
						WaitForChannelReply_SetResult(false);
					}
				}
				else
				{
					this.m_REPLY.SetReply(SSH_FX_BadMessage);
					WaitForChannelReply_SetResult(false);
				}
			}

			/// <summary>
			/// Dispatches on the type of the request that was sent, not on the reply's type,
			/// because each request type accepts its own set of reply types. Each handler then
			/// checks the reply type itself.
			/// </summary>
			private void ProcessReplyPayload_NORMAL(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				switch ( this.m_REPLY.SentMsgID )
				{
					case SSH_FXP_OPEN : case SSH_FXP_OPENDIR :
					{
						OnReplyPayload_OPENDIR(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_READDIR : case SSH_FXP_READLINK : case SSH_FXP_REALPATH :
					{
						OnReplyPayload_READDIR(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_LSTAT : case SSH_FXP_STAT : case SSH_FXP_SETSTAT :
					{
						OnReplyPayload_STAT(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_CLOSE : case SSH_FXP_MKDIR :
					{
						OnReplyPayload_STATUS(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_READ :
					{
						OnReplyPayload_READ(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_WRITE :
					{
						OnReplyPayload_WRITE(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_UNKNOWN :
					break;

					default :
					{
						OnReplyPayload_UNKNOWN(btMsgID, ARR_btPayload, iOffset, iSize);
					}
					break;
				}	// End of switch ( m_REPLY.SentMsgID )
			}

			/// <summary>
			/// Increments with wraparound and skips 0, so 0xFFFFFFFF is followed by 1.
			/// ConfirmRcvdReqID uses the same rule to predict the next id.
			/// </summary>
			protected static uint GetNextSendReqID(uint uCurrentSendReqID)
			{
				uCurrentSendReqID ++;

				if ( uCurrentSendReqID == 0 )
				{
					uCurrentSendReqID ++;
				}

				return (uCurrentSendReqID);
			}

			private uint GetNextSendReqID()
			{
				m_uNextSendReqID = GetNextSendReqID(m_uNextSendReqID);
				return (m_uNextSendReqID);
			}

			/// <summary>
			/// Called from IChDataBuffer.WriteEnd while the send lock is held, so waiting here
			/// keeps the lock until the reply arrives. There is no wait when the channel is already
			/// closed, because no reply would come.
			/// </summary>
			private void SendPacket(byte[] ARR_btSend, int iSize, bool bWaitForReply)
			{
				m_CoreSSH2.ChannelMsg_SendData(m_CHANNEL, ARR_btSend, 0, iSize);

				if ( bWaitForReply && !m_CHANNEL.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.closed) )
				{   // Wait for a reply packet after sending a command packet
					m_REPLY.WaitForReply();
				}
			}

			/// <summary>
			/// INIT carries the version number instead of a request id. It is sent without waiting
			/// because the caller shown is the request-reply callback; the VERSION reply completes
			/// the open wait instead.
			/// </summary>
			private void StartVersionCheck()
			{
				m_DataBuffer.WriteStart(SSH_FXP_INIT);
				m_REPLY.Init(this.m_DataBuffer);
				m_DataBuffer.append_UINT32(3);	// SFTP protocol version we support
				m_DataBuffer.WriteEnd(SendPacket, false);
			}

			/// <summary>
			/// Writes the type, a new request id and the path string, stores the object that the
			/// reply parser should fill, then sends and waits. SetReply clears ObjUserArgs, so the
			/// object is only used for this one reply.
			/// </summary>
			private void CommitCmd_SendPath(byte btMsgID, string strPath, object objReplyUserArgs = null)
			{
				m_DataBuffer.WriteStart(btMsgID);
				m_REPLY.Init(m_DataBuffer, GetNextSendReqID());
				m_DataBuffer.append_TEXT(strPath, m_enCharCodePage);
				m_REPLY.ObjUserArgs = objReplyUserArgs;

				m_DataBuffer.WriteEnd(SendPacket);
			}

			private void CommitCmd_OPENDIR(string strPath)
			{
				// Receiver: OnReplyPayload_OPENDIR
				CommitCmd_SendPath(SSH_FXP_OPENDIR, strPath);
			}

			/// <summary>
			/// Shared by OPEN and OPENDIR. The reply must carry the sent request id and is either a
			/// STATUS, meaning an error, or a HANDLE that is kept for later requests. A reply with
			/// another id is dropped, and the sender keeps waiting.
			/// </summary>
			private void OnReplyPayload_OPENDIR(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				if ( !this.m_REPLY.ConfirmReqID(ARR_btPayload, ref iOffset, ref iSize) )
				{
					return;
				}

				switch ( btMsgID )
				{
					case SSH_FXP_STATUS :
					{
						parse_STATUS(ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_HANDLE :
					{
						HANDLE_save(ARR_btPayload, iOffset, iSize);
					}
					break;

					default :
					{
						CloseChannel(SSH_FX_BadMessage);
					}
					break;
				}	// End of switch ( btMsgID )
			}

			/// <summary>
			/// Copies the handle string, reusing the array when the length matches. An empty or
			/// truncated handle closes the channel with a bad-message status.
			/// </summary>
			private void HANDLE_save(byte[] ARR_btPayload, int iOffset, int iSize)
			{
				// Set to be used in CommitCmd_READDIR and CommitCmd_CLOSE
				int iHandleLength = (int) IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
				if ( (iHandleLength > 0) && (iSize >= iHandleLength) )
				{
					if ( (this.m_ARR_btHandle == null) || (iHandleLength != this.m_ARR_btHandle.Length) )
					{
						this.m_ARR_btHandle = new byte[iHandleLength];
					}
					Buffer.BlockCopy(ARR_btPayload, iOffset, this.m_ARR_btHandle, 0, iHandleLength);
					m_bIsValidHandle = true;

					m_REPLY.SetReply(SSH_FX_OK);
				}
				else
				{
					CloseChannel(SSH_FX_BadMessage);
				}
			}

			/// <summary>
			/// Reads a count, then for each entry a file name, an ls-style long name and the
			/// attributes. Entries named . and .. are skipped. With a list builder, each entry
			/// becomes a new item. Otherwise the name is written into the single item in
			/// ObjUserArgs (REALPATH and READLINK), and the loop stops if there is no such item.
			/// Parse errors are swallowed, and the reply is marked OK either way.
			/// </summary>
			private void parse_NAME(byte[] ARR_btPayload, int iOffset, int iSize)
			{
				try
				{
					IChFileTransferItem InfoItem;
					string strItemName;
					uint uAttrFlags;
					int NAME_iBlobStart, NAME_iBlobSize;
					int iNameCount = (int) IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);

					IIChFileTransferItemListBuilder BUILDR_items = (m_REPLY.ObjUserArgs as IIChFileTransferItemListBuilder);
					while ( iNameCount-- > 0 && iSize > 0 )
					{
						InfoItem = null;
						strItemName = null;

						IChDataBuffer.read_STRING(ARR_btPayload, ref iOffset, ref iSize, out NAME_iBlobStart, out NAME_iBlobSize);
						if ( NAME_iBlobSize > 0 )
						{
							strItemName = UnicodeHelper.MultiByteArrayToString((uint) m_enCharCodePage, ARR_btPayload, NAME_iBlobStart, NAME_iBlobSize);

							if ( !string.IsNullOrEmpty(strItemName) && (strItemName != ".") && (strItemName != "..") )
							{
								if ( BUILDR_items == null )
								{
									InfoItem = (m_REPLY.ObjUserArgs as ValvoVia.Terminal.IChFileTransferItem);
									if ( InfoItem == null )
									{
										break;
									}
									InfoItem.Name = strItemName;
								}
								else
								{
									InfoItem = BUILDR_items.CreateItem(strItemName, IChFileTransferItem.EnumFileType.File);
								}
							}
						}

						IChDataBuffer.read_STRING(ARR_btPayload, ref iOffset, ref iSize, out NAME_iBlobStart, out NAME_iBlobSize);
						/*
						   Long name of the file, as would be displayed by an ls on the client side.
						   NAME_iBlobStart	Beginning position of the byte array
						   NAME_iBlobSize	Length of the byte array
						*/
						if ( (InfoItem != null) && (NAME_iBlobSize > 10) && (Array.IndexOf(ARR_btPayload, (byte) ' ', NAME_iBlobStart, 11) == (NAME_iBlobStart + 10)) )
						{
							switch ( (char) ARR_btPayload[NAME_iBlobStart] )
							{
								case 'd' :
								{   // Directory
									InfoItem.FileType &= (~IChFileTransferItem.EnumFileType.File);
									InfoItem.FileType |= IChFileTransferItem.EnumFileType.Folder;
								}
								break;

								case 'l' :
								{   // Symbolic-link
									InfoItem.FileType |= IChFileTransferItem.EnumFileType.Symlink;
								}
								break;
							}	// End of switch ( ARR_btPayload
						}

						/* File attributes */
						uAttrFlags = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
						// File size
						if ( (uAttrFlags & SSH_FILEXFER_ATTR_SIZE) != 0 )
						{
							long iFileSize = (long) IChDataBuffer.read_UINT64(ARR_btPayload, ref iOffset, ref iSize);
							if ( InfoItem != null )
							{
								InfoItem.Size = iFileSize;
							}
						}
						// User ID + Group ID
						if ( (uAttrFlags & SSH_FILEXFER_ATTR_UIDGID) != 0 )
						{
							IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize); // uID
							IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize); // uGID
						}
						// File type + flags
						if ( (uAttrFlags & SSH_FILEXFER_ATTR_PERMISSIONS) != 0 )
						{
							uint uAttrPerm = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
							if ( InfoItem != null )
							{
								// Replaces the type taken from the long name; only the symlink bit
								// is added back.
								InfoItem.FileType = (SFTPConst.ATTR_PERM_IsDir(uAttrPerm) ? IChFileTransferItem.EnumFileType.Folder : IChFileTransferItem.EnumFileType.File);
								if ( SFTPConst.ATTR_PERM_IsSymlink(uAttrPerm) )
								{
									InfoItem.FileType |= IChFileTransferItem.EnumFileType.Symlink;
								}
							}
						}
						// Timestamps
						if ( (uAttrFlags & SSH_FILEXFER_ATTR_ACMODTIME) != 0 )
						{
							IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);	// uAccessTime
							uint uModifiedTime = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
							if ( InfoItem != null )
							{
								InfoItem.Timestamp = DateTimeOffset.FromUnixTimeSeconds(uModifiedTime);
							}
						}
						// Extended attributes
						if ( (uAttrFlags & SSH_FILEXFER_ATTR_EXTENDED) != 0 )
						{
							uint uExtendedCount = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
							while ( uExtendedCount-- > 0 && iSize > 0 )
							{
								IChDataBuffer.read_STRING(ARR_btPayload, ref iOffset, ref iSize, out NAME_iBlobStart, out NAME_iBlobSize);	// Extended type
								IChDataBuffer.read_STRING(ARR_btPayload, ref iOffset, ref iSize, out NAME_iBlobStart, out NAME_iBlobSize);	// Extended data
							}
						}

						if ( (InfoItem != null) && (BUILDR_items != null) )
						{
							InfoItem.ResetTransferStatus();
							BUILDR_items.AddItem(InfoItem);
						}
					}	// while ( iNameCount-- > 0 && iSize > 0 ) ends
				}
				catch
				{
				}

				m_REPLY.SetReply(SSH_FX_OK);
			}

			/// <summary>
			/// Fills the item passed as ObjUserArgs from an ATTRS reply. Permissions clear only the
			/// file and folder bits and keep others such as Symlink, so a STAT on a link records
			/// the target's type while the item stays marked as a link. Errors, including a missing
			/// item, are swallowed, and the reply is marked OK.
			/// </summary>
			private void parse_ATTR(byte[] ARR_btPayload, int iOffset, int iSize)
			{
				try
				{
					uint uAttrFlags;
					IChFileTransferItem InfoItem = (m_REPLY.ObjUserArgs as IChFileTransferItem);

					uAttrFlags = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
					// File size
					if ( (uAttrFlags & SSH_FILEXFER_ATTR_SIZE) != 0 )
					{
						InfoItem.Size = (long) IChDataBuffer.read_UINT64(ARR_btPayload, ref iOffset, ref iSize);
					}
					// User ID + Group ID
					if ( (uAttrFlags & SSH_FILEXFER_ATTR_UIDGID) != 0 )
					{
						IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize); // uID
						IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize); // uGID
					}
					// File type + flags
					if ( (uAttrFlags & SSH_FILEXFER_ATTR_PERMISSIONS) != 0 )
					{
						uint uAttrPerm = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
						InfoItem.FileType &= (~(IChFileTransferItem.EnumFileType.File | IChFileTransferItem.EnumFileType.Folder));
						InfoItem.FileType |= (SFTPConst.ATTR_PERM_IsDir(uAttrPerm) ? IChFileTransferItem.EnumFileType.Folder : IChFileTransferItem.EnumFileType.File);

						InfoItem.ResetStateSymbol();
					}
					// Timestamps
					if ( (uAttrFlags & SSH_FILEXFER_ATTR_ACMODTIME) != 0 )
					{
						IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);		// uAccessTime
						uint uModifiedTime = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
						InfoItem.Timestamp = DateTimeOffset.FromUnixTimeSeconds(uModifiedTime);
					}
				}
				catch
				{
				}

				m_REPLY.SetReply(SSH_FX_OK);
			}

			/// <summary>
			/// Reads the status code and, for codes other than OK, the message string decoded as
			/// UTF-8 whatever the session code page. A read failure leaves the code as bad-message.
			/// EOF also sets GotEOF on the active transfer, which ends the read loops.
			/// </summary>
			private void parse_STATUS(byte[] ARR_btPayload, int iOffset, int iSize)
			{
				uint uStatusCode = SSH_FX_BadMessage;
				string strErrorMsg = string.Empty;

				try
				{
					uStatusCode = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);

					if ( (uStatusCode != SSH_FX_OK) && (iSize > 0) )
					{
						int iMsgLen = (int) IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);
						if ( (iMsgLen > 0) && (iSize >= iMsgLen) )
						{
							strErrorMsg = Encoding.UTF8.GetString(ARR_btPayload, iOffset, iMsgLen);
						}
					}
				}
				catch
				{
				}

				if ( uStatusCode == SSH_FX_EOF )
				{
					IChSftpFileTransferStatus FileTransferStatus = m_FileTransferStatus;
					if ( FileTransferStatus != null )
					{
						FileTransferStatus.GotEOF = true;
					}
				}

				m_REPLY.SetReply(uStatusCode, strErrorMsg);
			}

			private void CommitCmd_REALPATH(string strPath, IChFileTransferItem InfoDestItem)
			{
				// Receiver: OnReplyPayload_READDIR, parse_NAME
				CommitCmd_SendPath(SSH_FXP_REALPATH, strPath, InfoDestItem);
			}

			private void CommitCmd_READLINK(string strPath, IChFileTransferItem InfoDestItem)
			{
				// Receiver: OnReplyPayload_READDIR, parse_NAME
				CommitCmd_SendPath(SSH_FXP_READLINK, strPath, InfoDestItem);
			}

			/// <summary>
			/// Sends the path and an attribute block with no flags set.
			/// </summary>
			private void CommitCmd_MKDIR(string strPath)
			{
				// Receiver: OnReplyPayload_STATUS, parse_STATUS

				// Calling sequence: CommitCmd_LSTAT + CommitCmd_MKDIR
				m_DataBuffer.WriteStart(SSH_FXP_MKDIR);
				m_REPLY.Init(m_DataBuffer, GetNextSendReqID());
				m_DataBuffer.append_TEXT(strPath, m_enCharCodePage);
				m_DataBuffer.append_UINT32(0x00000000);			// uFlags

				m_DataBuffer.WriteEnd(SendPacket);
			}

			/// <summary>
			/// Sends nothing when no handle is open. The valid flag is cleared before sending, so
			/// each handle is closed only once.
			/// </summary>
			private void CommitCmd_CLOSE()
			{
				if ( !m_bIsValidHandle )
				{
					return;
				}

				m_DataBuffer.WriteStart(SSH_FXP_CLOSE);
				m_REPLY.Init(m_DataBuffer, GetNextSendReqID());
				m_DataBuffer.append_STRING(this.m_ARR_btHandle);

				m_bIsValidHandle = false;

				m_DataBuffer.WriteEnd(SendPacket);
			}

			/// <summary>
			/// Each reply adds one batch of entries to the builder. GetFileItems repeats the
			/// request until the status is no longer OK, which includes EOF at the end of the
			/// folder.
			/// </summary>
			private void CommitCmd_READDIR(IIChFileTransferItemListBuilder ItemListBuilder)
			{
				m_DataBuffer.WriteStart(SSH_FXP_READDIR);
				m_REPLY.Init(m_DataBuffer, GetNextSendReqID());
				m_DataBuffer.append_STRING(this.m_ARR_btHandle);
				m_REPLY.ObjUserArgs = ItemListBuilder;

				m_DataBuffer.WriteEnd(SendPacket);
			}

			/// <summary>
			/// Used for READDIR, READLINK and REALPATH. A NAME reply goes to parse_NAME, a STATUS
			/// goes to parse_STATUS, and any other type closes the channel.
			/// </summary>
			private void OnReplyPayload_READDIR(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				if ( !m_REPLY.ConfirmReqID(ARR_btPayload, ref iOffset, ref iSize) )
				{
					return;
				}

				switch ( btMsgID )
				{
					case SSH_FXP_STATUS :
					{
						parse_STATUS(ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_NAME :
					{
						parse_NAME(ARR_btPayload, iOffset, iSize);
					}
					break;

					default :
					{
						CloseChannel(SSH_FX_BadMessage);
					}
					break;
				}	// End of switch ( btMsgID )
			}

			/// <summary>
			/// Leaves the path unchanged; the public entry points pass their paths through it
			/// before use.
			/// </summary>
			private void NormalizePath(ref string strPath)
			{
			}

			/// <summary>
			/// Runs the blocking listing on the thread pool, because each command waits for its
			/// reply.
			/// </summary>
			public Task GetFileItemsAsync(string strDirPath, IIChFileTransferItemListBuilder ItemListBuilder, bool bResolveSymLinks)
			{
				this.NormalizePath(ref strDirPath);

				return Task.Run(
					() =>
					{
						GetFileItems(strDirPath, ItemListBuilder, bResolveSymLinks);
					}
				);
			}

			/// <summary>
			/// Opens the folder and reads batches until the status is no longer OK (EOF at the end)
			/// or the channel stops. It then closes the handle and optionally resolves links. A
			/// failed OPENDIR returns with its status left in m_REPLY, where ErrorMsg reports it.
			/// </summary>
			private void GetFileItems(string strDirPath, IIChFileTransferItemListBuilder ItemListBuilder, bool bResolveSymLinks)
			{
				// strDirPath must be an absolute path
				CommitCmd_OPENDIR(strDirPath);
				if ( (m_REPLY.StatusCode != SSH_FX_OK) || (m_bIsValidHandle == false) )
				{
					return;
				}

				// The loop also stops when the link or channel goes away; SendPacket does not wait
				// on a closed channel, so the status would not change.
				while ( m_CoreSSH2.IsConnected() && ((m_CHANNEL != null) && !m_CHANNEL.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.eof | IChChannel.EnumStateFlags.closed)) )
				{
					CommitCmd_READDIR(ItemListBuilder);
					if ( m_REPLY.StatusCode != SSH_FX_OK )
					{
						break;
					}
				}

				m_REPLY.ObjUserArgs = null;
				CommitCmd_CLOSE();

				if ( bResolveSymLinks )
				{
					ResolveSymLinks(strDirPath, ItemListBuilder);
				}
			}

			/// <summary>
			/// For each item flagged as a link, STAT fills the item with the target's attributes.
			/// READLINK then writes the link target into a scratch item, which becomes RealPath
			/// when the READLINK status is OK. Paths are joined with '/' by string concatenation.
			/// </summary>
			private void ResolveSymLinks(string strDirPath, IIChFileTransferItemListBuilder ItemListBuilder)
			{
				IChFileTransferItem InfoThisItem = new IChFileTransferItem();
				strDirPath = SharedUtil.EnsureLastPathSeparatorChar(strDirPath, '/') ?? string.Empty;

				// An item may not always have its file name in a certain character encoding (eg. the charset is not aligned with that of the host server)
				// so we shall not use Path.Combine to make its real path from its file name
				foreach ( IChFileTransferItem InfoItem in ItemListBuilder )
				{
					if ( ((InfoItem.FileType & IChFileTransferItem.EnumFileType.Symlink) != 0) )
					{
						CommitCmd_STAT(strDirPath + InfoItem.Name, InfoItem);

						InfoThisItem.Name = string.Empty;
						CommitCmd_READLINK(strDirPath + InfoItem.Name, InfoThisItem);

						if ( m_REPLY.StatusCode == SSH_FX_OK )
						{
							InfoItem.RealPath = InfoThisItem.Name;		// The item's real path, if it's a symlink file
						}
					}
				}	// End of foreach ( InfoItem
			}

			/// <summary>
			/// Runs REALPATH on the thread pool and returns the name the server reports, or empty
			/// when the status is not OK.
			/// </summary>
			public Task<string> GetRealPathAsync(string strPath)
			{
				this.NormalizePath(ref strPath);
				return Task.Run(() =>
						{
							return (DoGetRealPathAsync(strPath));
						}
					);
			}

			private string DoGetRealPathAsync(string strPath)
			{
				ValvoVia.Terminal.IChFileTransferItem InfoThisDir = new ValvoVia.Terminal.IChFileTransferItem();
				CommitCmd_REALPATH(strPath, InfoThisDir);

				if ( m_REPLY.StatusCode == SSH_FX_OK )
				{
					return (InfoThisDir.Name);
				}

				return (string.Empty);
			}

			private void CommitCmd_STAT(string strPath, IChFileTransferItem InfoDestItem)
			{
				// Receiver: OnReplyPayload_STAT, parse_ATTR
				CommitCmd_SendPath(SSH_FXP_STAT, strPath, InfoDestItem);
			}

			private void CommitCmd_LSTAT(string strPath, IChFileTransferItem InfoDestItem)
			{
				// Receiver: OnReplyPayload_STAT, parse_ATTR
				CommitCmd_SendPath(SSH_FXP_LSTAT, strPath, InfoDestItem);
			}

			/// <summary>
			/// Shared by LSTAT, STAT and SETSTAT. SETSTAT is answered with a STATUS; the others
			/// normally with ATTRS.
			/// </summary>
			private void OnReplyPayload_STAT(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				if ( !this.m_REPLY.ConfirmReqID(ARR_btPayload, ref iOffset, ref iSize) )
				{
					return;
				}

				switch ( btMsgID )
				{
					case SSH_FXP_STATUS :
					{
						parse_STATUS(ARR_btPayload, iOffset, iSize);
					}
					break;

					case SSH_FXP_ATTRS :
					{
						parse_ATTR(ARR_btPayload, iOffset, iSize);
					}
					break;

					default :
					{
						CloseChannel(SSH_FX_BadMessage);
					}
					break;
				}	// End of switch ( btMsgID )
			}

			/// <summary>
			/// For CLOSE and MKDIR only a STATUS reply is valid.
			/// </summary>
			private void OnReplyPayload_STATUS(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				if ( !this.m_REPLY.ConfirmReqID(ARR_btPayload, ref iOffset, ref iSize) )
				{
					return;
				}

				if ( btMsgID == SSH_FXP_STATUS )
				{
					parse_STATUS(ARR_btPayload, iOffset, iSize);
				}
				else
				{
					CloseChannel(SSH_FX_BadMessage);
				}
			}

			/// <summary>
			/// Reached when a reply arrives for a request type that has no handler; closes the
			/// channel with operation-unsupported.
			/// </summary>
			private void OnReplyPayload_UNKNOWN(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				// SSH_FX_OP_UNSUPPORTED: (Indicating the operation attempted is not supported by the server)
				CloseChannel(SSH_FX_OP_UNSUPPORTED);
			}

			/// <summary>
			/// Takes the request id from the caller so it can be stored as LastSentReqID before the
			/// request leaves. With bWaitForReply false it sends without waiting, which is used for
			/// pipelined reads.
			/// </summary>
			private void CommitCmd_READ(uint uReqID, ulong uOffset, uint uLen, bool bWaitForReply)
			{
				// Receiver: OnReplyPayload_READ
				m_DataBuffer.WriteStart(SSH_FXP_READ);
				m_REPLY.Init(m_DataBuffer, uReqID);
				m_DataBuffer.append_STRING(this.m_ARR_btHandle);
				m_DataBuffer.append_UINT64(uOffset);
				m_DataBuffer.append_UINT32(uLen);

				m_DataBuffer.WriteEnd(SendPacket, bWaitForReply);
			}

			/// <summary>
			/// Checks the reply's id before using it. In pipelined mode, ids must arrive one after
			/// another; a gap switches the transfer to one request at a time and the data is
			/// dropped. Otherwise the id must match the request just sent. DATA is written to the
			/// local stream, and a STATUS other than OK or EOF aborts. Each reply also tells the
			/// status whether the last sent id has come back.
			/// </summary>
			private void OnReplyPayload_READ(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				IChSftpFileTransferStatus FileTransferStatus = m_FileTransferStatus;
				uint uReqID = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);

				if ( FileTransferStatus == null )
				{
					return;
				}

				if ( FileTransferStatus.AssumeReplyOk )
				{
					if ( !FileTransferStatus.ConfirmRcvdReqID(uReqID) )
					{
						FileTransferStatus.CheckForLastSentReqID(uReqID);
						return;
					}
				}
				else if ( m_REPLY.SentReqID != uReqID )
				{
					FileTransferStatus.CheckForLastSentReqID(uReqID);
					return;
				}

				switch ( btMsgID )
				{
					case SSH_FXP_STATUS :
					{
						parse_STATUS(ARR_btPayload, iOffset, iSize);
						if ( (m_REPLY.StatusCode != SSH_FX_OK) && (m_REPLY.StatusCode != SSH_FX_EOF) )
						{
							FileTransferStatus.EnsureErrorMsg(m_REPLY.ErrorMsg);
							AbortFileTransfer();
						}
					}
					break;

					case SSH_FXP_DATA :
					{
						parse_DATA(ARR_btPayload, iOffset, iSize);
					}
					break;

					default :
					{
						CloseChannel(SSH_FX_BadMessage);
					}
					break;
				}	// End of switch ( btMsgID )

				if ( FileTransferStatus.AssumeReplyOk )
				{
					FileTransferStatus.CheckForLastSentReqID(uReqID);
				}
			}

			/// <summary>
			/// Writes the data string at the local stream's current position. Only replies accepted
			/// as in order reach here, which keeps file offsets and stream position in step.
			/// </summary>
			private void parse_DATA(byte[] ARR_btPayload, int iOffset, int iSize)
			{
				IChSftpFileTransferStatus FileTransferStatus = m_FileTransferStatus;
				if ( FileTransferStatus != null )
				{
					int DATA_iBlobStart, DATA_iBlobSize;
					IChDataBuffer.read_STRING(ARR_btPayload, ref iOffset, ref iSize, out DATA_iBlobStart, out DATA_iBlobSize);
					if ( DATA_iBlobSize > 0 )
					{
						FileTransferStatus.WriteToStream(ARR_btPayload, DATA_iBlobStart, DATA_iBlobSize);
					}
				}

				m_REPLY.SetReply(SSH_FX_OK);
			}

			/// <summary>
			/// Builds the remote path from the folder and the status's file name, exposes the
			/// status to the reply handlers, and runs the blocking download on the thread pool.
			/// </summary>
			public async Task DownloadFileAsync(string strRemoteFolderPath, IChSftpFileTransferStatus FileTransferStatus)
			{
				string strRemoteFilePath = EnsureLastPathSeparator(strRemoteFolderPath) + FileTransferStatus.FileName;
				m_FileTransferStatus = FileTransferStatus;

				this.NormalizePath(ref strRemoteFilePath);
				await Task.Run(() =>
				{
					DoDownloadFile(strRemoteFilePath, FileTransferStatus);
				});

				m_FileTransferStatus = null;
			}

			/// <summary>
			/// Opens the file for reading; a failed open throws with the server's message, or hands
			/// that message to the status first. Then saves the blocks and closes the handle.
			/// </summary>
			private void DoDownloadFile(string strRemoteFilePath, IChSftpFileTransferStatus FileTransferStatus)
			{
				FileTransferStatus.InitUpdate();

				CommitCmd_OPEN(strRemoteFilePath, SSH_FXF_READ);
				if ( (m_REPLY.StatusCode != SSH_FX_OK) || !m_bIsValidHandle )
				{
					ThrowReplyException(strRemoteFilePath);
				}

				SaveFileBlocks(FileTransferStatus);
				CommitCmd_CLOSE();
			}

			/// <summary>
			/// First tries pipelining: one READ per 16 KiB block up to FileSize, sent without
			/// waiting, then a wait for the last reply. Example: 40000 bytes give requests at
			/// offsets 0, 16384 and 32768. If the stream then holds the whole file, the download
			/// counts as done. Otherwise the local stream is reset and the file is read one request
			/// at a time from the stream position until EOF, an abort or a lost channel.
			/// </summary>
			private void SaveFileBlocks(IChSftpFileTransferStatus FileTransferStatus)
			{
				FileTransferStatus.SetState(IChFileTransferStatusBase.EnumState.InProgress);

				if ( FileTransferStatus.AssumeReplyOk )
				{   // Send all read requests without waiting for each reply
					// The loop also ends as soon as a reply turns pipelining off or reports EOF.
					for ( ulong uOffset = 0;
						  !FileTransferStatus.IsAborted && FileTransferStatus.AssumeReplyOk && !FileTransferStatus.GotEOF &&
						  (uOffset < (ulong) FileTransferStatus.FileSize) && CanTransferData;
						  uOffset += _CONST_iDownloadReadSize )
					{
						FileTransferStatus.LastSentReqID = GetNextSendReqID();
						CommitCmd_READ(FileTransferStatus.LastSentReqID, uOffset, _CONST_iDownloadReadSize, false);
					}

					if ( FileTransferStatus.FileSize > 0 )
					{	// No read request is sent for an empty file: no reply to wait for
						FileTransferStatus.WaitForLastReply(this);
					}

					// The pipelined pass requests nothing beyond FileSize, so no EOF status has to
					// arrive; a stream position equal to FileSize counts as completion instead.
					if ( !FileTransferStatus.GotEOF && (m_REPLY.StatusCode == SSH_FX_OK) &&
						 (FileTransferStatus.LocalFileStream?.Position == FileTransferStatus.FileSize) )
					{
						FileTransferStatus.GotEOF = true;
					}

					if ( !FileTransferStatus.GotEOF )
					{   // Start over with one request at a time
						FileTransferStatus.ResetFileStream();
					}
				}

				// Each request reads at the stream position, which WriteToStream advances, so the
				// next request continues where the last data ended. An EOF status ends the loop.
				while ( !FileTransferStatus.IsAborted && !FileTransferStatus.GotEOF && (FileTransferStatus.LocalFileStream != null) && CanTransferData )
				{
					FileTransferStatus.LastSentReqID = GetNextSendReqID();
					CommitCmd_READ(FileTransferStatus.LastSentReqID, (ulong) FileTransferStatus.LocalFileStream.Position, _CONST_iDownloadReadSize, true);

					if ( m_REPLY.StatusCode == SSH_FX_EOF )
					{
						break;
					}
				}

				FileTransferStatus.EndUpdate(CanTransferData);
			}

			/// <summary>
			/// As with READ, the caller supplies the id so it is recorded before the request goes
			/// out.
			/// </summary>
			private void CommitCmd_WRITE(uint uReqID, ulong uOffset, byte[] ARR_btData, uint uDataSize, bool bWaitForReply)
			{
				// Receiver: OnReplyPayload_WRITE
				m_DataBuffer.WriteStart(SSH_FXP_WRITE);
				m_REPLY.Init(m_DataBuffer, uReqID);
				m_DataBuffer.append_STRING(this.m_ARR_btHandle);
				m_DataBuffer.append_UINT64(uOffset);
				m_DataBuffer.append_STRING(ARR_btData, (int) uDataSize);

				m_DataBuffer.WriteEnd(SendPacket, bWaitForReply);
			}

			/// <summary>
			/// Applies the same id checks as READ. Each STATUS reply counts one upload block as
			/// progress, capped at FileSize: with FileSize 20000 and 16384 already counted, the
			/// next reply adds 3616. A status other than OK aborts.
			/// </summary>
			private void OnReplyPayload_WRITE(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize)
			{
				IChSftpFileTransferStatus FileTransferStatus = m_FileTransferStatus;
				uint uReqID = IChDataBuffer.read_UINT32(ARR_btPayload, ref iOffset, ref iSize);

				if ( FileTransferStatus == null )
				{
					return;
				}

				if ( FileTransferStatus.AssumeReplyOk )
				{
					if ( !FileTransferStatus.ConfirmRcvdReqID(uReqID) )
					{
						FileTransferStatus.CheckForLastSentReqID(uReqID);
						return;
					}
				}
				else if ( m_REPLY.SentReqID != uReqID )
				{
					FileTransferStatus.CheckForLastSentReqID(uReqID);
					return;
				}

				if ( btMsgID == SSH_FXP_STATUS )
				{
					FileTransferStatus.AddToTransferredBytes(_CONST_iUploadReadSize);

					parse_STATUS(ARR_btPayload, iOffset, iSize);
					if ( m_REPLY.StatusCode != SSH_FX_OK )
					{
						FileTransferStatus.EnsureErrorMsg(m_REPLY.ErrorMsg);
						AbortFileTransfer();
					}
				}
				else
				{
					CloseChannel(SSH_FX_BadMessage);
				}

				if ( FileTransferStatus.AssumeReplyOk )
				{
					FileTransferStatus.CheckForLastSentReqID(uReqID);
				}
			}

			/// <summary>
			/// Mirrors DownloadFileAsync: builds the remote path, exposes the status and runs the
			/// blocking upload on the thread pool.
			/// </summary>
			public async Task UploadFileAsync(string strRemoteFolderPath, IChSftpFileTransferStatus FileTransferStatus)
			{
				string strRemoteFilePath = EnsureLastPathSeparator(strRemoteFolderPath) + FileTransferStatus.FileName;
				m_FileTransferStatus = FileTransferStatus;

				this.NormalizePath(ref strRemoteFilePath);
				await Task.Run(() =>
				{
					DoUploadFile(strRemoteFilePath, FileTransferStatus);
				});

				m_FileTransferStatus = null;
			}

			/// <summary>
			/// Opens with write, create and truncate, streams the content and closes the handle. It
			/// then sets the remote modified time when the status has one and nothing was aborted.
			/// A server without SETSTAT support is not treated as a failure.
			/// </summary>
			private void DoUploadFile(string strRemoteFilePath, IChSftpFileTransferStatus FileTransferStatus)
			{
				FileTransferStatus.InitUpdate();

				CommitCmd_OPEN(strRemoteFilePath, SSH_FXF_WRITE | SSH_FXF_CREAT | SFTPConst.FXF_TRUNC);
				if ( (m_REPLY.StatusCode != SSH_FX_OK) || !m_bIsValidHandle )
				{
					ThrowReplyException(strRemoteFilePath);
				}

				SendFileContent(FileTransferStatus);
				CommitCmd_CLOSE();

				if ( !FileTransferStatus.IsAborted && FileTransferStatus.FileModifiedTime.HasValue )
				{
					CommitCmd_SETSTAT(strRemoteFilePath, FileTransferStatus.FileModifiedTime.Value);
					if ( m_REPLY.StatusCode == SSH_FX_OP_UNSUPPORTED )
					{   // Setting the file time is optional
						m_REPLY.SetReply(SSH_FX_OK);
					}
				}
			}

			/// <summary>
			/// Sends WRITE requests of up to 16 KiB from the current stream position. In pipelined
			/// mode, requests go out without waiting. Once a reply arrives out of order, the loop
			/// waits for the last reply, resets the local stream and continues one request at a
			/// time. In waiting mode, a failed status aborts. After the loop, pipelined mode waits
			/// for the final reply.
			/// </summary>
			private void SendFileContent(IChSftpFileTransferStatus FileTransferStatus)
			{
				int iReadSize;
				ulong uOffset;
				byte[] ARR_btRead = new byte[_CONST_iUploadReadSize];
				Stream file = FileTransferStatus.LocalFileStream;
				bool bWaitForReply = !FileTransferStatus.AssumeReplyOk;

				FileTransferStatus.SetState(IChFileTransferStatusBase.EnumState.InProgress);

				while ( !FileTransferStatus.IsAborted && CanTransferData )
				{
					uOffset = (ulong) file.Position;
					if ( (iReadSize = file.Read(ARR_btRead, 0, ARR_btRead.Length)) <= 0 )
					{
						break;
					}

					FileTransferStatus.LastSentReqID = GetNextSendReqID();
					CommitCmd_WRITE(FileTransferStatus.LastSentReqID, uOffset, ARR_btRead, (uint) iReadSize, bWaitForReply);

					// In waiting mode the reply is already stored in m_REPLY when CommitCmd_WRITE
					// returns.
					if ( bWaitForReply )
					{
						if ( m_REPLY.StatusCode != SSH_FX_OK )
						{
							FileTransferStatus.EnsureErrorMsg(m_REPLY.ErrorMsg);
							AbortFileTransfer();
							break;
						}
					}
					else if ( !FileTransferStatus.AssumeReplyOk )
					{   // Replies came out of order; start over with one request at a time
						FileTransferStatus.WaitForLastReply(this);
						FileTransferStatus.ResetFileStream();
						bWaitForReply = true;
					}
				}

				if ( !bWaitForReply && !FileTransferStatus.IsAborted && CanTransferData )
				{
					FileTransferStatus.WaitForLastReply(this);
				}

				FileTransferStatus.EndUpdate(CanTransferData);
			}

			/// <summary>
			/// Empty paths are ignored.
			/// </summary>
			public async Task MakeDirectoryAsync(string strDirPath)
			{
				if ( string.IsNullOrEmpty(strDirPath) )
				{
					return;
				}

				this.NormalizePath(ref strDirPath);
				await Task.Run(() =>
				{
					DoMakeDirectory(strDirPath);
				});
			}

			/// <summary>
			/// If LSTAT succeeds, something already exists at the path and creation is skipped.
			/// Otherwise MKDIR is sent; on failure it throws, replacing an empty or plain "failure"
			/// text with one that names the path.
			/// </summary>
			private void DoMakeDirectory(string strDirPath)
			{
				IChFileTransferItem InfoThisDir = new IChFileTransferItem();

				// Is directory already existing
				CommitCmd_LSTAT(strDirPath, InfoThisDir);
				if ( m_REPLY.StatusCode == SSH_FX_OK )
				{
					return;
				}

				// Create
				CommitCmd_MKDIR(strDirPath);
				if ( m_REPLY.StatusCode != SSH_FX_OK )
				{
					string strError = m_REPLY.ErrorMsg;
					if ( string.IsNullOrEmpty(strError) || (string.Compare(strError, "failure", StringComparison.OrdinalIgnoreCase) == 0) )
					{
						strError = string.Format("Creating remote directory '{0}' failed.", strDirPath);
					}
					throw new Exception(strError);
				}
			}

			/// <summary>
			/// Sends the path, the open flags and an empty attribute block. The reply is a HANDLE
			/// or a STATUS.
			/// </summary>
			private void CommitCmd_OPEN(string strFilePath, uint uFlags)
			{
				// Receiver: OnReplyPayload_OPENDIR(handle) + parse_STATUS(ok/file-err)
				m_DataBuffer.WriteStart(SSH_FXP_OPEN);
				m_REPLY.Init(m_DataBuffer, GetNextSendReqID());
				m_DataBuffer.append_TEXT(strFilePath, m_enCharCodePage);
				m_DataBuffer.append_UINT32(uFlags);
				m_DataBuffer.append_UINT32(0x00000000);			// Attribute flags

				m_DataBuffer.WriteEnd(SendPacket);
			}

			/// <summary>
			/// Sets access and modification times in Unix seconds, cast to 32 bits. The access time
			/// defaults to the modification time.
			/// </summary>
			private void CommitCmd_SETSTAT(string strPath, DateTimeOffset ModifiedTime, DateTimeOffset? AccessTime = null)
			{
				// uFlags = SSH_FILEXFER_ATTR_ACMODTIME
				m_DataBuffer.WriteStart(SSH_FXP_SETSTAT);
				m_REPLY.Init(m_DataBuffer, GetNextSendReqID());
				m_DataBuffer.append_TEXT(strPath, m_enCharCodePage);

				uint uUnixTimestamp = (uint) SharedUtil.ToUnixPosixTime(ModifiedTime);
				m_DataBuffer.append_UINT32(SSH_FILEXFER_ATTR_ACMODTIME);				// uFlags
				m_DataBuffer.append_UINT32(AccessTime.HasValue ? (uint) SharedUtil.ToUnixPosixTime(AccessTime) : uUnixTimestamp);	// uAccessTime
				m_DataBuffer.append_UINT32(uUnixTimestamp);

				m_DataBuffer.WriteEnd(SendPacket);
			}

			/// <summary>
			/// Uses the reply's text, or a default for its code. If the transfer status has no
			/// error yet, the text moves into it and the exception carries an empty message;
			/// otherwise strAppend (the path) is added on a new line.
			/// </summary>
			private void ThrowReplyException(string strAppend)
			{
				string strError = m_REPLY.ErrorMsg;
				if ( string.IsNullOrEmpty(strError) )
				{
					strError = IChReply.GetDefaultErrorMsg(m_REPLY.StatusCode);
				}

				if ( (m_FileTransferStatus != null) && string.IsNullOrEmpty(m_FileTransferStatus.ErrorMsg) )
				{   // Propagate to upper level
					m_FileTransferStatus.ErrorMsg = strError;
					strError = string.Empty;
				}
				else if ( !string.IsNullOrEmpty(strAppend) )
				{
					strError += ("\n" + strAppend);
				}

				throw new Exception(strError);
			}

			/// <summary>
			/// Marks the status aborted, which also releases WaitForLastReply, then closes the
			/// channel. bAbortByUser is passed on to the status.
			/// </summary>
			public void AbortFileTransfer(bool bAbortByUser = false)
			{
				m_FileTransferStatus?.Abort(bAbortByUser);
				Close();
			}

			/// <summary>
			/// A null or empty path gives an empty string, so the file name alone becomes the
			/// remote path.
			/// </summary>
			public static string EnsureLastPathSeparator(string strPath)
			{
				if ( !string.IsNullOrEmpty(strPath) )
				{
					return (SharedUtil.EnsureLastPathSeparatorChar(strPath, '/'));
				}

				return (string.Empty);
			}

			/// <summary>
			/// The real path of "." is the folder the server starts the session in; "/" is the
			/// fallback.
			/// </summary>
			public async Task<string> GetHomeFolderPathAsync()
			{
				string strHomeFolderPath = await GetRealPathAsync(".");
				return (string.IsNullOrEmpty(strHomeFolderPath) ? "/" : strHomeFolderPath);
			}

			/// <summary>
			/// Opens a short-lived SFTP channel to ask for the home folder. Any failure, including
			/// a failed open, yields "/".
			/// </summary>
			public static async Task<string> GetHomeFolderPathAsync(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
			{
				try
				{
					string strHomeFolderPath = string.Empty;
					IChSFTP SFTP_client = new IChSFTP(CoreSSH2, enCharCodePage);

					await SFTP_client.OpenAsync();
					strHomeFolderPath = await SFTP_client.GetHomeFolderPathAsync();
					SFTP_client.Close();

					if ( !string.IsNullOrEmpty(strHomeFolderPath) )
					{
						return (strHomeFolderPath);
					}
				}
				catch
				{
				}

				return ("/");
			}

			/// <summary>
			/// Transfer status extended with pipelining state. It tracks whether replies are
			/// assumed to arrive in order, the last id sent and received, an event set when the
			/// reply to the last sent id arrives, and the time of the latest reply.
			/// </summary>
			public class IChSftpFileTransferStatus : IChFileTransferStatus
			{
				/// <summary>
				/// Starts true; ConfirmRcvdReqID sets it false on the first reply that arrives out
				/// of order.
				/// </summary>
				private bool m_bAssumeReplyOk = true;
				private DateTimeOffset m_DT_GotReply = DateTimeOffset.MinValue;
				private ManualResetEvent m_EVENT_GotLastSentReqID = new ManualResetEvent(false);

				private uint? m_uLastReqID_RCVD;
				private uint m_uLastReqID_SENT;

				public bool AssumeReplyOk { get { return (m_bAssumeReplyOk); } set { m_bAssumeReplyOk = value; } }
				public bool GotEOF { get; set; }

				/// <summary>
				/// A new id re-arms the event unless the transfer is aborted. After an abort the
				/// event stays set, so waits return.
				/// </summary>
				public uint LastSentReqID
				{
					get { return (m_uLastReqID_SENT); }
					set
					{
						m_uLastReqID_SENT = value;

						if ( !IsAborted )
						{
							m_EVENT_GotLastSentReqID.Reset();
						}
					}
				}

				/// <summary>
				/// Forgets the last received id and EOF, so the next file starts a fresh order
				/// check.
				/// </summary>
				public override void Reset(string strFileName = null, long iFileSize = 0L)
				{
					m_uLastReqID_RCVD = null;
					this.GotEOF = false;

					base.Reset(strFileName, iFileSize);
				}

				/// <summary>
				/// The first reply is accepted as it is; each later one must carry the next id in
				/// sequence. Example: after 7 only 8 is accepted, and 9 turns pipelining off and
				/// returns false.
				/// </summary>
				public bool ConfirmRcvdReqID(uint uCurrentReqID)
				{
					if ( (m_uLastReqID_RCVD.HasValue) && (uCurrentReqID != GetNextSendReqID(m_uLastReqID_RCVD.Value)) )
					{   // Replies are out of order; stop assuming replies are OK
						m_bAssumeReplyOk = false;
						return false;
					}

					m_uLastReqID_RCVD = uCurrentReqID;
					return true;
				}

				/// <summary>
				/// Sets the event when the reply to the last sent request arrives. It also records
				/// the reply time that the non-pipelined wait uses as its timeout base.
				/// </summary>
				public void CheckForLastSentReqID(uint uCurrentReqID)
				{
					if ( uCurrentReqID == m_uLastReqID_SENT )
					{
						m_EVENT_GotLastSentReqID.Set();
					}

					m_DT_GotReply = DateTimeOffset.Now;
				}

				public void WriteToStream(byte[] ARR_btData, int iOffset, int iSize)
				{
					this.AddToTotalTransferredBytes(iSize);

					this.LocalFileStream.Write(ARR_btData, iOffset, iSize);
					this.TransferredBytes += iSize;
				}

				/// <summary>
				/// Caps the estimate at the bytes still missing from FileSize.
				/// </summary>
				public void AddToTransferredBytes(int iEstimatedBytes)
				{
					if ( (this.TransferredBytes + iEstimatedBytes) > this.FileSize )
					{
						iEstimatedBytes = (int) (this.FileSize - this.TransferredBytes);
					}

					this.AddToTotalTransferredBytes(iEstimatedBytes);
					this.TransferredBytes += iEstimatedBytes;
				}

				public void WaitForLastReply(IChSessionChannel SessionChannel)
				{   // Don't wait endlessly for the lost reply packet
					if ( this.IsAborted )
					{
						return;
					}

					// Pipelined mode waits in 250 ms slices until the last reply arrives, the
					// transfer is aborted or the channel stops.
					if ( m_bAssumeReplyOk == true )
					{
						while ( !this.IsAborted && SessionChannel.CanTransferData )
						{
							if ( m_EVENT_GotLastSentReqID.WaitOne(250) == true )
							{   // Got the last one
								break;
							}
						}
						return;
					}

					// Otherwise it waits in 1 s slices and gives up once more than 2 s pass
					// without any reply. The reply time starts at MinValue, so if no reply has
					// ever arrived it gives up after the first slice.
					while ( !this.IsAborted && !m_EVENT_GotLastSentReqID.WaitOne(1000) )
					{
						if ( (DateTimeOffset.Now - m_DT_GotReply).TotalSeconds > 2 )
						{   // No reply packet received in the last 2 seconds
							m_EVENT_GotLastSentReqID.Set();
							break;
						}
					}
				}

				/// <summary>
				/// Also sets the event, so no wait stays blocked.
				/// </summary>
				public override void Abort(bool bAbortByUser)
				{
					base.Abort(bAbortByUser);

					m_EVENT_GotLastSentReqID.Set();
				}
			}	// end of IChSftpFileTransferStatus class

			/// <summary>
			/// Send side: builds one SFTP packet at a time in a growing array, holding the shared
			/// lock from WriteStart until WriteEnd finishes. Receive side: buffers a packet that
			/// spans several channel data blocks. It also holds the big-endian readers that all
			/// parsers use.
			/// </summary>
			private class IChDataBuffer
			{
				public delegate void ProcessReplyPayloadCallback(byte btMsgID, byte[] ARR_btPayload, int iOffset, int iSize);

				/// <summary>
				/// Type byte of the packet being built, read after the 4-byte length field; 0 when
				/// only the length field is present.
				/// </summary>
				public byte SendMsgID
				{
					get
					{
						if ( m_iSendDataSize <= sizeof(uint) )
						{
							return 0x00;
						}

						return (m_ARR_btSendData[sizeof(uint)]);	// e.g. SSH_FXP_OPEN, SSH_FXP_READ
					}
				}

				private int m_iSendDataSize;
				private byte[] m_ARR_btSendData = Array.Empty<byte>();

				private object m_objSendLock;

				public IChDataBuffer(object objSendLock)
				{
					m_objSendLock = objSendLock;
				}

				/// <summary>
				/// Grows the array to the needed size rounded up to the next multiple of 1024,
				/// which always adds at least one byte. Needing 5 bytes gives 1024; needing exactly
				/// 1024 gives 2048.
				/// </summary>
				private void SEND_EnsureAppendSpace(int iMoreBytes)
				{
					if ( (m_ARR_btSendData == null) || ((m_iSendDataSize + iMoreBytes) > m_ARR_btSendData.Length) )
					{
						iMoreBytes += m_iSendDataSize;
						iMoreBytes += (1024 - (iMoreBytes % 1024));

						Array.Resize(ref m_ARR_btSendData, iMoreBytes);
					}
				}

				/// <summary>
				/// Takes the lock; every WriteStart must be followed by WriteEnd on the same
				/// thread, which releases it. Reserves 4 bytes for the length and writes the type.
				/// </summary>
				public void WriteStart(byte btMsgID)
				{
					Monitor.Enter(m_objSendLock);
					m_iSendDataSize = sizeof(uint);
					SEND_EnsureAppendSpace(sizeof(byte));
					m_ARR_btSendData[m_iSendDataSize++] = btMsgID;
				}

				public void append_UINT32(uint uValue)
				{
					SEND_EnsureAppendSpace(sizeof(uint));
					write_UINT32(m_iSendDataSize, uValue);

					m_iSendDataSize += sizeof(uint);
				}

				public void append_UINT64(ulong uValue)
				{
					SEND_EnsureAppendSpace(sizeof(ulong));
					write_UINT64(m_iSendDataSize, uValue);

					m_iSendDataSize += sizeof(ulong);
				}

				public void append_STRING(byte[] ARR_btData)
				{
					append_STRING(ARR_btData, ARR_btData.Length);
				}

				/// <summary>
				/// Writes the length and then the bytes. Bytes are copied only when the array is
				/// non-null and iSize is positive.
				/// </summary>
				public void append_STRING(byte[] ARR_btData, int iSize)
				{
					append_UINT32((uint) iSize);

					if ( (ARR_btData != null) && (iSize > 0) )
					{
						SEND_EnsureAppendSpace(iSize);
						Buffer.BlockCopy(ARR_btData, 0, m_ARR_btSendData, m_iSendDataSize, iSize);

						m_iSendDataSize += iSize;
					}
				}

				/// <summary>
				/// Null or empty text becomes a zero-length string.
				/// </summary>
				public void append_TEXT(string strText, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
				{
					byte[] ARR_btText = Array.Empty<byte>();

					if ( !string.IsNullOrEmpty(strText) )
					{
						ARR_btText = UnicodeHelper.StringToMultiByteArray((uint) enCharCodePage, strText);
					}

					append_STRING(ARR_btText);
				}

				private void write_UINT32(int iOffset, uint uValue)
				{   // UINT32 write with Most Significant Byte first order
					m_ARR_btSendData[iOffset]     = ((byte) (uValue >> 24));
					m_ARR_btSendData[iOffset + 1] = ((byte) (uValue >> 16));
					m_ARR_btSendData[iOffset + 2] = ((byte) (uValue >> 8));
					m_ARR_btSendData[iOffset + 3] = ((byte) uValue);
				}

				private void write_UINT64(int iOffset, ulong uValue)
				{   // UINT64 write with Most Significant Byte first order
					m_ARR_btSendData[iOffset]     = ((byte) (uValue >> 56));
					m_ARR_btSendData[iOffset + 1] = ((byte) (uValue >> 48));
					m_ARR_btSendData[iOffset + 2] = ((byte) (uValue >> 40));
					m_ARR_btSendData[iOffset + 3] = ((byte) (uValue >> 32));
					m_ARR_btSendData[iOffset + 4] = ((byte) (uValue >> 24));
					m_ARR_btSendData[iOffset + 5] = ((byte) (uValue >> 16));
					m_ARR_btSendData[iOffset + 6] = ((byte) (uValue >> 8));
					m_ARR_btSendData[iOffset + 7] = ((byte) uValue);
				}

				/// <summary>
				/// Fills the length field with the size that follows it (total minus 4) and sends.
				/// The lock is released in finally, so an exception while sending or waiting does
				/// not leave it held.
				/// </summary>
				public void WriteEnd(Action<byte[], int, bool> SendFunc, bool bWaitForReply = true)
				{
					try
					{
						write_UINT32(0, (uint) (m_iSendDataSize - sizeof(uint)));
						SendFunc(m_ARR_btSendData, m_iSendDataSize, bWaitForReply);
					}
					finally
					{
						Monitor.Exit(m_objSendLock);
					}
				}

				/// <summary>
				/// Bytes of a partly received packet; a size of 0 means nothing is pending.
				/// </summary>
				private int m_iRcvdDataSize;
				private byte[] m_ARR_btRcvdData = Array.Empty<byte>();

				public bool HasRcvdData => m_iRcvdDataSize > 0;

				/// <summary>
				/// Without a callback it only appends. With one, it first completes the 4-byte
				/// length and validates it, then appends at most the bytes the packet still needs.
				/// Once the packet is complete, it resets the pending size and passes the type byte
				/// and body to the callback. Returns the bytes taken from this block, or -1 for a
				/// bad length. Example: 2 length bytes pending, a 10-byte block and length 6 take 2
				/// + 6 = 8 bytes, leaving 2.
				/// </summary>
				public int SaveRcvdData(byte[] ARR_btData, int iOffset, int iSize, ProcessReplyPayloadCallback ProcessReplyPayloadFunc = null)
				{
					if ( ProcessReplyPayloadFunc == null )
					{
						SaveRcvdData_APPEND(ARR_btData, iOffset, iSize);
						return (iSize);
					}

					// We only call ProcessReplyPayloadFunc upon enough packet length received
					int iEnsureMoreBytes;
					int iSaved = 0;
					if ( m_iRcvdDataSize < sizeof(uint) )
					{
						iSaved = (iEnsureMoreBytes = (sizeof(uint) - m_iRcvdDataSize));
						if ( iEnsureMoreBytes > iSize )
						{
							SaveRcvdData_APPEND(ARR_btData, iOffset, iSize);
							return (iSize);
						}

						SaveRcvdData_APPEND(ARR_btData, iOffset, iEnsureMoreBytes);
						iOffset += iEnsureMoreBytes;
						iSize -= iEnsureMoreBytes;
					}

					int iPayloadSize = (int) read_UINT32(m_ARR_btRcvdData, 0, m_iRcvdDataSize);
					if ( (iPayloadSize <= 0) || (iPayloadSize > SFTPConst.MAX_PAYLOAD_SIZE) )
					{
						return (-1);
					}

					iEnsureMoreBytes = Math.Max(0, (iPayloadSize - (m_iRcvdDataSize - sizeof(uint))));
					if ( iEnsureMoreBytes > 0 )
					{
						if ( iEnsureMoreBytes > iSize )
						{
							SaveRcvdData_APPEND(ARR_btData, iOffset, iSize);
							return (iSaved + iSize);
						}

						SaveRcvdData_APPEND(ARR_btData, iOffset, iEnsureMoreBytes);
						m_iRcvdDataSize = 0;
					}

					ProcessReplyPayloadFunc(m_ARR_btRcvdData[4], m_ARR_btRcvdData, 5, (iPayloadSize - 1));
					return (iSaved + iEnsureMoreBytes);
				}

				/// <summary>
				/// Grows the array to exactly the size needed. The array is kept between packets,
				/// so it only grows.
				/// </summary>
				private void SaveRcvdData_APPEND(byte[] ARR_btData, int iOffset, int iSize)
				{
					if ( (m_ARR_btRcvdData == null) || ((m_iRcvdDataSize + iSize) > m_ARR_btRcvdData.Length) )
					{
						Array.Resize(ref m_ARR_btRcvdData, (m_iRcvdDataSize + iSize));
					}

					Buffer.BlockCopy(ARR_btData, iOffset, m_ARR_btRcvdData, m_iRcvdDataSize, iSize);
					m_iRcvdDataSize += iSize;
				}

				/// <summary>
				/// Big-endian read with no bounds check; iSize is not used.
				/// </summary>
				public static uint read_UINT32(byte[] ARR_btSrc, int iOffset, int iSize)
				{	// UINT32 read with Most Significant Byte first order
					return
						 (((uint) (ARR_btSrc[iOffset])) << 24)
						|(((uint) (ARR_btSrc[iOffset + 1])) << 16)
						|(((uint) (ARR_btSrc[iOffset + 2])) << 8)
						|(((uint) (ARR_btSrc[iOffset + 3])));
				}

				/// <summary>
				/// Returns 0 when fewer than 4 bytes remain but still advances, so iSize can go
				/// negative. Callers test iSize &gt; 0 to stop.
				/// </summary>
				public static uint read_UINT32(byte[] ARR_btSrc, ref int iOffset, ref int iSize)
				{
					uint uValue = 0x00000000;

					if ( iSize >= sizeof(uint) )
					{
						uValue = read_UINT32(ARR_btSrc, iOffset, iSize);
					}

					iOffset += sizeof(uint);
					iSize -= sizeof(uint);

					return (uValue);
				}

				/// <summary>
				/// Gives the string's start and length without copying. A length larger than what
				/// remains, or negative after the cast from a large uint, yields an empty string
				/// and sets iSize to 0 so loops end.
				/// </summary>
				public static void read_STRING(byte[] ARR_btSrc, ref int iOffset, ref int iSize, out int iBlobStart, out int iBlobSize)
				{
					iBlobSize = (int) read_UINT32(ARR_btSrc, ref iOffset, ref iSize);
					iBlobStart = iOffset;

					if ( iBlobSize < 0 || iBlobSize > iSize )
					{
						iBlobSize = 0;
						iSize = 0;
						return;
					}

					iOffset += iBlobSize;
					iSize -= iBlobSize;
				}

				/// <summary>
				/// Same rule as the 4-byte reader: returns 0 when fewer than 8 bytes remain but
				/// still advances.
				/// </summary>
				public static ulong read_UINT64(byte[] ARR_btSrc, ref int iOffset, ref int iSize)
				{	// UINT64 read with Most Significant Byte first order
					ulong uValue = 0;

					if ( iSize >= sizeof(ulong) )
					{
						uValue = 
								(((ulong) (ARR_btSrc[iOffset])) << 56) |
								(((ulong) (ARR_btSrc[iOffset + 1])) << 48) |
								(((ulong) (ARR_btSrc[iOffset + 2])) << 40) |
								(((ulong) (ARR_btSrc[iOffset + 3])) << 32) |
								(((ulong) (ARR_btSrc[iOffset + 4])) << 24) |
								(((ulong) (ARR_btSrc[iOffset + 5])) << 16) |
								(((ulong) (ARR_btSrc[iOffset + 6])) << 8) |
								(((ulong) (ARR_btSrc[iOffset + 7])));
					}

					iOffset += sizeof(ulong);
					iSize -= sizeof(ulong);

					return (uValue);
				}
			}	// IChDataBuffer class ends

			/// <summary>
			/// Tracks one request at a time. Init records the type and id and resets the event;
			/// SetReply records the status, clears ObjUserArgs and sets the event, which releases
			/// the thread waiting in SendPacket.
			/// </summary>
			private class IChReply
			{
				/// <summary>
				/// Starts set, so a wait before any request returns at once.
				/// </summary>
				private ManualResetEvent m_EVENT_WaitForReply = new ManualResetEvent(true);

				public uint SentMsgID { get; private set; }
				public uint SentReqID { get; private set; }

				public uint StatusCode { get; private set; }
				public string ErrorMsg { get; private set; } = string.Empty;

				public object ObjUserArgs { get; set; }

				/// <summary>
				/// Must be called right after WriteStart: it reads the type byte just written and
				/// appends the request id, which in SFTP follows the type.
				/// </summary>
				public void Init(IChDataBuffer SrcBuffer, uint? uReqID = null)
				{
					SentMsgID = SrcBuffer.SendMsgID;

					if ( uReqID.HasValue )
					{
						SentReqID = uReqID.Value;
						SrcBuffer.append_UINT32(uReqID.Value);
					}

					StatusCode = SSH_FX_OK;
					ErrorMsg = string.Empty;

					m_EVENT_WaitForReply.Reset();
				}

				public void WaitForReply()
				{
					m_EVENT_WaitForReply.WaitOne();
				}

				/// <summary>
				/// A null status keeps the previous status and message and only releases the
				/// waiter. A status other than OK without text gets a default message.
				/// </summary>
				public void SetReply(uint? uStatusCode = SSH_FX_OK, string strErrorMsg = null)
				{
					if ( uStatusCode != null )
					{
						StatusCode = uStatusCode.Value;
						ErrorMsg = strErrorMsg ?? string.Empty;

						if ( (StatusCode != SSH_FX_OK) && string.IsNullOrEmpty(strErrorMsg) )
						{
							ErrorMsg = GetDefaultErrorMsg(StatusCode);
						}
					}

					ObjUserArgs = null;

					m_EVENT_WaitForReply.Set();
				}

				/// <summary>
				/// Reads the id at the start of the reply body and advances past it, whether or not
				/// it matches.
				/// </summary>
				public bool ConfirmReqID(byte[] ARR_btSrc, ref int iOffset, ref int iSize)
				{
					return (this.SentReqID == IChDataBuffer.read_UINT32(ARR_btSrc, ref iOffset, ref iSize));
				}

				/// <summary>
				/// Known codes get fixed text; others include the number, such as "Unexpected
				/// command reply from server (4)."
				/// </summary>
				public static string GetDefaultErrorMsg(uint uStatusCode)
				{
					switch ( uStatusCode )
					{
						case SSH_FX_BadMessage :
						{
							return "Invalid server data packet received.";
						}

						case SSH_FX_NoSuchFile :
						{
							return "No such file.";
						}

						case SSH_FX_PermissionDenied :
						{
							return "Permission denied.";
						}
					}

					return string.Format("Unexpected command reply from server ({0}).", uStatusCode);
				}
			}	// IChReply class ends

			/// <summary>
			/// Default list builder used by parse_NAME and ResolveSymLinks; subclasses can supply
			/// another list or item type. The indexer throws InvalidCastException for an element of
			/// another type.
			/// </summary>
			public class IChFileTransferItemListBuilder : IIChFileTransferItemListBuilder, IEnumerable
			{
				public System.Collections.IList Items { get; protected set; }

				public int Count => Items.Count;

				public ValvoVia.Terminal.IChFileTransferItem this[int index]
				{
					get
					{
						if ( this.Items[index] is ValvoVia.Terminal.IChFileTransferItem ChItem )
						{
							return (ChItem);
						}

						throw new InvalidCastException();
					}
				}

				public IChFileTransferItemListBuilder()
				{
					this.Items = CreateItemList();
				}

				protected virtual System.Collections.IList CreateItemList()
				{
					return (new List<ValvoVia.Terminal.IChFileTransferItem>());
				}

				public IEnumerator GetEnumerator()
				{
					return (this.Items.GetEnumerator());
				}

				public virtual ValvoVia.Terminal.IChFileTransferItem CreateItem(string strName, ValvoVia.Terminal.IChFileTransferItem.EnumFileType enFileType)
				{
					return (new ValvoVia.Terminal.IChFileTransferItem(strName, enFileType));
				}

				public virtual void AddItem(ValvoVia.Terminal.IChFileTransferItem NewItem)
				{
					this.Items.Add(NewItem);
				}
			}	// IChFileTransferItemListBuilder class ends

			/// <summary>
			/// The members that parse_NAME and ResolveSymLinks use: create and add items, and
			/// enumerate them.
			/// </summary>
			public interface IIChFileTransferItemListBuilder : IEnumerable
			{
				int Count { get; }

				ValvoVia.Terminal.IChFileTransferItem this[int index] { get; }

				ValvoVia.Terminal.IChFileTransferItem CreateItem(string strName, ValvoVia.Terminal.IChFileTransferItem.EnumFileType enFileType);
				void AddItem(ValvoVia.Terminal.IChFileTransferItem NewItem);
			}
		}	// IChSFTP class ends

		/// <summary>
		/// Connects the common transfer handler to an SCP client. Channel state and error text come
		/// from the client, cleanup drops the client's status, and a user abort also aborts the
		/// client.
		/// </summary>
		public class IChFileTransferHandler_SCP : IChFileTransferHandler
		{
			protected IChSCP m_SCP_client;

			public override bool CanTransferData => m_SCP_client.CanTransferData;

			public IChFileTransferHandler_SCP(IChSCP ScpClient)
			{
				m_SCP_client = ScpClient;
			}

			protected override string GetClientErrorMsg()
			{
				return (m_SCP_client.ErrorMsg);
			}

			public override void Cleanup()
			{
				m_SCP_client.RemoveFileTransferStatus();
				base.Cleanup();
			}

			public override void AbortByUser()
			{
				base.AbortByUser();
				m_SCP_client.Abort();
			}
		}	// IChFileTransferHandler_SCP class ends

		public class IChFileTransferHandler_ScpDownload : IChFileTransferHandler_SCP
		{
			public IChFileTransferHandler_ScpDownload(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage, string strLocalRootFolderAbsPath)
				: base(new IChSCP_download(CoreSSH2, enCharCodePage, strLocalRootFolderAbsPath))
			{
			}

			/// <summary>
			/// Passes the handler's own status object to the client, so progress appears on the
			/// handler.
			/// </summary>
			public Task<bool> DownloadAsync(IChSCP_download.IChCommandLineBlob CmdLineBlob)
			{
				return ((m_SCP_client as IChSCP_download).DownloadAsync(CmdLineBlob, m_FileTransferStatus));
			}
		}

		public class IChFileTransferHandler_ScpUpload : IChFileTransferHandler_SCP
		{
			public IChFileTransferHandler_ScpUpload(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
				: base(new IChSCP_upload(CoreSSH2, enCharCodePage))
			{
			}

			public Task<bool> UploadAsync(string strRemoteRootFolderPath, System.Collections.IList FileTransferItemList)
			{
				return ((m_SCP_client as IChSCP_upload).UploadAsync(strRemoteRootFolderPath, FileTransferItemList, m_FileTransferStatus));
			}
		}

		/// <summary>
		/// Supplies the SFTP status subtype through CreateInstance, which the download and upload
		/// helpers cast to. A user abort closes the SFTP channel.
		/// </summary>
		public class IChFileTransferHandler_SFTP : IChFileTransferHandler
		{
			protected IChSFTP m_SFTP_client;

			public override bool CanTransferData => m_SFTP_client.CanTransferData;

			public IChFileTransferHandler_SFTP(IChSFTP SftpClient)
			{
				m_SFTP_client = SftpClient;
			}

			protected override IChFileTransferStatus CreateInstance()
			{
				return (new IChSFTP.IChSftpFileTransferStatus());
			}

			protected override string GetClientErrorMsg()
			{
				return (m_SFTP_client.ErrorMsg);
			}

			public override void Cleanup()
			{
				m_SFTP_client.RemoveFileTransferStatus();
				base.Cleanup();
			}

			public override void AbortByUser()
			{
				base.AbortByUser();
				m_SFTP_client.Close();
			}
		}	// IChFileTransferHandler_SFTP class ends

		/// <summary>
		/// Walks the requested remote items. Files are downloaded into the current local folder;
		/// folders are created locally, listed with links resolved, and processed recursively.
		/// </summary>
		public class IChFileTransferHandler_SftpDownload : IChFileTransferHandler_SFTP
		{
			private string m_strLocalRootFolderAbsPath;

			protected string LocalCurrentFolderAbsPath
			{
				get
				{
					ArgumentNullException.ThrowIfNull(m_FileTransferStatus, "m_FileTransferStatus");
					return (Path.Combine(m_strLocalRootFolderAbsPath, m_FileTransferStatus.LocalFolderPath));
				}
			}

			public IChFileTransferHandler_SftpDownload(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage, string strLocalRootFolderAbsPath)
				: base(new IChSFTP(CoreSSH2, enCharCodePage))
			{
				m_strLocalRootFolderAbsPath = strLocalRootFolderAbsPath;
			}

			/// <summary>
			/// Opens the SFTP channel once for all items, stops at an abort and closes the channel
			/// after the loop. It returns true when the loop ends; a failed remote open throws out
			/// of this method.
			/// </summary>
			public async Task<bool> DownloadAsync(string strRemoteFolderPath, System.Collections.IList RemoteItems)
			{
				this.m_FileTransferStatus.Reset();
				await this.m_SFTP_client.OpenAsync();

				foreach ( IChFileTransferItem RemoteFileItem in RemoteItems )
				{
					if ( m_FileTransferStatus.IsAborted )
					{
						break;
					}

					if ( RemoteFileItem.IsFolder )
					{
						await DownloadAsync_FOLDER(strRemoteFolderPath, RemoteFileItem);
					}
					else
					{
						await DownloadAsync_FILE(strRemoteFolderPath, RemoteFileItem);
					}

				}	// End of foreach ( IChFileTransferItem RemoteFileItem )

				this.m_SFTP_client.Close();
				return true;
			}

			/// <summary>
			/// Points the status at the item and its local folder before the download starts.
			/// </summary>
			private Task DownloadAsync_FILE(string strRemoteFolderPath, IChFileTransferItem RemoteFileItem)
			{
				m_FileTransferStatus.Init_DOWNLOAD(RemoteFileItem, this.LocalCurrentFolderAbsPath);
				return (m_SFTP_client.DownloadFileAsync(strRemoteFolderPath, m_FileTransferStatus as IChSFTP.IChSftpFileTransferStatus));
			}

			/// <summary>
			/// Enters the folder in the status relative to the local root, creates it, and lists
			/// it. Each entry is downloaded until an abort or loss of the channel, and then the
			/// folder is left.
			/// </summary>
			private async Task DownloadAsync_FOLDER(string strRemoteFolderPath, IChFileTransferItem RemoteFileItem)
			{
				strRemoteFolderPath = IChSFTP.EnsureLastPathSeparator(strRemoteFolderPath) + RemoteFileItem.Name;
				m_FileTransferStatus.EnterFolder(RemoteFileItem.Name, m_strLocalRootFolderAbsPath);

				Directory.CreateDirectory(this.LocalCurrentFolderAbsPath);

				IChSFTP.IChFileTransferItemListBuilder BUILDR_items = new IChSFTP.IChFileTransferItemListBuilder();
				await m_SFTP_client.GetFileItemsAsync(strRemoteFolderPath, BUILDR_items, true);
				foreach ( IChFileTransferItem ChCurrentFileItem in BUILDR_items )
				{
					if ( m_FileTransferStatus.IsAborted || !m_SFTP_client.CanTransferData )
					{
						break;
					}

					if ( ChCurrentFileItem.IsFolder )
					{
						await DownloadAsync_FOLDER(strRemoteFolderPath, ChCurrentFileItem);
					}
					else
					{
						await DownloadAsync_FILE(strRemoteFolderPath, ChCurrentFileItem);
					}

				}	// End of foreach ( IChFileTransferItem ChCurrentFileItem )

				// Reset status in this folder level
				m_FileTransferStatus.ExitFolder(this.CanTransferData);
			}
		}	// IChFileTransferHandler_SftpDownload class ends

		/// <summary>
		/// Uploads local files and folders. Folders are created remotely and their visible entries
		/// uploaded recursively.
		/// </summary>
		public class IChFileTransferHandler_SftpUpload : IChFileTransferHandler_SFTP
		{
			public IChFileTransferHandler_SftpUpload(IChSSH2 CoreSSH2, ValvoVia.Text.CharacterEncoding.CodePage enCharCodePage)
				: base(new IChSFTP(CoreSSH2, enCharCodePage))
			{
			}

			/// <summary>
			/// The status is reset both before and after the channel is opened.
			/// </summary>
			public async Task<bool> UploadAsync(string strRemoteFolderPath, System.Collections.IList FileTransferItemList)
			{
				this.m_FileTransferStatus.Reset();
				await this.m_SFTP_client.OpenAsync();

				this.m_FileTransferStatus.Reset();

				foreach ( IChFileTransferItem FileTransferItem in FileTransferItemList )
				{
					if ( this.m_FileTransferStatus.IsAborted )
					{
						break;
					}

					// Local file attributes, not the item's own folder flag, decide between the
					// folder and file paths.
					FileAttributes fileAttrs = File.GetAttributes(FileTransferItem.LocalAbsPath);
					if ( (fileAttrs & FileAttributes.Directory) != 0 )
					{
						await UploadAsync_FOLDER(strRemoteFolderPath, FileTransferItem.LocalAbsPath);
					}
					else
					{
						await UploadAsync_FILE(strRemoteFolderPath, FileTransferItem.LocalAbsPath);
					}
				}	// End of foreach ( FileTransferItem )

				this.m_SFTP_client.Close();
				return true;
			}

			private Task UploadAsync_FILE(string strRemoteFolderPath, string strLocalFileAbsPath)
			{
				m_FileTransferStatus.Init_UPLOAD(strLocalFileAbsPath);
				return (m_SFTP_client.UploadFileAsync(strRemoteFolderPath, m_FileTransferStatus as IChSFTP.IChSftpFileTransferStatus));
			}

			/// <summary>
			/// Creates the remote folder, or keeps it when it exists, then uploads the entries.
			/// Hidden entries are skipped, and files need ReadOnly, Archive or Normal set, as in
			/// the SCP upload.
			/// </summary>
			private async Task UploadAsync_FOLDER(string strRemoteFolderPath, string strLocalFolderAbsPath)
			{
				string strLocalParentFolderAbsPath;
				string strFolderName;
				SharedUtil.SplitLastPathItem(strLocalFolderAbsPath, out strLocalParentFolderAbsPath, out strFolderName);

				m_FileTransferStatus.EnterFolder(strFolderName, strLocalParentFolderAbsPath);

				strRemoteFolderPath = IChSFTP.EnsureLastPathSeparator(strRemoteFolderPath) + strFolderName;
				await m_SFTP_client.MakeDirectoryAsync(strRemoteFolderPath);

				IEnumerable<string> LIST_SubLocalPathAbsPath = Directory.EnumerateFileSystemEntries(strLocalFolderAbsPath);
				FileAttributes fileAttrs;
				foreach ( string strSubLocalPathAbsPath in LIST_SubLocalPathAbsPath )
				{
					if ( m_FileTransferStatus.IsAborted || !m_SFTP_client.CanTransferData )
					{
						break;
					}

					fileAttrs = File.GetAttributes(strSubLocalPathAbsPath);
					if ( (fileAttrs & FileAttributes.Hidden) == 0 )
					{
						if ( (fileAttrs & FileAttributes.Directory) != 0 )
						{
							await UploadAsync_FOLDER(strRemoteFolderPath, strSubLocalPathAbsPath);
						}
						else if ( (fileAttrs & (FileAttributes.ReadOnly | FileAttributes.Archive | FileAttributes.Normal)) != 0 )
						{
							await UploadAsync_FILE(strRemoteFolderPath, strSubLocalPathAbsPath);
						}
					}
				}	// End of foreach ( strSubLocalPathAbsPath )

				// Reset status in this folder level
				this.m_FileTransferStatus.ExitFolder(this.CanTransferData);
			}
		}	// IChFileTransferHandler_SftpUpload class ends

		public class UserAuthRequestEventArgs : EventArgs
		{
			public IChUserInputPrompts UserInputPrompts { get; private set; }
			public UserAuthRequestEventArgs(IChUserInputPrompts UserInputPrompts)
			{
				this.UserInputPrompts = UserInputPrompts;
			}
		}

		public class ConfirmRemoteHostEventArgs : EventArgs
		{
			public string HostAddr { get; private set; }
			public int HostPort { get; private set; }
			public IChHostKey HostKey { get; private set; }
			public ConfirmRemoteHostEventArgs(string strHostAddr, int iHostPort, IChHostKey HostKey)
			{
				this.HostAddr = strHostAddr;
				this.HostPort = iHostPort;
				this.HostKey = HostKey;
			}
		}

		/// <summary>
		/// Raised through DispatchToUI when the authentication handler returns prompts for the
		/// user.
		/// </summary>
		public event EventHandler<UserAuthRequestEventArgs> OnUserAuthRequest;
		/// <summary>
		/// Raised through DispatchToUI after the first key exchange. While a handler is attached,
		/// authentication does not start by itself; StartUserAuth has to be called.
		/// </summary>
		public event EventHandler<ConfirmRemoteHostEventArgs> OnConfirmRemoteHost;

		protected IChLoginAgent.QueryCallback m_FUNC_LoginAgentQuery;
		protected IChUserAuthHandler m_UserAuthHandler;

		/// <summary>
		/// Auto-login settings from the session token, handed to the authentication handler once
		/// and then cleared.
		/// </summary>
		protected IChSessionTokenProperties_AutoLogin m_AutoLoginProperties;

		protected ValvoVia.Terminal.Session.UserInputAsyncCallback m_FUNC_UserInputAsync;

		/// <summary>
		/// RSA signature hashes allowed for authentication. SHA1 applies until the server's
		/// server-sig-algs extension replaces it.
		/// </summary>
		private IChHostKey_rsa.EnumSignatureHashFlags m_enRsaSigHashFlags = IChHostKey_rsa.EnumSignatureHashFlags.SHA1;
		protected string m_strUserName = string.Empty;

		protected IChProtocolSettings m_ProtocolSettings;

		/// <summary>
		/// Assembles incoming packets, and during connect also buffers a partly received version
		/// line.
		/// </summary>
		protected IChStreamInPacket m_PACKET_rcvd;

		/// <summary>
		/// Channels opened by this side, searched by local id for each channel message.
		/// </summary>
		protected List<IChChannel> m_LIST_LocalChannels;

		/// <summary>
		/// The key-exchange flag decides whether Close sends DISCONNECT. The authentication flag
		/// decides whether later authentication messages are still processed.
		/// </summary>
		protected bool m_bIsKeyExDone;
		protected bool m_bIsUserAuthDone;

		private bool m_bIgnoreDebugMsg;
		/// <summary>
		/// Last debug message shown, used to skip consecutive repeats.
		/// </summary>
		private string m_strLastDebugMsg;

		/// <summary>
		/// The settings object is shared by the packet assembler and every channel created later.
		/// </summary>
		public IChSSH2(IIChTerminalScreen TerminalScreen)
			: base(TerminalScreen)
		{
			this.m_ProtocolSettings = new IChProtocolSettings();

			this.m_PACKET_rcvd = new IChStreamInPacket(this.m_ProtocolSettings);

			this.m_LIST_LocalChannels = new List<IChChannel>();
		}

		public void SetLoginAgentQueryCallback(IChLoginAgent.QueryCallback LoginAgentQueryFunc)
		{
			this.m_FUNC_LoginAgentQuery = LoginAgentQueryFunc;
		}

		public override string GetRemoteAddressCaption(bool bLongText = false) => base.GetTcpAddressCaption(bLongText, SSHConst.DefaultPortNumber, m_strUserName);

		/// <summary>
		/// Adds the server's ident and, once ciphers are active, cipher, MAC and compression lines;
		/// each shows one name when both directions match. Enabled forwardings follow.
		/// </summary>
		public override async Task<string> GetConnectionInfoAsync()
		{
			string strRet = await base.GetConnectionInfoAsync();

			if ( !string.IsNullOrEmpty(m_ProtocolSettings.REMOTE.SoftwareIdent) )
			{
				strRet += $" ({m_ProtocolSettings.REMOTE.SoftwareIdent})";
			}

			if ( m_ProtocolSettings.LOCAL.Cipher != null && m_ProtocolSettings.REMOTE.Cipher != null )
			{
				GetConnectionInfo_CIPHER(out var strLocal, out var strRemote);
				strLocal = FormatConnectionInfo(strLocal, strRemote, "{0} (local) / {1} (server)");
				if ( !string.IsNullOrEmpty(strLocal) )
				{
					strRet += FormatAsConnectionInfoLine("Cipher", strLocal, true);
				}

				GetConnectionInfo_MAC(out strLocal, out strRemote);
				strLocal = FormatConnectionInfo(strLocal, strRemote, "{0} (local) / {1} (server)");
				if ( !string.IsNullOrEmpty(strLocal) )
				{
					strRet += FormatAsConnectionInfoLine("MAC", strLocal, true);
				}

				GetConnectionInfo_COMPRESSION(out strLocal, out strRemote);
				strLocal = FormatConnectionInfo(strLocal, strRemote, "{0} (local) / {1} (server)");
				if ( !string.IsNullOrEmpty(strLocal) )
				{
					strRet += FormatAsConnectionInfoLine("Compression", strLocal, true);
				}
			}

			var strForwardings = GetEnabledForwardings();
			if ( !string.IsNullOrEmpty(strForwardings) )
			{
				strRet += FormatAsConnectionInfoLine("Enabled Forwardings", strForwardings, true);
			}

			return (strRet);
		}

		/// <summary>
		/// Resets the packet assembler, records the server's ident and routes further received
		/// bytes to the packet loop, then sends this side's ident with the line ending the caller
		/// chose.
		/// </summary>
		private void StartSession(string strRemoteSoftwareIdent, string strSoftwareIdentEnd)
		{
			this.m_PACKET_rcvd.Init();

			m_ProtocolSettings.REMOTE.SoftwareIdent = strRemoteSoftwareIdent;

			this.m_FUNC_ProcessData = this.ProcessReceivedData_SESSION;
			this.SOCKET_SendData(ByteUtil.StringToAsciiByteArray(m_ProtocolSettings.LOCAL.SoftwareIdent + strSoftwareIdentEnd));
		}

		/// <summary>
		/// Feeds bytes to the packet assembler and handles each complete packet by its message id.
		/// An incomplete packet stays buffered for the next call, and a negative increment reports
		/// corruption. Message ids not listed are dropped. It returns the upper bound, so the whole
		/// block counts as used.
		/// </summary>
		private int ProcessReceivedData_SESSION(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
		{
			while ( iOffset < iOffsetUpperBound )
			{
				if ( !m_PACKET_rcvd.StreamIn(ARR_btData, iOffset, iOffsetUpperBound - iOffset, out var iOffsetIncr) )
				{
					if ( iOffsetIncr < 0 )
					{
						PostErrorEvent(EnumErrorCode.CorruptedPacket);
					}
					break; // while loop
				}

				iOffset += iOffsetIncr;
				var btMsgID = m_PACKET_rcvd.read_BYTE();
				switch ( btMsgID )
				{
					case SSH_MSG_Disconnect.MsgID :
					{
						ProcessPayload_DISCONNECT();
					}
					break;

					case SSH2Protocol.MSG_DEBUG :
					{
						int _;
						for ( _ = m_LIST_LocalChannels.Count - 1; _ >= 0; _-- )
						{   // Some SSH servers always send debug messages; skip them while a channel receives data
							if ( m_LIST_LocalChannels[_].LOCAL.OnChannelData != null )
							{
								break;
							}
						}
						// _ ends at -1 only when no channel has a data callback.
						if ( _ >= 0 )
						{
							break;
						}

						ProcessPayload_DEBUG();
					}
					break;

					case SSH_MSG_ExtInfo.MsgID :
					case SSH_MSG_KexInit.MsgID: case SSH_MSG_NewKeys.MsgID:
					case SSH_MSG_KexDhReply.MsgID: case SSH2Protocol.MSG_KEX_DH_GEX_REPLY:
					{
						ProcessPayload_KEX(btMsgID);
					}
					break;

					// SERVICE_ACCEPT is acted on only before authentication completes.
					case SSH_MSG_ServiceAccept.MsgID :
					{
						if ( !m_bIsUserAuthDone )
						{
							UserAuth_SERVICE_ACCEPT();
						}
					}
					break;

					// Failure, banner and method-specific messages go to the authentication
					// handler, which may build a reply and prompts for the user. When it cannot
					// process the message, a failure message is reported as a bad response and the
					// others as a method failure. When authentication is done or no handler
					// exists, the message is reported as unexpected.
					case SSH_MSG_UserAuthFailure.MsgID :
					case SSH_MSG_UserAuthBanner.MsgID :
					case SSH_MSG_UserAuthSpecial.MsgID :
					{
						EnumErrorCode enUserAuthErrorCode = EnumErrorCode.UnexpectedUserAuthMsg;

						if ( (m_bIsUserAuthDone == false) && (m_UserAuthHandler != null) )
						{
							IChUserInputPrompts UserInputPrompts;
							IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);

							if ( m_UserAuthHandler.Process(btMsgID, m_PACKET_rcvd, PACKET_send, out UserInputPrompts) )
							{
								if ( PACKET_send.IsEmpty() == false )
								{
									SendPacket(PACKET_send);
								}

								if ( (UserInputPrompts != null) && (OnUserAuthRequest != null) )
								{
									DispatchToUI(() =>
									{
										OnUserAuthRequest.Invoke(this, new UserAuthRequestEventArgs(UserInputPrompts));
									});
								}

								enUserAuthErrorCode = EnumErrorCode.NoError;
							}
							else
							{
								enUserAuthErrorCode = (btMsgID == SSH_MSG_UserAuthFailure.MsgID) ?
												EnumErrorCode.BadUserAuthResponse : EnumErrorCode.UserAuthMethodFailed;
							}
						}

						if ( enUserAuthErrorCode != EnumErrorCode.NoError )
						{
							PostErrorEvent(enUserAuthErrorCode);
						}
					}
					break;

					// Offers the credentials to the login agent and resets compression state. The
					// first time only, it notifies the method and calls OnUserAuthDone. The
					// handler is dropped afterwards.
					case SSH_MSG_UserAuthSuccess.MsgID :
					{
						AddToLoginAgent();
						m_ProtocolSettings.ResetCompression();

						if ( m_bIsUserAuthDone == false )
						{
							m_UserAuthHandler?.Method?.OnUserAuthSuccess();

							m_bIsUserAuthDone = true;
							OnUserAuthDone();
						}

						m_UserAuthHandler = null;
					}
					break;

					case SSH_MSG_ChannelOpen.MsgID :
					case SSH_MSG_ChannelOpenConfirmation.MsgID :
					case SSH_MSG_ChannelOpenFailure.MsgID :
					case SSH_MSG_ChannelWindowAdjust.MsgID :
					case SSH_MSG_ChannelData.MsgID :
					case SSH_MSG_ChannelExtendedData.MsgID :
					case SSH_MSG_ChannelEOF.MsgID :
					case SSH_MSG_ChannelClose.MsgID :
					case SSH_MSG_ChannelRequest.MsgID :
					case SSH_MSG_ChannelRequestSuccess.MsgID :
					case SSH_MSG_ChannelRequestFailure.MsgID :
					{
						ProcessPayload_CHANNEL(btMsgID);
					}
					break;
				}
				m_PACKET_rcvd.Empty();
			}

			return (iOffsetUpperBound);
		}

		/// <summary>
		/// Routes channel messages by their recipient channel id, which is this side's local id.
		/// Messages for unknown ids are dropped.
		/// </summary>
		protected virtual void ProcessPayload_CHANNEL(byte btMsgID)
		{
			IChChannel CHANNEL_target = null;

			switch ( btMsgID )
			{
				case SSH_MSG_ChannelOpen.MsgID :
				{   // Check here so any SSH server who wants us to set the transparent proxy by opening channel won't cause unexpected consequence
					ProcessPayload_CHANNEL_OPEN();
				}
				break;

				case SSH_MSG_ChannelRequest.MsgID :
				{	// SSH_MSG_CHANNEL_REQUEST, SSH_MSG_CHANNEL_REQUEST_SUCCESS and SSH_MSG_CHANNEL_REQUESTED_FAILURE share the same leading 5 bytes
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( CHANNEL_target != null )
					{
						m_PACKET_rcvd.ReadSkip_STRING();	// Request name
						if ( m_PACKET_rcvd.read_BOOL() ) // bWantReply
						{   // SSH_MSG_CHANNEL_REQUEST requested reply
							this.ChannelMsg_SendRequestReply(CHANNEL_target.REMOTE.ID, false);	// Always return false to indicate we don't support any channel request message
						}
					}
				}
				break;

				// Adds the server's grant to this side's send window and wakes a sender waiting in
				// ChannelMsg_SendData.
				case SSH_MSG_ChannelWindowAdjust.MsgID :
				{
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( CHANNEL_target != null )
					{
						Interlocked.Add(ref CHANNEL_target.LOCAL.DataWindowSize, (int) m_PACKET_rcvd.read_UINT32());	// Bytes to add
						CHANNEL_target.LOCAL.DataWindowReady.Set();
					}
				}
				break;

				// Marks the server's side finished; the channel's EOF callback decides what
				// follows, such as IChExec closing the channel.
				case SSH_MSG_ChannelEOF.MsgID :
				{
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( CHANNEL_target != null )
					{
						CHANNEL_target.REMOTE.SetStateFlag(IChChannel.EnumStateFlags.eof);

						if ( CHANNEL_target.LOCAL.OnChannelMsg_EOF != null )
						{
							CHANNEL_target.LOCAL.OnChannelMsg_EOF(CHANNEL_target, btMsgID, m_PACKET_rcvd);
						}
					}
				}
				break;

				// Marks the server side closed and wakes any blocked sender so it sees the channel
				// gone. The channel is removed from the list before its close callback runs.
				case SSH_MSG_ChannelClose.MsgID :
				{
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( CHANNEL_target != null )
					{
						CHANNEL_target.REMOTE.ClearStateFlag(IChChannel.EnumStateFlags.opened);
						CHANNEL_target.REMOTE.SetStateFlag(IChChannel.EnumStateFlags.closed);

						// Force the channel to continue...
						CHANNEL_target.LOCAL.DataWindowReady.Set();
						LocalChannels_REMOVE(CHANNEL_target);

						if ( CHANNEL_target.LOCAL.OnChannelMsg_CLOSE != null )
						{
							CHANNEL_target.LOCAL.OnChannelMsg_CLOSE(CHANNEL_target, btMsgID, m_PACKET_rcvd);
						}
					}
				}
				break;

				case SSH_MSG_ChannelOpenConfirmation.MsgID :
				case SSH_MSG_ChannelOpenFailure.MsgID :
				{
					ChannelMsg_ProcessOpenReply(btMsgID);
				}
				break;

				// Data is delivered only while the local side is open and a callback is set, but
				// the window is charged for every data message. The charge is the data plus 9
				// bytes (message byte, channel id, string length), so 1000 bytes charge 1009.
				case SSH_MSG_ChannelData.MsgID :
				{
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( CHANNEL_target != null )
					{
						var uStrDataStart = m_PACKET_rcvd.read_STRING(out var uStrDataOffset, out var uStrDataSize);

						if ( (uStrDataSize > 0) && (uStrDataStart != null) )
						{
							if ( CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.opened) &&
									(CHANNEL_target.LOCAL.OnChannelData != null) )
							{
								CHANNEL_target.LOCAL.OnChannelData(CHANNEL_target, uStrDataStart, uStrDataOffset, uStrDataSize);
							}
						}

						ChannelMsg_SendWindowAdjust(CHANNEL_target, uStrDataSize + sizeof(byte) + sizeof(uint) * 2);
					}
				}
				break;

				// Extended data such as stderr is charged 4 more bytes for its type field: 1013
				// for 1000 bytes.
				case SSH_MSG_ChannelExtendedData.MsgID :
				{
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( CHANNEL_target != null )
					{
						uint uDataType = m_PACKET_rcvd.read_UINT32();
						var uStrDataStart = m_PACKET_rcvd.read_STRING(out var uStrDataOffset, out var uStrDataSize);

						if ( (uStrDataSize > 0) && (uStrDataStart != null) )
						{
							if ( CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.opened) &&
									(CHANNEL_target.LOCAL.OnChannelExtData != null) )
							{
								CHANNEL_target.LOCAL.OnChannelExtData(CHANNEL_target, uDataType, uStrDataStart, uStrDataOffset, uStrDataSize);
							}
						}

						ChannelMsg_SendWindowAdjust(CHANNEL_target, uStrDataSize + sizeof(byte) + sizeof(uint) * 3);
					}
				}
				break;

				// Routes the server's answer to this side's latest channel request.
				case SSH_MSG_ChannelRequestSuccess.MsgID :
				case SSH_MSG_ChannelRequestFailure.MsgID :
				{
					CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
					if ( (CHANNEL_target != null) && (CHANNEL_target.LOCAL.OnChannelMsg_RequestReply != null) )
					{
						CHANNEL_target.LOCAL.OnChannelMsg_RequestReply(CHANNEL_target, btMsgID, m_PACKET_rcvd);
					}
				}
				break;
			}	// End of switch ( btMsgID )
		}

		/// <summary>
		/// Refuses every channel the server tries to open, answering the sender's channel id with
		/// unknown-channel-type.
		/// </summary>
		protected virtual void ProcessPayload_CHANNEL_OPEN()
		{
			m_PACKET_rcvd.ReadSkip_STRING();	// Request type
			ChannelMsg_SendOpenFailure(m_PACKET_rcvd.read_UINT32(), SSH2Protocol.OPEN_UNKNOWN_CHANNEL_TYPE);
		}

		/// <summary>
		/// Searches from the newest channel backwards.
		/// </summary>
		protected IChChannel LocalChannels_FIND(uint uLocalChannelID)
		{
			for ( int _ = m_LIST_LocalChannels.Count - 1; _ >= 0; _-- )
			{
				if ( m_LIST_LocalChannels[_].LOCAL.ID == uLocalChannelID )
				{
					return (m_LIST_LocalChannels[_]);
				}
			}

			return (null);
		}

		/// <summary>
		/// Gives the channel the next id from the settings and registers it, so the open reply can
		/// find it before the open is sent.
		/// </summary>
		protected IChChannel LocalChannels_CREATE()
		{
			IChChannel CHANNEL_new = new IChChannel(m_ProtocolSettings);
			CHANNEL_new.LOCAL.ID = m_ProtocolSettings.GetNextChannelID();

			m_LIST_LocalChannels.Add(CHANNEL_new);

			return (CHANNEL_new);
		}

		protected void LocalChannels_REMOVE(IChChannel CHANNEL_selected)
		{
			m_LIST_LocalChannels.Remove(CHANNEL_selected);
		}

		/// <summary>
		/// Opens a 'session' channel with the session window and packet size constants.
		/// </summary>
		protected void ChannelMsg_SendOpen_SESSION(IChChannel CHANNEL_selected)
		{
			ChannelMsg_SendOpen(CHANNEL_selected, "session", SSHConst.ChannelInitWindowSize_SESSION, SSHConst.ChannelMaxPacketSize_SESSION);
		}

		/// <summary>
		/// Does nothing once the server side is open. Records on the REMOTE half the window and
		/// packet size that this side grants the server, which ChannelMsg_SendWindowAdjust later
		/// refills. Then sends the type, local id, window and maximum packet size, plus any
		/// type-specific data.
		/// </summary>
		protected void ChannelMsg_SendOpen(IChChannel CHANNEL_target, string strOpenType, int iInitWindowSize, int iMaxPacketSize, byte[] ARR_btTypeData = null)
		{
			if ( CHANNEL_target.REMOTE.IsStateFlagSet(IChChannel.EnumStateFlags.opened) )
			{
				return;
			}

			CHANNEL_target.REMOTE.DataInitWindowSize = CHANNEL_target.REMOTE.DataWindowSize = iInitWindowSize;
			CHANNEL_target.REMOTE.MaxPacketSize = iMaxPacketSize;

			IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;
			PACKET_send.WriteStart(SSH_MSG_ChannelOpen.MsgID);
			PACKET_send.append_STRING(ByteUtil.StringToAsciiByteArray(strOpenType));
			PACKET_send.append_UINT32(CHANNEL_target.LOCAL.ID);
			PACKET_send.append_UINT32((uint) iInitWindowSize);
			PACKET_send.append_UINT32((uint) iMaxPacketSize);

			if ( ARR_btTypeData != null )
			{
				PACKET_send.append_BLOB(ARR_btTypeData);
			}

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// Confirms a channel the server opened, echoing the server's id and the window this side
		/// grants it.
		/// </summary>
		protected void ChannelMsg_SendOpenConfirmation(IChChannel CHANNEL_target)
		{
			IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;
			PACKET_send.WriteStart(SSH_MSG_ChannelOpenConfirmation.MsgID);
			PACKET_send.append_UINT32(CHANNEL_target.REMOTE.ID);
			PACKET_send.append_UINT32(CHANNEL_target.LOCAL.ID);
			PACKET_send.append_UINT32((uint) CHANNEL_target.REMOTE.DataWindowSize);
			PACKET_send.append_UINT32((uint) CHANNEL_target.REMOTE.MaxPacketSize);

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// Both the description and the language tag are sent empty.
		/// </summary>
		protected void ChannelMsg_SendOpenFailure(uint uRemoteChannelID, uint uReasonCode)
		{   // uReasonCode can be SSH_OPEN_*
			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);

			PACKET_send.WriteStart(SSH_MSG_ChannelOpenFailure.MsgID);
			PACKET_send.append_UINT32(uRemoteChannelID);
			PACKET_send.append_UINT32(uReasonCode);
			PACKET_send.append_STRING(null);
			PACKET_send.append_STRING(null);

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// ARR_btTypeData is appended raw; an iTypeDataSize below 0 means the whole array. Callers
		/// pass fields that are already encoded, such as the length-prefixed command line.
		/// </summary>
		protected void ChannelMsg_SendRequest(IChChannel CHANNEL_target, string strRequestType, bool bWantReply,
				byte[] ARR_btTypeData = null, int iTypeDataSize = -1)
		{
			IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;
			PACKET_send.WriteStart(SSH_MSG_ChannelRequest.MsgID);
			PACKET_send.append_UINT32(CHANNEL_target.REMOTE.ID);
			PACKET_send.append_STRING(ByteUtil.StringToAsciiByteArray(strRequestType));
			PACKET_send.append_BOOL(bWantReply);

			if ( ARR_btTypeData != null )
			{
				if ( iTypeDataSize < 0 )
				{
					iTypeDataSize = ARR_btTypeData.Length;
				}

				PACKET_send.append_BLOB(ARR_btTypeData, 0, iTypeDataSize);
			}

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// Returns true only for success; a failure also writes an error status line naming the
		/// request.
		/// </summary>
		protected bool ChannelMsg_ConfirmRequest(byte btMsgID, string strChannelRequestName)
		{
			switch ( btMsgID )
			{
				case SSH_MSG_ChannelRequestSuccess.MsgID :
				return (true);

				case SSH_MSG_ChannelRequestFailure.MsgID :
				{   // We do not use this function to validate the established connection
					WriteStatusLine(_CONST_strStatusHeader_ERROR + strChannelRequestName + " request failed");
				}
				break;
			}

			return (false);
		}

		/// <summary>
		/// Answers the server's request on its channel id with success or failure.
		/// </summary>
		protected void ChannelMsg_SendRequestReply(uint uRemoteChannelID, bool bSuccess)
		{
			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);

			byte btMsgID = bSuccess ? SSH_MSG_ChannelRequestSuccess.MsgID : SSH_MSG_ChannelRequestFailure.MsgID;
			PACKET_send.WriteStart(btMsgID);
			PACKET_send.append_UINT32(uRemoteChannelID);

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// For a confirmation, stores the server's channel id and the window and packet size it
		/// grants on the LOCAL half, which is used when sending, and marks both halves open. The
		/// open callback then runs for both confirmation and failure.
		/// </summary>
		protected void ChannelMsg_ProcessOpenReply(byte btMsgID)
		{
			IChChannel CHANNEL_target = this.LocalChannels_FIND(m_PACKET_rcvd.read_UINT32());
			if ( CHANNEL_target == null )
			{
				return;
			}

			if ( btMsgID == SSH_MSG_ChannelOpenConfirmation.MsgID )
			{
				CHANNEL_target.REMOTE.ID = m_PACKET_rcvd.read_UINT32();
				CHANNEL_target.REMOTE.SetStateFlag(IChChannel.EnumStateFlags.opened);

				CHANNEL_target.LOCAL.DataWindowSize = (int) m_PACKET_rcvd.read_UINT32();
				CHANNEL_target.LOCAL.MaxPacketSize = (int) m_PACKET_rcvd.read_UINT32();
				CHANNEL_target.LOCAL.SetStateFlag(IChChannel.EnumStateFlags.opened);
			}

			if ( CHANNEL_target.LOCAL.OnChannelMsg_OpenReply != null )
			{
				CHANNEL_target.LOCAL.OnChannelMsg_OpenReply(CHANNEL_target, btMsgID, m_PACKET_rcvd);
			}
		}

		/// <summary>
		/// Charges received bytes to the window granted to the server. Once it falls below both 16
		/// maximum packets and half the initial size, it is refilled to the initial size. Example:
		/// initial 1,000,000 and maximum packet 32,768 give thresholds 524,288 and 500,000; with
		/// 480,000 left, 520,000 bytes are granted.
		/// </summary>
		protected void ChannelMsg_SendWindowAdjust(IChChannel CHANNEL_target, int iUsedWindowSize)
		{
			CHANNEL_target.REMOTE.DataWindowSize -= iUsedWindowSize;

			if ( (CHANNEL_target.REMOTE.DataWindowSize < (CHANNEL_target.REMOTE.MaxPacketSize * 16)) &&
					(CHANNEL_target.REMOTE.DataWindowSize < (CHANNEL_target.REMOTE.DataInitWindowSize / 2)) )
			{
				IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;

				int iBytesToAdd = CHANNEL_target.REMOTE.DataInitWindowSize - CHANNEL_target.REMOTE.DataWindowSize;
				if ( iBytesToAdd < 0 )
				{
					iBytesToAdd = CHANNEL_target.REMOTE.DataInitWindowSize;
				}

				PACKET_send.WriteStart(SSH_MSG_ChannelWindowAdjust.MsgID);
				PACKET_send.append_UINT32(CHANNEL_target.REMOTE.ID);
				PACKET_send.append_UINT32((uint) iBytesToAdd);

				PACKET_send.WriteEnd(this.SendPacket);

				CHANNEL_target.REMOTE.DataWindowSize += iBytesToAdd;
			}
		}

		/// <summary>
		/// Waits while a key exchange is running, then sends in chunks limited by the server's
		/// window and by its maximum packet size less 32 bytes. With no window left it waits up to
		/// 3 s for an adjust and checks again. It stops when either half is no longer open, even if
		/// data remains. Example: window 100,000, maximum packet 32,768 and 50,000 bytes give
		/// chunks of 32,736 and 17,264.
		/// </summary>
		protected void ChannelMsg_SendData(IChChannel CHANNEL_target, byte[] ARR_btSend, int iOffset, int iSize)
		{
			if ( (CHANNEL_target == null) || (ARR_btSend == null) || (iSize <= 0) )
			{
				return;
			}

			m_ProtocolSettings.NewSessionKeyExDone.Wait();
			while ( (iSize > 0) && CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.opened) &&
							CHANNEL_target.REMOTE.IsStateFlagSet(IChChannel.EnumStateFlags.opened) )
			{
				int iBytesToSend = CHANNEL_target.LOCAL.DataWindowSize;
				if ( iBytesToSend > iSize )
				{
					iBytesToSend = iSize;
				}

				if ( (iBytesToSend + 32) > CHANNEL_target.LOCAL.MaxPacketSize )
				{
					iBytesToSend = CHANNEL_target.LOCAL.MaxPacketSize - 32;
				}

				if ( iBytesToSend <= 0 )
				{
					CHANNEL_target.LOCAL.DataWindowReady.WaitOne(3 * 1000);
					continue;
				}
	
				IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;
				PACKET_send.WriteStart(SSH_MSG_ChannelData.MsgID);
				PACKET_send.append_UINT32(CHANNEL_target.REMOTE.ID);
				PACKET_send.append_UINT32((uint) iBytesToSend);
				PACKET_send.append_BLOB(ARR_btSend, iOffset, iBytesToSend);

				PACKET_send.WriteEnd(this.SendPacket);

				iOffset += iBytesToSend;
				iSize -= iBytesToSend;

				// Interlocked, because window adjusts from the receive path add to the same field.
				Interlocked.Add(ref CHANNEL_target.LOCAL.DataWindowSize, 0 - iBytesToSend);
			}	// End of while ( (iSize > 0) ...
		}

		/// <summary>
		/// Sets closed and clears opened before sending, so a second call returns early and
		/// ChannelMsg_SendData stops for this channel.
		/// </summary>
		protected void ChannelMsg_SendClose(IChChannel CHANNEL_target)
		{
			if ( CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.closed) )
			{
				return;
			}

			CHANNEL_target.LOCAL.SetStateFlag(IChChannel.EnumStateFlags.closed);
			CHANNEL_target.LOCAL.ClearStateFlag(IChChannel.EnumStateFlags.opened);

			IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;
			PACKET_send.WriteStart(SSH_MSG_ChannelClose.MsgID);
			PACKET_send.append_UINT32(CHANNEL_target.REMOTE.ID);

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// Sends EOF at most once for each channel.
		/// </summary>
		protected void ChannelMsg_SendEOF(IChChannel CHANNEL_target)
		{
			if ( CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.eof) )
			{
				return;
			}

			CHANNEL_target.LOCAL.SetStateFlag(IChChannel.EnumStateFlags.eof);

			IChPacket PACKET_send = CHANNEL_target.PACKET_ChannelMsgOut;
			PACKET_send.WriteStart(SSH_MSG_ChannelEOF.MsgID);
			PACKET_send.append_UINT32(CHANNEL_target.REMOTE.ID);

			PACKET_send.WriteEnd(this.SendPacket);
		}

		/// <summary>
		/// EOF callback that answers the server's EOF with a close unless this side already closed.
		/// </summary>
		protected void OnChannelEOF_CloseChannel(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd)
		{   // Callback for LOCAL.OnChannelMsg_EOF
			if ( !CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.closed) )
			{
				ChannelMsg_SendClose(CHANNEL_target);
			}
		}

		/// <summary>
		/// Scans for the server's ident line before packets start. Printable text begins a line,
		/// and at CR or LF the line is checked, including any part buffered from an earlier block.
		/// Lines not starting with "SSH-" are skipped. "SSH-2.0-" starts the session with a CRLF
		/// ending, "SSH-1.99-" with LF, and any other version reports a mismatch. It returns the
		/// offset after the ident line.
		/// </summary>
		private int ProcessReceivedData_CONNECT(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
		{
			// 0 when an earlier block left part of a line buffered, so the start of this block
			// continues that line.
			int iStartOfMsgBeforeVersionInfo = m_PACKET_rcvd.IsEmpty() ? -1 : 0;

			while ( iOffset < iOffsetUpperBound )
			{
				if ( (ARR_btData[iOffset] == 0x0D) || (ARR_btData[iOffset] == 0x0A) )
				{
					string strRemoteSoftwareIdent = m_PACKET_rcvd.GetRawDataAsASCII(true);

					if ( (iStartOfMsgBeforeVersionInfo >= 0) && (iOffset > iStartOfMsgBeforeVersionInfo) )
					{
						strRemoteSoftwareIdent += ByteUtil.ByteArrayToAsciiString(ARR_btData, iStartOfMsgBeforeVersionInfo, iOffset - iStartOfMsgBeforeVersionInfo);
					}

					if ( ARR_btData[iOffset] == 0x0D )
					{	// In case of "\r\n" ending
						if ( ((iOffset + 1) < iOffsetUpperBound) && (ARR_btData[iOffset + 1] == 0x0A) )
						{
							++ iOffset;
						}
					}

					++ iOffset;
					iStartOfMsgBeforeVersionInfo = -1;

					if ( !string.IsNullOrEmpty(strRemoteSoftwareIdent) &&
							(strRemoteSoftwareIdent.Length > "SSH-".Length) &&
							(strRemoteSoftwareIdent.Substring(0, "SSH-".Length).CompareTo("SSH-") == 0) )
					{
						// At least one character must follow "SSH-2.0-".
						if ( (strRemoteSoftwareIdent.Length > ("SSH-".Length + "2.0-".Length)) &&
								(strRemoteSoftwareIdent.Substring("SSH-".Length, "2.0-".Length).CompareTo("2.0-") == 0) )
						{
							StartSession(strRemoteSoftwareIdent, "\r\n");
							return (iOffset);
						}
						else if ( (strRemoteSoftwareIdent.Length > ("SSH-".Length + "1.99-".Length)) &&
								(strRemoteSoftwareIdent.Substring("SSH-".Length, "1.99-".Length).CompareTo("1.99-") == 0) )
						{
							StartSession(strRemoteSoftwareIdent, "\n");
							return (iOffset);
						}

						// SSH-1.x is not supported
						this.PostErrorEvent(EnumErrorCode.VersionMismatch);
						return (iOffsetUpperBound);
					}
				}
				else
				{
					if ( (iStartOfMsgBeforeVersionInfo < 0) && (ARR_btData[iOffset] >= 0x20) )
					{
						iStartOfMsgBeforeVersionInfo = iOffset;
					}
					++ iOffset;
				}
			}	// End of while loop

			if ( iStartOfMsgBeforeVersionInfo >= 0 )
			{   // Keep the pending text until the rest of the line arrives
				m_PACKET_rcvd.append_BLOB(ARR_btData, iStartOfMsgBeforeVersionInfo, iOffsetUpperBound - iStartOfMsgBeforeVersionInfo);
			}

			return (iOffsetUpperBound);
		}

		/// <summary>
		/// Falls back to StrAltSrc, the built-in default list, when no preference is set.
		/// </summary>
		internal byte[] StringToAsciiByteArray(string StrSrc, string StrAltSrc)
		{
			return (ByteUtil.StringToAsciiByteArray(string.IsNullOrEmpty(StrSrc) ? StrAltSrc : StrSrc));
		}

		/// <summary>
		/// Answers the server's KEXINIT and saves its payload. This side's KEXINIT has a random
		/// cookie and the preferred or default algorithm lists, with the same list for both
		/// directions. "ext-info-c" is added to the key exchange list so the server may send
		/// EXT_INFO. This payload is saved too, because the exchange hash covers both. If the
		/// exchange can start, KEXINIT is sent, followed by the method's first packet.
		/// </summary>
		protected void KeyExchangeGot_KEXINIT()
		{
			m_ProtocolSettings.NewSessionKey = new IChSessionKey(m_ProtocolSettings);
			m_ProtocolSettings.NewSessionKey.SaveKexInitPayload(m_PACKET_rcvd.ClonePayload(), true);

			byte[] ARR_btMethod;
			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);

			PACKET_send.WriteStart(SSH_MSG_KexInit.MsgID);
			PACKET_send.append_BLOB(IChCipher.RandomBytes(SSHConst.KeyExCookieSize));

			EnumErrorCode enErrorCode_Kex;
			string strPref = m_ProtocolSettings.PREF.KeyEx;
			if ( string.IsNullOrEmpty(strPref) )
			{
				strPref = IChMethodsManager_KEYEX.GetDefaultMethodNames() ?? string.Empty;
			}
			PACKET_send.append_STRING(ByteUtil.StringToAsciiByteArray(strPref + (string.IsNullOrEmpty(strPref) ? "" : ",") + "ext-info-c"));

			PACKET_send.append_STRING(StringToAsciiByteArray(m_ProtocolSettings.PREF.HostKey, IChMethodsManager_HOSTKEY.GetDefaultMethodNames()));

			ARR_btMethod = StringToAsciiByteArray(m_ProtocolSettings.PREF.Cipher, IChMethodsManager_CIPHER.GetDefaultMethodNames());
			PACKET_send.append_STRING(ARR_btMethod);	// C2S Encryption algorithms
			PACKET_send.append_STRING(ARR_btMethod);	// S2C Encryption algorithms

			ARR_btMethod = StringToAsciiByteArray(m_ProtocolSettings.PREF.MAC, IChMethodsManager_MAC.GetDefaultMethodNames());
			PACKET_send.append_STRING(ARR_btMethod);	// C2S MAC algorithms
			PACKET_send.append_STRING(ARR_btMethod);	// S2C MAC algorithms

			ARR_btMethod = StringToAsciiByteArray(m_ProtocolSettings.PREF.Compression, IChMethodsManager_COMPRESSION.GetDefaultMethodNames());
			PACKET_send.append_STRING(ARR_btMethod);	// C2S Compression algorithms
			PACKET_send.append_STRING(ARR_btMethod);	// S2C Compression algorithms

			PACKET_send.append_STRING(null);	// C2S Languages
			PACKET_send.append_STRING(null);	// S2C Languages

			// The first-kex-packet-follows flag is false, and the reserved field is 0.
			PACKET_send.append_BOOL(false);
			PACKET_send.append_UINT32(0);

			m_ProtocolSettings.NewSessionKey.SaveKexInitPayload(PACKET_send.WriteEnd(true), false);

			if ( m_ProtocolSettings.NewSessionKey.KeyExchange_INIT(out enErrorCode_Kex) )
			{
				SendPacket(PACKET_send);

				if ( m_ProtocolSettings.NewSessionKey.KeyExchange_START(PACKET_send) )
				{
					this.SendPacket(PACKET_send);
					return;
				}

				enErrorCode_Kex = EnumErrorCode.KeyExFailed;
			}

			PostErrorEvent(enErrorCode_Kex);
		}

		/// <summary>
		/// Passes the server's key exchange reply to the method. A false result is reported as a
		/// host key verification failure, and a reply with no exchange started as a key exchange
		/// failure.
		/// </summary>
		protected void KeyExchangeGot_KEXDH_REPLY(byte btReplyMsgID)
		{
			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
			if ( (m_ProtocolSettings.NewSessionKey != null) && (m_ProtocolSettings.NewSessionKey.COMMON.KeyEx != null) )
			{
				if ( m_ProtocolSettings.NewSessionKey.KeyExchange_REPLY(btReplyMsgID, m_PACKET_rcvd, PACKET_send) )
				{
					SendPacket(PACKET_send);
				}
				else
				{
					PostErrorEvent(EnumErrorCode.HostKeyVerificationFailed);
				}
			}
			else
			{
				PostErrorEvent(EnumErrorCode.KeyExFailed);
			}
		}

		/// <summary>
		/// Activates the new keys only when both ciphers are ready and, for a cipher that cannot
		/// authenticate data itself, its MAC is ready too. The session id comes from the first
		/// exchange hash and is kept across later exchanges. The receive handlers are refreshed for
		/// the new keys.
		/// </summary>
		protected bool KeyExchangeGot_NEWKEYS()
		{
			if ( (m_ProtocolSettings.NewSessionKey != null) && (m_ProtocolSettings.NewSessionKey.COMMON.ExchangeHash != null) &&
					(m_ProtocolSettings.NewSessionKey.LOCAL.Cipher != null && m_ProtocolSettings.NewSessionKey.LOCAL.Cipher.IsReady) &&
					(m_ProtocolSettings.NewSessionKey.REMOTE.Cipher != null && m_ProtocolSettings.NewSessionKey.REMOTE.Cipher.IsReady) )
			{
				bool bGotAllCipherSettings = true;
				if ( m_ProtocolSettings.NewSessionKey.LOCAL.Cipher.CanVerify == false )
				{
					if ( ((m_ProtocolSettings.NewSessionKey.LOCAL.MAC == null) || !m_ProtocolSettings.NewSessionKey.LOCAL.MAC.IsReady) )
					{
						bGotAllCipherSettings = false;
					}
				}
				if ( m_ProtocolSettings.NewSessionKey.REMOTE.Cipher.CanVerify == false )
				{
					if ( ((m_ProtocolSettings.NewSessionKey.REMOTE.MAC == null) || !m_ProtocolSettings.NewSessionKey.REMOTE.MAC.IsReady) )
					{
						bGotAllCipherSettings = false;
					}
				}

				if ( bGotAllCipherSettings )
				{
					m_ProtocolSettings.COMMON.HostKey = m_ProtocolSettings.NewSessionKey.COMMON.HostKey;

					m_ProtocolSettings.LOCAL.Cipher = m_ProtocolSettings.NewSessionKey.LOCAL.Cipher;
					m_ProtocolSettings.LOCAL.MAC = m_ProtocolSettings.NewSessionKey.LOCAL.MAC;
					m_ProtocolSettings.LOCAL.Compression = m_ProtocolSettings.NewSessionKey.LOCAL.Compression;

					m_ProtocolSettings.REMOTE.Cipher = m_ProtocolSettings.NewSessionKey.REMOTE.Cipher;
					m_ProtocolSettings.REMOTE.MAC = m_ProtocolSettings.NewSessionKey.REMOTE.MAC;
					m_ProtocolSettings.REMOTE.Compression = m_ProtocolSettings.NewSessionKey.REMOTE.Compression;

					if ( (m_ProtocolSettings.COMMON.SessionID == null) || (m_ProtocolSettings.COMMON.SessionID.Length == 0) )
					{
						m_ProtocolSettings.COMMON.SessionID = m_ProtocolSettings.NewSessionKey.COMMON.ExchangeHash;
					}

					m_bIsKeyExDone = true;
					m_ProtocolSettings.NewSessionKey = null;

					m_PACKET_rcvd.RefreshDataHandlers();

					return (true);
				}
			}

			PostErrorEvent(EnumErrorCode.KeyExFailed);
			return (false);
		}

		/// <summary>
		/// KEXINIT resets NewSessionKeyExDone, so channel data sends wait until NEWKEYS sets it
		/// again, whether NEWKEYS succeeds or not. After an exchange in an authenticated session
		/// only compression is reset. After the first exchange, the settings are written to the
		/// status, the host is confirmed and, if no UI confirmation is needed, authentication
		/// starts.
		/// </summary>
		private void ProcessPayload_KEX(byte btMsgID)
		{
			switch ( btMsgID )
			{
				case SSH_MSG_KexInit.MsgID :
				{
					m_ProtocolSettings.NewSessionKeyExDone.Reset();
					KeyExchangeGot_KEXINIT();
				}
				break;

				case SSH_MSG_KexDhReply.MsgID : case SSH2Protocol.MSG_KEX_DH_GEX_REPLY :
				{
					KeyExchangeGot_KEXDH_REPLY(btMsgID);
				}
				break;

				case SSH_MSG_NewKeys.MsgID :
				{
					if ( !KeyExchangeGot_NEWKEYS() )
					{
						m_ProtocolSettings.NewSessionKeyExDone.Set();
						return;
					}

					if ( m_bIsUserAuthDone == true )
					{
						m_ProtocolSettings.ResetCompression();
						m_ProtocolSettings.NewSessionKeyExDone.Set();
						return;
					}

					m_ProtocolSettings.NewSessionKeyExDone.Set();
					KeyExchange_WriteSessionStatus();

					if ( ConfirmRemoteHost() )
					{
						StartUserAuth();
					}
				}
				break;

				// EXT_INFO is read only when no key exchange is running. server-sig-algs replaces
				// the RSA flags with the ones listed, so a list without any of the three RSA names
				// leaves NONE.
				case SSH_MSG_ExtInfo.MsgID :
				{
					if ( m_ProtocolSettings.NewSessionKeyExDone.IsSet )
					{
						uint uExtCount = m_PACKET_rcvd.read_UINT32();
						while ( uExtCount-- > 0 )
						{
							string strExtName = m_PACKET_rcvd.read_STRING_ASCII();
							string strExtValue = m_PACKET_rcvd.read_STRING_ASCII();

							if ( strExtName == "server-sig-algs" )
							{
								m_enRsaSigHashFlags = IChHostKey_rsa.EnumSignatureHashFlags.NONE;

								var sigHashAlgs = strExtValue.Split(',');
								foreach ( var sigHashAlg in sigHashAlgs )
								{
									switch ( sigHashAlg )
									{
										case "ssh-rsa":
										{
											m_enRsaSigHashFlags |= IChHostKey_rsa.EnumSignatureHashFlags.SHA1;
											break;
										}

										case "rsa-sha2-256":
										{
											m_enRsaSigHashFlags |= IChHostKey_rsa.EnumSignatureHashFlags.SHA256;
											break;
										}

										case "rsa-sha2-512":
										{
											m_enRsaSigHashFlags |= IChHostKey_rsa.EnumSignatureHashFlags.SHA512;
											break;
										}

										default:
										{
											break;
										}
									}
								}
							}
						}
					}
				}
				break;
			}	// End of switch ( btMsgID )
		}

		/// <summary>
		/// Writes the server's ident and one settings line, where differing directions appear as
		/// "a(L)/b(S)". The MAC is included only when neither cipher authenticates data itself, and
		/// compression only when it is not none.
		/// </summary>
		private void KeyExchange_WriteSessionStatus()
		{
			List<string> LIST__StatusLine = new List<string>();

			if ( !string.IsNullOrEmpty(this.m_ProtocolSettings.REMOTE.SoftwareIdent) )
			{
				LIST__StatusLine.Add("SSH server tag: " + this.m_ProtocolSettings.REMOTE.SoftwareIdent);
			}

			if ( (this.m_ProtocolSettings.LOCAL.Cipher != null) && (this.m_ProtocolSettings.REMOTE.Cipher != null) )
			{
				string strSettingsSignature = string.Empty;

				GetConnectionInfo_CIPHER(out var strLocal, out var strRemote);
				KeyExchange_AppendSessionStatusItem(ref strSettingsSignature, strLocal, strRemote, "{0}(L)/{1}(S)");

				if ( (this.m_ProtocolSettings.LOCAL.Cipher?.CanVerify == false) &&
					 (this.m_ProtocolSettings.REMOTE.Cipher?.CanVerify == false) )
				{
					GetConnectionInfo_MAC(out strLocal, out strRemote);
					KeyExchange_AppendSessionStatusItem(ref strSettingsSignature, strLocal, strRemote, "{0}(L)/{1}(S)");
				}

				GetConnectionInfo_COMPRESSION(out strLocal, out strRemote, true);
				KeyExchange_AppendSessionStatusItem(ref strSettingsSignature, strLocal, strRemote, "{0}(L)/{1}(S)");

				if ( !string.IsNullOrEmpty(strSettingsSignature) )
				{
					LIST__StatusLine.Add("SSH settings: " + strSettingsSignature);
				}
			}

			if ( LIST__StatusLine.Count > 0 )
			{
				base.WriteStatusMultiLines(LIST__StatusLine.ToArray());
			}
		}

		private void KeyExchange_AppendSessionStatusItem(ref string strDest, string strLocal, string strRemote, string strTwoItemsFmt)
		{
			AppendConnectionInfo(ref strDest, FormatConnectionInfo(strLocal, strRemote, strTwoItemsFmt));
		}

		/// <summary>
		/// Without a host key it returns false. Without a handler it returns true, so
		/// authentication starts at once. With a handler it raises the event on the UI dispatcher
		/// and returns false, which leaves StartUserAuth to a later call.
		/// </summary>
		protected bool ConfirmRemoteHost()
		{
			if ( this.m_ProtocolSettings.COMMON.HostKey == null )
			{
				return false;
			}

			if ( OnConfirmRemoteHost == null )
			{
				return true;
			}

			var ARGS_confirm = new ConfirmRemoteHostEventArgs(this.m_strRemoteHostName, this.m_iRemotePort, this.m_ProtocolSettings.COMMON.HostKey);
			DispatchToUI(() =>
			{
				OnConfirmRemoteHost(this, ARGS_confirm);
			});

			return false;
		}

		/// <summary>
		/// Sends the userauth service request unless authentication has already finished.
		/// </summary>
		public void StartUserAuth()
		{
			if ( !m_bIsUserAuthDone )
			{
				this.UserAuth_SERVICE_REQUEST();
			}
		}

		protected virtual void OnUserAuthDone()
		{

		}

		protected void AddToLoginAgent()
		{
			var FUNC_LoginAgentQuery = m_FUNC_LoginAgentQuery;
			// Ask the login agent whether it can add an item (returns true when confirming) before constructing a cache item
			if ( (this.m_UserAuthHandler != null) && (this.m_UserAuthHandler.Method != null) &&
					(FUNC_LoginAgentQuery != null) && FUNC_LoginAgentQuery(IChLoginAgent.EnumQueryCommand.CanAdd, null) )
			{
				FUNC_LoginAgentQuery(IChLoginAgent.EnumQueryCommand.Add, this.m_UserAuthHandler.Method.CreateLoginAgentCachedItem());
			}
		}

		public void SetUserInputCallback(UserInputAsyncCallback UserInputAsyncFunc)
		{
			m_FUNC_UserInputAsync = UserInputAsyncFunc;
		}

		/// <summary>
		/// Requires the session id from the first key exchange. Creates the authentication handler
		/// with the auto-login settings, which are then cleared so a later request starts without
		/// them. Wires the login agent and feedback callbacks, then requests "ssh-userauth".
		/// </summary>
		protected void UserAuth_SERVICE_REQUEST()
		{
			if ( m_ProtocolSettings.COMMON.SessionID == null )
			{
				throw new ArgumentNullException();
			}

			m_UserAuthHandler = new IChUserAuthHandler(m_strUserName, m_AutoLoginProperties, m_ProtocolSettings, GetRsaSigHashFlags);
			m_AutoLoginProperties = null;

			m_UserAuthHandler.SetLoginAgentQueryCallback(m_ProtocolSettings.COMMON.HostKey, m_FUNC_LoginAgentQuery);
			m_UserAuthHandler.SetFeedbackMsgCallback(m_FUNC_UserInputAsync, DispatchMessageBox, WriteStatusMultiLines);

			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
			PACKET_send.WriteStart(SSH_MSG_ServiceRequest.MsgID);
			PACKET_send.append_STRING(ByteUtil.StringToAsciiByteArray("ssh-userauth"));

			PACKET_send.WriteEnd(this.SendPacket);
		}

		private IChHostKey_rsa.EnumSignatureHashFlags GetRsaSigHashFlags()
		{
			return m_enRsaSigHashFlags;
		}

		/// <summary>
		/// The handler builds the first authentication request. Without a handler, the message is
		/// unexpected.
		/// </summary>
		protected void UserAuth_SERVICE_ACCEPT()
		{
			if ( m_UserAuthHandler == null )
			{
				PostErrorEvent(EnumErrorCode.UnexpectedUserAuthMsg);
				return;
			}

			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
			if ( m_UserAuthHandler.Start(PACKET_send) )
			{
				SendPacket(PACKET_send);
			}
		}

		public IList<string> GetAvailableUserAuthMethods()
		{
			return (m_UserAuthHandler?.GetAvailableMethods());
		}

		/// <summary>
		/// Switches the method. The handler may return prompts for the user and a packet to send at
		/// once.
		/// </summary>
		public bool SetUserAuthMethod(string strMethodName, out IChUserInputPrompts NewUserInputPrompts)
		{
			IChUserAuthHandler UserAuthHandler = m_UserAuthHandler;
			NewUserInputPrompts = null;

			if ( UserAuthHandler != null )
			{
				IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);

				if ( UserAuthHandler.SetMethod(strMethodName, out NewUserInputPrompts, PACKET_send) )
				{
					if ( !PACKET_send.IsEmpty() )
					{
						SendPacket(PACKET_send);
					}

					return (true);
				}
			}

			return (false);
		}

		/// <summary>
		/// Tries the input first as a new request, then as a reply to the current method. A message
		/// from the request check ends with false. If neither applies and a method is selected, it
		/// sends any packet built, or raises the new prompts, and returns false. Without a selected
		/// method it reports that no method matched. Exceptions are reported as unexpected
		/// authentication messages.
		/// </summary>
		public bool CheckUserInputForUserAuth(IList<string> UserInputResponseList, out string strMsg, out IChUserInputPrompts NewUserInputPrompts)
		{
			strMsg = null;
			NewUserInputPrompts = null;

			try
			{
				IChUserAuthHandler UserAuthHandler = m_UserAuthHandler;
				if ( UserAuthHandler == null )
				{
					return (false);
				}

				IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
				if ( UserAuthHandler.CheckUserInputForRequest(UserInputResponseList, out strMsg, PACKET_send) )
				{
					this.SendPacket(PACKET_send);
					return (true);
				}

				if ( !string.IsNullOrEmpty(strMsg) )
				{
					return (false);
				}

				if ( UserAuthHandler.CheckUserInputForReply(UserInputResponseList, out strMsg, out NewUserInputPrompts, PACKET_send) )
				{
					this.SendUserAuthReply(UserInputResponseList);
					return (true);
				}

				if ( UserAuthHandler.IsMethodSelected() == true )
				{
					if ( PACKET_send.IsEmpty() == false )
					{
						this.SendPacket(PACKET_send);
					}
					else if ( (NewUserInputPrompts != null) && (OnUserAuthRequest != null) )
					{
						UserAuthRequestEventArgs ARGS_UserAuthRequest = new UserAuthRequestEventArgs(NewUserInputPrompts);
						DispatchToUI(() =>
						{
							OnUserAuthRequest.Invoke(this, ARGS_UserAuthRequest);
						});
					}

					return (false);
				}

				PostErrorEvent(EnumErrorCode.NoMatchingUserAuth);
			}
			catch (Exception eUnknown)
			{
				PostErrorEvent(EnumErrorCode.UnexpectedUserAuthMsg, eUnknown);
			}

			return (false);
		}

		/// <summary>
		/// Requires a handler and a user name. If the handler cannot build a reply because the user
		/// aborted, the connection is closed; otherwise an error is posted.
		/// </summary>
		public void SendUserAuthReply(IList<string> UserInputResponseList)
		{
			IChUserAuthHandler UserAuthHandler = m_UserAuthHandler;
			if ( UserAuthHandler == null )
			{
				PostErrorEvent(EnumErrorCode.UnexpectedUserAuthMsg);
				return;
			}

			if ( string.IsNullOrEmpty(UserAuthHandler.UserName) )
			{
				PostErrorEvent(EnumErrorCode.NoUserName);
				return;
			}

			IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
			if ( UserAuthHandler.SendUserAuthReply(UserInputResponseList, PACKET_send) )
			{
				SendPacket(PACKET_send);
			}
			else if ( UserAuthHandler.Method?.IsUserAborted == true )
			{	// Just close the connection
				Close();
			}
			else
			{
				PostErrorEvent(EnumErrorCode.UnexpectedUserAuthMsg);
			}
		}

		public override string ConnectionTypeIdentName {
			get { return ("SSH"); }
		}
		public override string ConnectionTypeDisplayName {
			get { return ("SSH"); }
		}

		public bool IsX11ForwardingEnabled => m_ProtocolSettings.ActiveOptionFlags.HasFlag(IChProtocolSettings.EnumOptionFlags.X11Forwarding);
		public bool IsAgentForwardingEnabled => m_ProtocolSettings.ActiveOptionFlags.HasFlag(IChProtocolSettings.EnumOptionFlags.AgentForwarding);
		public IChHostKey HostKey => m_ProtocolSettings.COMMON.HostKey;

		/// <summary>
		/// Comma-separated list such as "X11, authentication agent"; empty when nothing is enabled.
		/// </summary>
		public string GetEnabledForwardings()
		{
			string strRet = string.Empty;

			if ( IsX11ForwardingEnabled )
			{
				AppendConnectionInfo(ref strRet, "X11");
			}
			if ( IsAgentForwardingEnabled )
			{
				AppendConnectionInfo(ref strRet, "authentication agent");
			}

			return (strRet);
		}

		private void GetConnectionInfo_CIPHER(out string strLocal, out string strRemote)
		{
			strLocal = m_ProtocolSettings.LOCAL.Cipher?.GetName();
			strRemote = m_ProtocolSettings.REMOTE.Cipher?.GetName();
		}

		/// <summary>
		/// A cipher that authenticates data itself reports its own name plus " (built-in)" instead
		/// of a MAC name.
		/// </summary>
		private void GetConnectionInfo_MAC(out string strLocal, out string strRemote)
		{
			strLocal = (m_ProtocolSettings.LOCAL.Cipher?.CanVerify == true) ?
					(m_ProtocolSettings.LOCAL.Cipher.GetName() + " (built-in)") : m_ProtocolSettings.LOCAL.MAC?.GetName();

			strRemote = (m_ProtocolSettings.REMOTE.Cipher?.CanVerify == true ) ?
					(m_ProtocolSettings.REMOTE.Cipher.GetName() + " (built-in)") : m_ProtocolSettings.REMOTE.MAC?.GetName();
		}

		/// <summary>
		/// Missing compression is named "none"; with bReturnNullIfNone that becomes null, so the
		/// status line leaves it out.
		/// </summary>
		private void GetConnectionInfo_COMPRESSION(out string strLocal, out string strRemote, bool bReturnNullIfNone = false)
		{
			strLocal = m_ProtocolSettings.LOCAL.Compression?.GetName() ?? "none";
			if ( bReturnNullIfNone && strLocal == "none" )
			{
				strLocal = null;
			}

			strRemote = m_ProtocolSettings.REMOTE.Compression?.GetName() ?? "none";
			if ( bReturnNullIfNone && strRemote == "none" )
			{
				strRemote = null;
			}
		}

		/// <summary>
		/// Null when either side is unknown and one name when both match; otherwise formatted, for
		/// example "x (local) / y (server)".
		/// </summary>
		private string FormatConnectionInfo(string strLocal, string strRemote, string strTwoItemsFmt)
		{
			if ( string.IsNullOrEmpty(strLocal) || string.IsNullOrEmpty(strRemote) )
			{
				return (null);
			}

			return ((strLocal == strRemote) ? strLocal : string.Format(strTwoItemsFmt, strLocal, strRemote));
		}

		/// <summary>
		/// Joins items with ", " and skips empty ones.
		/// </summary>
		private void AppendConnectionInfo(ref string strDest, string strAppend)
		{
			if ( string.IsNullOrEmpty(strAppend) )
			{
				return;
			}

			if ( !string.IsNullOrEmpty(strDest) )
			{
				strDest += ", ";
			}

			strDest += strAppend;
		}

		/// <summary>
		/// Builds "SSH-2.0-&lt;version&gt;_LIB.2.0" plus an optional space-separated comment, cut
		/// to the maximum ident length.
		/// </summary>
		public void SetLocalSoftwareIdent(string strAppVersion, string strComment = null)
		{
			this.m_ProtocolSettings.LOCAL.SoftwareIdent = "SSH-2.0-" + strAppVersion + "_LIB.2.0";
			if ( !string.IsNullOrWhiteSpace(strComment) )
			{
				this.m_ProtocolSettings.LOCAL.SoftwareIdent += " " + strComment;
			}

			if ( m_ProtocolSettings.LOCAL.SoftwareIdent.Length > SSHConst.MaxSoftwareIdentLength )
			{
				m_ProtocolSettings.LOCAL.SoftwareIdent = m_ProtocolSettings.LOCAL.SoftwareIdent.Substring(0, SSHConst.MaxSoftwareIdentLength);
			}
		}

		/// <summary>
		/// Clears channels and protocol state under a lock on the settings. Errors during cleanup
		/// are ignored, so the lock is always released.
		/// </summary>
		protected void Init()
		{
			Monitor.Enter(m_ProtocolSettings);

			try
			{
				for ( int _ = 0; _ < m_LIST_LocalChannels.Count; _ ++ )
				{
					m_LIST_LocalChannels[_].CleanupBeforeDelete();
				}

				m_LIST_LocalChannels.Clear();

				m_ProtocolSettings.ResetForNewSession();
				this.m_PACKET_rcvd.Init();

				this.m_UserAuthHandler = null;
			}
			catch
			{
			}

			Monitor.Exit(m_ProtocolSettings);
		}

		private void SetSSHPreferences(
					string strPref_UserAuth, string strPref_KeyEx, string strPref_HostKey, string strPref_Cipher,
					string strPref_MAC, string strPref_Compression )
		{
			this.m_ProtocolSettings.PREF.UserAuth = strPref_UserAuth;
			this.m_ProtocolSettings.PREF.KeyEx = strPref_KeyEx;

			this.m_ProtocolSettings.PREF.HostKey = strPref_HostKey;
			this.m_ProtocolSettings.PREF.Cipher = strPref_Cipher;
			this.m_ProtocolSettings.PREF.MAC = strPref_MAC;
			this.m_ProtocolSettings.PREF.Compression = strPref_Compression;
		}

		/// <summary>
		/// Resets state and takes the user name and auto-login settings from the token; a missing
		/// user name stops with an error. Copies the key file and algorithm preferences, then
		/// connects with received data routed to the version scanner.
		/// </summary>
		public override void Connect(IChSessionToken SessionToken)
		{
			this.Init();
			m_bIsUserAuthDone = m_bIsKeyExDone = false;
			m_bIgnoreDebugMsg = false;
			m_strLastDebugMsg = null;

			m_strUserName = SessionToken.AutoLogin.UserName;
			m_AutoLoginProperties = SessionToken.AutoLogin;

			if ( string.IsNullOrEmpty(m_strUserName) )
			{
				PostErrorEvent(EnumErrorCode.NoUserName);
				return;
			}

			m_ProtocolSettings.PrivateKeyFolderPath = SessionToken.TCPIP.SSH.PrivateKeyFolderPath;
			m_ProtocolSettings.PrivateKeyFileName = SessionToken.TCPIP.SSH.PrivateKeyFileName;

			if ( SessionToken.ConfigurationProfile != null )
			{
				IChConfigurationProfileProperties_SSH ConfProfileSSH = SessionToken.ConfigurationProfile.CONNECTION.SSH;
				SetSSHPreferences(ConfProfileSSH.UserAuthMethods.Current, ConfProfileSSH.KeyExchangeAlgorithms.Current, ConfProfileSSH.HostKeyAlgorithms.Current,
								ConfProfileSSH.Ciphers.Current, ConfProfileSSH.MACAlgorithms.Current, ConfProfileSSH.CompressionMethods.Current);
			}

			this.m_FUNC_ProcessData = this.ProcessReceivedData_CONNECT;
			this.SOCKET_Connect(SessionToken.TCPIP.RemoteAddress, SessionToken.TCPIP.SSH.RemotePort);
		}

		protected override void OnConnected()
		{
		}

		protected void ThrowException(string strMsg)
		{
			throw new Exception(strMsg);
		}

		/// <summary>
		/// Sends the packet's raw bytes as finished by WriteEnd.
		/// </summary>
		protected void SendPacket(IChPacket SrcPacket)
		{
			SOCKET_SendData(SrcPacket.GetRawData(out var iSize), 0, iSize);
		}

		/// <summary>
		/// Registers a new channel and lets the session object open it. On failure it closes the
		/// session object, unregisters the channel and throws with the session object's error text.
		/// </summary>
		public async Task OpenChannelAsync(IChSessionChannel TargetChannelSession)
		{
			IChChannel CHANNEL_new = LocalChannels_CREATE();
			if ( await TargetChannelSession.OpenChannelAsync(CHANNEL_new) )
			{
				return;
			}

			TargetChannelSession.Close();
			LocalChannels_REMOVE(CHANNEL_new);

			throw new Exception(TargetChannelSession.ErrorMsg);
		}

		public void CloseSession()
		{	// Closes the session channels (SFTP, SCP, exec) opened on this link; the terminal's own channel stays open
			foreach ( IChChannel CHANNEL_each in m_LIST_LocalChannels.ToArray() )
			{
				(CHANNEL_each.ObjUserArgs as IChSessionChannel)?.Close();
			}
		}

		/// <summary>
		/// Sends DISCONNECT only when connected and keys were exchanged, then closes the socket.
		/// </summary>
		public override void Close()
		{
			if ( IsConnected() && this.m_bIsKeyExDone )
			{
				SendPacket_DISCONNECT();
			}

			SOCKET_Close();
		}

		/// <summary>
		/// Skipped without a host key; send errors are ignored.
		/// </summary>
		protected void SendPacket_DISCONNECT(uint uReasonCode = SSH2Protocol.DISCONNECT_BY_APPLICATION, string strDesc = null)
		{
			if ( m_ProtocolSettings.COMMON.HostKey == null )
			{
				return;
			}

			try
			{
				IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
				PACKET_send.WriteStart(SSH_MSG_Disconnect.MsgID);
				PACKET_send.append_UINT32(uReasonCode);
				PACKET_send.append_STRING_UTF8(strDesc);
				PACKET_send.append_STRING(null);

				PACKET_send.WriteEnd(this.SendPacket);
			}
			catch
			{	// Remote host may have closed the connection.
			}
		}

		/// <summary>
		/// Resets protocol and channel state whenever the socket closes, before the base cleanup
		/// runs.
		/// </summary>
		protected override void CleanupOnSocketClose()
		{
			Init();
			base.CleanupOnSocketClose();
		}

		/// <summary>
		/// Sends an IGNORE message with empty data; send errors are ignored.
		/// </summary>
		public void SendIgnoreMsg()
		{
			try
			{
				IChPacket PACKET_send = new IChPacket(m_ProtocolSettings);
				PACKET_send.WriteStart(SSH_MSG_Ignore.MsgID);
				PACKET_send.append_STRING(null);

				PACKET_send.WriteEnd(this.SendPacket);
			}
			catch
			{	// Remote host may have closed the connection.
			}
		}

		/// <summary>
		/// Builds a URL query string from the settings and leaves out empty values. X11 is written
		/// only when enabled, with the display location as its value.
		/// </summary>
		public static string EncodeSettings(string strExecCommand, bool? bEnableX11Forwarding, string strX11DisplayLocation, string strPrivateKeyFileName)
		{
			string strRet = string.Empty;

			strExecCommand = strExecCommand?.Trim();
			if ( !string.IsNullOrEmpty(strExecCommand) )
			{
				UrlHelper.AppendUrlQueryParam(ref strRet, _CONST_strUrlArg_ExecCommand, strExecCommand);
			}

			if ( bEnableX11Forwarding == true )
			{
				UrlHelper.AppendUrlQueryParam(ref strRet, _CONST_strUrlArg_EnableX11, strX11DisplayLocation?.Trim() ?? string.Empty);
			}

			if ( PrivateKeyFileNameToUrlParam(strPrivateKeyFileName?.Trim(), out string strKey, out string strValue) )
			{
				UrlHelper.AppendUrlQueryParam(ref strRet, strKey, strValue);
			}

			return (strRet);
		}

		private static bool PrivateKeyFileNameToUrlParam(string strPrivateKeyFileName, out string strKey, out string strValue)
		{
			strKey = strValue = string.Empty;

			if ( string.IsNullOrEmpty(strPrivateKeyFileName) )
			{
				return (false);
			}

			if ( strPrivateKeyFileName == "<none>" )
			{   // Public key authentication disabled
				strKey = _CONST_strUrlArg_UserAuthPublicKey;
				strValue = false.ToString().ToLowerInvariant();
				return (true);
			}

			if ( strPrivateKeyFileName == PivCard.KeyRefId_ToReservedFileName(PivCard.BT_KEYREFID_AUTH) )
			{
				strKey = _CONST_strUrlArg_PivCardId;
				strValue = ByteUtil.EncodeToHexString(new byte[] { PivCard.BT_KEYREFID_AUTH }).ToLowerInvariant();
				return (true);
			}

			if ( strPrivateKeyFileName == PivCard.KeyRefId_ToReservedFileName(PivCard.BT_KEYREFID_CARDAUTH) )
			{
				strKey = _CONST_strUrlArg_PivCardId;
				strValue = ByteUtil.EncodeToHexString(new byte[] { PivCard.BT_KEYREFID_CARDAUTH }).ToLowerInvariant();
				return (true);
			}

			strKey = _CONST_strUrlArg_PrivateKeyFile;
			if ( strPrivateKeyFileName != "<select-on-login>" )
			{
				strValue = strPrivateKeyFileName;
			}

			return (true);
		}

		public static void DecodeSettings(string strEncodedSettings, out string strExecCommand, out bool? bEnableX11Forwarding, out string strX11DisplayLocation, out string strPrivateKeyFileName)
		{
			int iQueryOffset = 0;
			bool bUsePublicKey = true;

			bEnableX11Forwarding = null;
			strX11DisplayLocation = null;
			strExecCommand = null;
			strPrivateKeyFileName = null;

			while ( UrlHelper.ParseUriQuery(strEncodedSettings, ref iQueryOffset, out string strKey, out string strValue) )
			{
				switch ( strKey )
				{
					case _CONST_strUrlArg_ExecCommand :
					{
						if ( strExecCommand == null )
						{
							strExecCommand = strValue;
						}
					}
					break;

					case _CONST_strUrlArg_EnableX11 :
					{
						if ( !bEnableX11Forwarding.HasValue )
						{
							bEnableX11Forwarding = true;
							strX11DisplayLocation = strValue;
						}
					}
					break;

					case _CONST_strUrlArg_UserAuthPublicKey :
					{
						if ( !StringToValueHelper.ToBool(strValue, true) )
						{
							bUsePublicKey = false;
							strPrivateKeyFileName = "<none>";
						}
					}
					break;

					case _CONST_strUrlArg_PivCardId :
					{
						if ( bUsePublicKey && (strPrivateKeyFileName == null) )
						{
							try
							{
								byte[] ARR_btKeyRefId = ByteUtil.DecodeFromHexString(strValue);
								if ( (ARR_btKeyRefId.Length == 1) && ((ARR_btKeyRefId[0] == PivCard.BT_KEYREFID_AUTH) || (ARR_btKeyRefId[0] == PivCard.BT_KEYREFID_CARDAUTH)) )
								{
									strPrivateKeyFileName = PivCard.KeyRefId_ToReservedFileName(ARR_btKeyRefId[0]);
								}
							}
							catch
							{
							}
						}
					}
					break;

					case _CONST_strUrlArg_PrivateKeyFile :
					{
						if ( bUsePublicKey && (strPrivateKeyFileName == null) )
						{
							strPrivateKeyFileName = !string.IsNullOrEmpty(strValue) ? strValue : "<select-on-login>";
						}
					}
					break;
				}	// End of switch ( strKey )
			}
		}

		/// <summary>
		/// Writes the reason text or code, and the authentication method if authentication was not
		/// finished, then closes the link.
		/// </summary>
		private void ProcessPayload_DISCONNECT()
		{
			uint uReasonCode = m_PACKET_rcvd.read_UINT32();
			string strReasonDesc = StringUtil.GetAsUtf8String(m_PACKET_rcvd.read_STRING(out var uOffset, out var uSize), uOffset, uSize);

			var strUserAuthMethodInUse = m_bIsUserAuthDone ? null : m_UserAuthHandler?.Method?.GetName();

			WriteStatusMultiLines(new string[]
				{
					null,
					"Server terminated the connection:",
					string.IsNullOrEmpty(strReasonDesc) ? $"Reason code {uReasonCode}" : $"{strReasonDesc} ({uReasonCode})"
				});
			if ( !string.IsNullOrEmpty(strUserAuthMethodInUse) )
			{
				WriteStatusLine("User authentication method: {0}", strUserAuthMethodInUse);
			}

			Close();
		}

		/// <summary>
		/// A message equal to the previous one is shown again only when the server marks it
		/// always-display.
		/// </summary>
		private void ProcessPayload_DEBUG()
		{   // Called ONLY IF no OnChannelData callback is present.
			string strMsg;
			bool bShouldAlwaysDisplay = m_PACKET_rcvd.read_BOOL();

			byte[] ARR_btMsg = m_PACKET_rcvd.read_STRING(out var uBlobStart, out var uBlobSize);

			if ( m_bIgnoreDebugMsg )
			{
				return;
			}

			strMsg = StringUtil.GetAsUtf8String(ARR_btMsg, uBlobStart, uBlobSize);

			if ( string.IsNullOrEmpty(strMsg) == false )
			{
				if ( bShouldAlwaysDisplay || (m_strLastDebugMsg != strMsg) )
				{
					// Skip repeated messages
					m_strLastDebugMsg = strMsg;
					WriteStatusLine(_CONST_strStatusHeader_SERVER_LOG + strMsg);
				}
			}
		}
	}
}
