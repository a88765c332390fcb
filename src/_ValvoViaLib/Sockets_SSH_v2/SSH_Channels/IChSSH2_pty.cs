namespace ValvoVia.Sockets.SSH2 {

	using ValvoVia.Crypto;
	using ValvoVia.Terminal.Controls;
	using ValvoVia.Terminal.Session;
	using ValvoVia.Terminal.Session.SessionToken;

	// POSSIBLE REQUEST TYPES FROM CLIENT TO SERVER:
	// 
	//		OnChannelMsg ................... MSG ... ATTRIBUTES
	//		------------- .............. ------- ... -----------------------------------------------------------
	//		"pty-req" ...................... PTY ... ALWAYS
	//		"exec" ......................... SHELL .. ALWAYS
	//		"shell" ........................ SHELL .. ALWAYS
	//		"subsystem" .................... SHELL .. optional (file transfer, ...)
	//		"env" .......................... PTY ... optional 
	//		"auth-agent-req@openssh.com" ... PTY ... optional 
	//		"x11-req" ...................... PTY ... optional (server has no display)
	//		"window-change" ................ PTY ... optional (if parameters of pty-req message (PTY) are changed)
	//		"break" ........................ PTY ... optional (if you type break-key in terminal)
	//
	// NOTE: Server cannot initiate such channel requests.
	//

	//=========================================================================================================

	public class IChSSH2_pty : IChSSH2 {
		/// <summary>
		/// Records which forwarding features the user wants. The features the server actually
		/// accepted are tracked separately in m_ProtocolSettings.ActiveOptionFlags.
		/// </summary>
		[Flags]
		protected enum EnumOptionFlags : byte {
			None			= 0,
			X11Forwarding	= 0x1,
			AgentForwarding	= 0x2,
		}

		/// <summary>
		/// This is the main session channel, created in OnUserAuthDone. The request and reply
		/// handlers below use this field rather than their CHANNEL_target argument.
		/// </summary>
		protected IChChannel	m_CHANNEL;
		protected EnumOptionFlags	m_enOptionFlags;

		/// <summary>
		/// A null or empty value makes the PTY reply handler request "shell" instead of "exec".
		/// </summary>
		protected string	m_strExecCommand;
		/// <summary>
		/// Parsed again by DecodeX11DisplayLocation on every use; the parsed result is never
		/// cached.
		/// </summary>
		protected string	m_strX11DisplayLocation;

		/// <summary>
		/// Pending channel requests in a fixed slot order: X11, agent, PTY. Null slots are skipped,
		/// and the whole array becomes null once its last slot has been taken.
		/// </summary>
		private Action[]	m_ARR_ChannelRequestFuncQueue;

		//=====================================================================================================

		private void ChannelMsg_SendRequest_AUTH_AGENT() {
			// The handler is installed before the request is sent, so the reply always finds it.
			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = OnChannelRequestReply_AUTH_AGENT;
			// Want-reply is true because only the server's success or failure answer advances the
			// request chain.
			ChannelMsg_SendRequest(m_CHANNEL, "auth-agent-req@openssh.com", true);
		}

		private void OnChannelRequestReply_AUTH_AGENT(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			// The handler is cleared first so that no later reply is routed here by mistake.
			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

			// The active flag is set only on confirmation. ChannelMsg_OpenNew_AUTH_AGENT checks
			// this flag before accepting agent channels from the server.
			if (ChannelMsg_ConfirmRequest(btMsgID, "Authentication agent forwarding")) {
				m_ProtocolSettings.ActiveOptionFlags |= IChProtocolSettings.EnumOptionFlags.AgentForwarding;
			}

			// The chain continues whether or not the server agreed, so a refused agent request
			// does not block the PTY request.
			ChannelMsg_SendRequestInQueue();
		}

		/// <summary>
		/// Called from ProcessPayload_CHANNEL_OPEN. Returning false makes the caller send an open
		/// failure instead.
		/// </summary>
		protected bool ChannelMsg_OpenNew_AUTH_AGENT(uint uRemoteChannelID) {
			if (!m_ProtocolSettings.ActiveOptionFlags.HasFlag(IChProtocolSettings.EnumOptionFlags.AgentForwarding)) {
				return false;
			}

			IChChannel	CHANNEL;

			CHANNEL		= LocalChannels_CREATE();

			// The packet cursor already stands past the channel type and sender channel, so the
			// next two UINT32 values are the server's window and maximum packet size, stored as
			// this side's sending limits.
			CHANNEL.SetChannelType(IChChannel.EnumChannelType.AuthAgentOpenSSH);

			// NOTE: Already called ProcessPayload_CHANNEL_OPEN().
			CHANNEL.LOCAL.DataWindowSize	= (int) m_PACKET_rcvd.read_UINT32();	// "LOCAL.WINDOW"
			CHANNEL.LOCAL.MaxPacketSize		= (int) m_PACKET_rcvd.read_UINT32();	// "LOCAL.MAXPKT"

			CHANNEL.LOCAL.OnChannelData	= OnChannelData_AUTH_AGENT;
			CHANNEL.LOCAL.OnChannelMsg_EOF	= OnChannelEOF_CloseChannel;

			// Both ends are marked opened before the confirmation leaves, so data that follows it
			// finds a usable channel.
			CHANNEL.LOCAL.SetStateFlag(IChChannel.EnumStateFlags.opened);

			CHANNEL.REMOTE.ID					= uRemoteChannelID;
			CHANNEL.REMOTE.SetStateFlag(IChChannel.EnumStateFlags.opened);
			CHANNEL.REMOTE.DataWindowSize		= SSHConst.ChannelInitWindowSize_AUTH_AGENT;	// 64 KB (initial buffer size, may be increased by REMOTE)
			CHANNEL.REMOTE.DataInitWindowSize	= SSHConst.ChannelInitWindowSize_AUTH_AGENT;	// 64 KB (required buffer size for normal operation)
			CHANNEL.REMOTE.MaxPacketSize		= SSHConst.ChannelMaxPacketSize_AUTH_AGENT;	// 16 KB (max SSH packet payload size, MUST NOT be increased)

			ChannelMsg_SendOpenConfirmation(CHANNEL);

			return true;
		}

		/// <summary>
		/// Agent messages are framed as a UINT32 length followed by a body, and one message may
		/// arrive split over several callbacks. Any incomplete tail is kept in ObjUserArgs and
		/// prepended to the next chunk. For example, a 10-byte chunk whose length field says 20 is
		/// saved whole; a following 14-byte chunk makes 24 bytes, 4 + 20 fits, and the message is
		/// processed.
		/// </summary>
		protected void OnChannelData_AUTH_AGENT(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize) {
			// Data on a channel of any other type gets a failure reply.
			if (CHANNEL_target.ChannelType == IChChannel.EnumChannelType.AuthAgentOpenSSH) {
				uint	uPacketDataLen;

				if (CHANNEL_target.ObjUserArgs != null) {	// PARTIAL SSH AGENT PACKET IN LAST CALLBACK
					int			iOffsetTemp;
					byte[]?		ARR_btTemp;

					ARR_btTemp				= CHANNEL_target.ObjUserArgs as byte[];
					CHANNEL_target.ObjUserArgs	= null;

					// If ObjUserArgs holds something other than a byte array, the saved state is
					// dropped and a failure reply is sent.
					if (ARR_btTemp == null) {
						AuthAgent_SendFailureReply(CHANNEL_target);
						return;
					}

					iOffsetTemp		= ARR_btTemp.Length;
					// The buffer grows to hold the saved bytes plus the new chunk, then receives
					// the chunk after the saved part.
					Array.Resize<byte>(ref ARR_btTemp, iOffsetTemp + iSize);

					if (iSize > 0) {
						Array.Copy(ARR_btData, iOffset, ARR_btTemp, iOffsetTemp, iSize);
					}

					ARR_btData		= ARR_btTemp;
					iOffset			= 0;		// RESET OFFSET
					iSize			= ARR_btTemp.Length;
				}

				// iSize becomes an exclusive end index, which the read calls take as their upper
				// bound.
				iSize	+= iOffset;
				uPacketDataLen	= IChPacket.read_UINT32(ARR_btData, ref iOffset, iSize);

				// The long cast keeps a very large declared length from overflowing the int
				// addition.
				if (iOffset + (long) uPacketDataLen > iSize) { // ALWAYS COPY IN SOURCE AND SAVE IN TARGET
					byte[]	ARR_btTemp;

					ARR_btTemp	= Array.Empty<byte>();

					// Stepping back over the 4-byte length makes the saved copy start at the
					// frame, so the length is read again on the next call.
					iOffset -= 4;
					// The frame is copied into a new array because the source buffer belongs to
					// the caller.
					IChPacket.write_BLOB(ref ARR_btTemp, 0, ARR_btData, iOffset, iSize - iOffset);

					CHANNEL_target.ObjUserArgs	= ARR_btTemp;
					return;
				}

				if (AuthAgent_ProcessRequest(CHANNEL_target, ARR_btData, iOffset, (int) uPacketDataLen)) {
					return;
				}
			}

			AuthAgent_SendFailureReply(CHANNEL_target);
		}

		/// <summary>
		/// The first body byte selects the message type. Returning true means a reply was
		/// dispatched; false makes the caller send a failure status.
		/// </summary>
		private bool AuthAgent_ProcessRequest(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize) {
			byte[]	ARR_btSend;
			int		iLength;

			iSize += iOffset;

			switch (IChPacket.read_BYTE(ARR_btData, ref iOffset, iSize)) {
				case IChSSH_AgentMsg.SSH2_AGENTC_REQUEST_IDENTITIES: {
					// Identity listing needs the login-agent callback, whose query fills
					// ITEM_data.AuthData with the public key blob list.
					if (m_FUNC_LoginAgentQuery != null) {	// GET LIST OF KEYS (ONLY PUBLIC KEYS)
						IChLoginAgent.IChCachedItem		ITEM_data;

						ITEM_data = new IChLoginAgent.IChCachedItem(string.Empty, Array.Empty<byte>(),
						                                            authData:null, null, null);

						if (m_FUNC_LoginAgentQuery(IChLoginAgent.EnumQueryCommand.GetSSHPublicKeyBlobs, ITEM_data)) {
							if (SSHAgentHelper.PackBlob_IDENTITIES_ANSWER(ITEM_data.AuthData as IChPublicKeyBlobList, out ARR_btSend, out iLength)) {
								// The reply is posted through DispatchToUI, like every agent reply
								// in this file.
								DispatchToUI(()=>ChannelMsg_SendData(CHANNEL_target, ARR_btSend, 0, iLength));
								return true;
							}
						}
					}
				} break;

				// The rest of the message, bounded by iSize, is handed to the sign handler.
				case IChSSH_AgentMsg.SSH2_AGENTC_SIGN_REQUEST: {	// SIGN SSH CHALLENGE (AFTER VERIFICATION OF PUBLIC KEY BLOB)
					return AuthAgent_ProcessRequest_SIGN_REQUEST(CHANNEL_target, ARR_btData, iOffset, iSize);
				}
			}

			return false;
		}

		/// <summary>
		/// Unpacks the key blob, challenge and flags. The private key is looked up in the cache by
		/// key type and blob, with a PIV card search as fallback. A key found on a card is added to
		/// the cache after signing, so later requests find it there.
		/// </summary>
		private bool AuthAgent_ProcessRequest_SIGN_REQUEST(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iOffsetUpperBound) {
			if (m_FUNC_LoginAgentQuery == null
			 || !SSHAgentHelper.UnpackBlob_SIGN_REQUEST(ARR_btData, iOffset, iOffsetUpperBound, out IChArraySlice<byte> PublicKeyBlob,
																								out IChArraySlice<byte> SSHChallenge, out uint uFlags)) {
				return false;
			}

			byte[]?	ARR_btPublicKeyBlob;

			ARR_btPublicKeyBlob	= ByteUtil.ExtractByteArray(PublicKeyBlob.Source, PublicKeyBlob.Offset, PublicKeyBlob.Length);

			if (ARR_btPublicKeyBlob == null) {
				return false;
			}

			// The offset now indexes the extracted blob copy, whose first field is the key type
			// string.
			iOffset = 0;	// RESET OFFSET

			IChLoginAgent.IChCachedItem		ITEM_data;
			IChPrivateKeyFile?				PRIVATE_KEY;

			// The key type name read from the start of the blob, together with the blob itself,
			// forms the cache lookup item.
			ITEM_data = new IChLoginAgent.IChCachedItem(IChPacket.read_STRING_ASCII(ARR_btPublicKeyBlob, ref iOffset, ARR_btPublicKeyBlob.Length),
			                                            ARR_btPublicKeyBlob,
			                                            authData:null, null, null);

			if (m_FUNC_LoginAgentQuery(IChLoginAgent.EnumQueryCommand.Find, ITEM_data)) {
				PRIVATE_KEY = ITEM_data.AuthData as IChPrivateKeyFile;	// ASSERT: SSH_TYPE_PRIVATE_KEY
			}
			else {			// NOT IN CACHE
				// ITEM_data set to null marks the key as not cached; the check after signing
				// relies on this.
				ITEM_data	= null;
				PRIVATE_KEY	= IChPrivateKeyFile_PivCard.Create(ARR_btPublicKeyBlob,
				                                               m_FUNC_UserInputAsync);	// MAY REQUEST USER INPUT TO SCAN CARDS
			}

			if (PRIVATE_KEY == null) {
				return false;
			}

			// The owner window comes from the user-input callback, and signing fails here if
			// packing the response fails.
			if (!SSHAgentHelper.PackBlob_SIGN_RESPONSE(IChUserInterfaceArgs.GetOwnerWindow(m_FUNC_UserInputAsync),
				                                       PRIVATE_KEY, SSHChallenge, uFlags, out byte[]? ARR_btSend, out int iLength)) {
				return false;
			}

			DispatchToUI(()=>ChannelMsg_SendData(CHANNEL_target, ARR_btSend, 0, iLength));

			// Only a key newly found on a card is cached; keys that came from the cache are
			// skipped.
			if (ITEM_data == null && PRIVATE_KEY is IChPrivateKeyFile_PivCard) {
				byte[]?	ARR_btBlob;

				IChPublicKeyFile?	PUBLIC_KEY	= ((IChPrivateKeyFile_PivCard) PRIVATE_KEY).PublicKeyFile;

				if (PUBLIC_KEY != null) {
					if ((ARR_btBlob = PUBLIC_KEY.GetAsBlob()) != null) {
						ITEM_data = new IChLoginAgent.IChCachedItem(PUBLIC_KEY.SSHKeyIdent,
						                                            ARR_btBlob,
						                                            PRIVATE_KEY,
						                                            PUBLIC_KEY.Comment,
						                                            ((IChPrivateKeyFile_PivCard) PRIVATE_KEY).ReservedFileName);

						// The result of Add is ignored because the signature has already been
						// dispatched.
						m_FUNC_LoginAgentQuery(IChLoginAgent.EnumQueryCommand.Add, ITEM_data);
					}
				}
			}

			return true;
		}

		private void AuthAgent_SendFailureReply(IChChannel CHANNEL_target) {
			// Every refused or malformed agent request is answered with this status-false packet.
			byte[]	ARR_btSend = SSHAgentHelper.PackBlob_SendStatus(false, out int iLength);

			DispatchToUI(()=>ChannelMsg_SendData(CHANNEL_target, ARR_btSend, 0, iLength));
		}

		//=====================================================================================================

		private void ChannelMsg_SendRequest_X11() {
			// Sixteen random bytes are hex-encoded into 32 ASCII characters and sent as the cookie
			// string.
			byte[]	ARR_btCookieX11		= CryptoHelper.GetRandomBytes(16);
			byte[]	ARR_btSendPayload	= Array.Empty<byte>();
			int		iOffset				= 0;

			ARR_btCookieX11		= ByteUtil.StringToAsciiByteArray(ByteUtil.ByteArrayToHexString(ARR_btCookieX11));

			// The payload order is single-connection flag, auth protocol name, cookie, screen
			// number.
			iOffset	+= IChPacket.write_BOOL(ref ARR_btSendPayload, iOffset, false);				// "single connection" (NOT SUPPORTED)
			iOffset	+= IChPacket.write_STRING(ref ARR_btSendPayload, iOffset, "MIT-MAGIC-COOKIE-1"u8.ToArray());
			iOffset	+= IChPacket.write_STRING(ref ARR_btSendPayload, iOffset, ARR_btCookieX11);
			// For a display location ending in ":10.2", this sends screen number 2.
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) DecodeX11DisplayLocation_ScreenNumber());

			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = OnChannelRequestReply_X11;
			
			ChannelMsg_SendRequest(m_CHANNEL, "x11-req", true, ARR_btSendPayload);
		}

		/// <summary>
		/// Splits "host:D.S" into a host, port = SSHConst.X11ServerBasePortNumber + D, and screen
		/// S. For ":10.2" the result is base+10, screen 2, host "localhost". Non-numeric parts
		/// count as 0, and a missing port leaves the base port with screen 0.
		/// </summary>
		private string DecodeX11DisplayLocation(out int iPortNum, out int iScreenNum) {
			string?	strSocketAddr;

			strSocketAddr	= null;

			// If parsing returns null, the defaults below stay in place and the host becomes
			// "localhost".
			IChConnectUrl?	URL		= IChConnectUrl.Parse(m_strX11DisplayLocation);

			iScreenNum	= 0;
			iPortNum	= SSHConst.X11ServerBasePortNumber;	// DEFAULT

			if (URL != null) {
				int	iIndex;

				strSocketAddr	= URL.Host;

				if (!string.IsNullOrEmpty(URL.Port)) {	//##DISPLAY##.##SCREEN##
					if ((iIndex = URL.Port.IndexOf('.')) >= 0) {
						iScreenNum	= StringToValueHelper.ToInt(URL.Port.Substring(iIndex + 1).Trim(), 0);
						URL.Port	= URL.Port.Substring(0, iIndex);
					}

					iPortNum	+= StringToValueHelper.ToInt(URL.Port.Trim(), 0);	// e.g. :##DISPLAY##.##SCREEN##
				}
			}

			return (strSocketAddr == null || strSocketAddr.Length == 0) ? "localhost" : strSocketAddr;
		}

		/// <summary>
		/// Both wrappers re-parse the display location and keep only the part they need.
		/// </summary>
		private int DecodeX11DisplayLocation_ScreenNumber() {
			DecodeX11DisplayLocation(out _, out int iScreenNum);

			return iScreenNum;
		}

		private int DecodeX11DisplayLocation_PortNumber(out string strX11ServerAddr) {
			strX11ServerAddr	= DecodeX11DisplayLocation(out int iPortNum, out _);

			return iPortNum;
		}

		/// <summary>
		/// Works like the agent reply handler, but for X11.
		/// </summary>
		private void OnChannelRequestReply_X11(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

			if (ChannelMsg_ConfirmRequest(btMsgID, "X11 forwarding")) {
				m_ProtocolSettings.ActiveOptionFlags |= IChProtocolSettings.EnumOptionFlags.X11Forwarding;
			}

			ChannelMsg_SendRequestInQueue();
		}

		/// <summary>
		/// Accepts an X11 channel opened by the server only when the server confirmed x11-req, and
		/// relays it to the local display address and port.
		/// </summary>
		protected bool ChannelMsg_OpenNew_X11(uint uRemoteChannelID) {
			if (!m_ProtocolSettings.ActiveOptionFlags.HasFlag(IChProtocolSettings.EnumOptionFlags.X11Forwarding)) {
				return false;
			}

			string		strServerAddress;
			int			iServerPort;
			int			iMaxWindowSize;
			int			iMaxPacketSize;
			IChChannel	CHANNEL;

			iServerPort		= DecodeX11DisplayLocation_PortNumber(out strServerAddress);
			CHANNEL			= LocalChannels_CREATE();

			// The relay gets ChannelMsg_SendData to pass display output to the server, and
			// OnLocalChannelClose_X11 to shut the channel when the local socket ends.
			CHANNEL.ObjUserArgs	= new IChX11Forwarding(CHANNEL, ChannelMsg_SendData, OnLocalChannelClose_X11,
			                                           strServerAddress, iServerPort);
			// NOTE: Already called ProcessPayload_CHANNEL_OPEN().
			iMaxWindowSize	= (int) m_PACKET_rcvd.read_UINT32();
			iMaxPacketSize	= (int) m_PACKET_rcvd.read_UINT32();

			// The originator address and port are read only to move the cursor past them; their
			// values are discarded.
			m_PACKET_rcvd.read_STRING();	// "Origin System Address"
			m_PACKET_rcvd.read_UINT32();	// "Origin System Port Number"

			CHANNEL.SetChannelType(IChChannel.EnumChannelType.X11);
			
			CHANNEL.LOCAL.DataWindowSize		= iMaxWindowSize;
			CHANNEL.LOCAL.MaxPacketSize			= iMaxPacketSize;
			CHANNEL.LOCAL.SetStateFlag(IChChannel.EnumStateFlags.opened);

			CHANNEL.REMOTE.ID					= uRemoteChannelID;
			CHANNEL.REMOTE.SetStateFlag(IChChannel.EnumStateFlags.opened);
			CHANNEL.REMOTE.DataWindowSize		= SSHConst.ChannelInitWindowSize_X11;	// 2 MB (initial buffer size, may be increased by REMOTE)
			CHANNEL.REMOTE.DataInitWindowSize	= SSHConst.ChannelInitWindowSize_X11;	// 2 MB (required buffer size for normal operation)
			CHANNEL.REMOTE.MaxPacketSize		= SSHConst.ChannelMaxPacketSize_X11;		// 32 KB (max SSH packet payload size, MUST NOT be increased)

			ChannelMsg_SendOpenConfirmation(CHANNEL);

			return true;
		}

		/// <summary>
		/// Runs when the local display socket ends. It does nothing if LOCAL is already closed, and
		/// it skips EOF when REMOTE already carries the eof flag.
		/// </summary>
		private void OnLocalChannelClose_X11(IChChannel CHANNEL_target) {
			if (!CHANNEL_target.LOCAL.IsStateFlagSet(IChChannel.EnumStateFlags.closed)) {
				if (!CHANNEL_target.REMOTE.IsStateFlagSet(IChChannel.EnumStateFlags.eof)) {	// NOT REQUIRED BY SPEC
					ChannelMsg_SendEOF(CHANNEL_target);
				}

				ChannelMsg_SendClose(CHANNEL_target);
			}
		}

		/// <summary>
		/// Adds no behaviour; all relaying is done by IChChannelDataRelaySocket.
		/// </summary>
		private class IChX11Forwarding : IChChannelDataRelaySocket {
			public IChX11Forwarding(IChChannel BaseChannel, ChannelDataCallback SendToRemoteFunc, Action<IChChannel> CloseLocalChannelFunc,
			                              string strSocketAddr, int iSocketPort)
			 : base(BaseChannel, SendToRemoteFunc, CloseLocalChannelFunc, strSocketAddr, iSocketPort) {

			}
		}

		//=====================================================================================================

		public IChSSH2_pty(IIChTerminalScreen TerminalScreen)
		 : base(TerminalScreen) {

		}

		protected void OptionFlags_SET(EnumOptionFlags enOptionFlags) {
			m_enOptionFlags |= enOptionFlags;
		}

		protected void OptionFlags_CLEAR(EnumOptionFlags enOptionFlags) {
			// Clears bits through an int complement; for example, flags 0x3 cleared with 0x1 leave
			// 0x2.
			m_enOptionFlags = (EnumOptionFlags) ((int) m_enOptionFlags & ~ (int) enOptionFlags);
		}

		protected bool OptionFlags_ISSET(EnumOptionFlags enOptionFlags) {
			return m_enOptionFlags.HasFlag(enOptionFlags);
		}

		protected void OptionFlags_ENABLE(EnumOptionFlags enOptionFlags, bool bEnable) {
			if (bEnable) {
				OptionFlags_SET(enOptionFlags);
			}
			else {
				OptionFlags_CLEAR(enOptionFlags);
			}
		}

		//
		//		"echo=off spawn:C:\cmd.exe" ..	For Telnet and SSH TermSessions
		//
		//			spawn[:] <executable>	Name or full path of the executable file to be launched
		//									instead of the command line shell. Only applicable for
		//									SSH and Telnet connections.
		//
		public void SetExecCommand(string? strExecCommand) {
			// Stored unchanged; the PTY reply handler checks for null or empty.
			m_strExecCommand	= strExecCommand;
		}

		/// <summary>
		/// The display location is stored even when forwarding is being disabled.
		/// </summary>
		public void EnableX11Forwarding(bool bEnable, string? strX11DisplayLocation = null) {
			m_strX11DisplayLocation	= strX11DisplayLocation;
			OptionFlags_ENABLE(EnumOptionFlags.X11Forwarding, bEnable);
		}

		/// <summary>
		/// Connect does not set this flag, so it keeps whatever value was set before the
		/// connection.
		/// </summary>
		public void EnableAgentForwarding(bool bEnable) {
			OptionFlags_ENABLE(EnumOptionFlags.AgentForwarding, bEnable);
		}

		//#### INTERFACE: IIChTerminalSocket ####
		public override void Connect(IChSessionToken SessionToken) {
			IChSessionTokenProperties_SSH	PROPS;

			// The token's SSH settings are applied before base.Connect, so they are in place when
			// the session channel is set up later.
			PROPS	= SessionToken.TCPIP.SSH;

			SetExecCommand(PROPS.ExecCommand);

			EnableX11Forwarding(PROPS.X11_EnableForwarding, PROPS.X11_DisplayLocation);

			base.Connect(SessionToken);
		}

		/// <summary>
		/// Creates the main channel, installs its open-reply and close handlers, and only then
		/// sends the session open.
		/// </summary>
		protected override void OnUserAuthDone() {
			m_CHANNEL = LocalChannels_CREATE();

			m_CHANNEL.LOCAL.OnChannelMsg_OpenReply	= OnChannelOpenReply_SESSION_PTY;
			m_CHANNEL.LOCAL.OnChannelMsg_CLOSE		= OnChannelClose;

			ChannelMsg_SendOpen_SESSION(m_CHANNEL);
		}

		private void OnChannelOpenReply_SESSION_PTY(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			m_CHANNEL.LOCAL.OnChannelMsg_OpenReply = null;

			// Any reply other than open confirmation ends setup with an error, and no requests are
			// sent.
			if (btMsgID != IChSSH2.SSH2_MSG_CHANNEL_OPEN_CONFIRMATION) {
				PostErrorEvent(EnumErrorCode.ChannelOpenFailed);
				return;
			}

			m_CHANNEL.SetChannelType(IChChannel.EnumChannelType.Session);

			// Clearing the active flags makes incoming x11 and agent opens fail until the new
			// requests are confirmed.
			m_ProtocolSettings.ActiveOptionFlags	&= ~ (IChProtocolSettings.EnumOptionFlags.X11Forwarding |
			                                              IChProtocolSettings.EnumOptionFlags.AgentForwarding);

			if (OptionFlags_ISSET(EnumOptionFlags.X11Forwarding) && m_FUNC_LoginAgentQuery == null) {
				OptionFlags_CLEAR(EnumOptionFlags.X11Forwarding);	// X11 FORWARDING REQUIRES AUTH-AGENT
			}

			// For example, with only agent forwarding the queue is [null, agent, PTY]. The first
			// drain skips the null and sends the agent request; the agent reply then sends PTY and
			// the queue becomes null.
			if (m_enOptionFlags != EnumOptionFlags.None) {	// CHANNEL-REQUESTS FOR ALL FEATURES
				m_ARR_ChannelRequestFuncQueue = new Action[] { OptionFlags_ISSET(EnumOptionFlags.X11Forwarding)     ? ChannelMsg_SendRequest_X11        : null,
				                                               OptionFlags_ISSET(EnumOptionFlags.AgentForwarding) ? ChannelMsg_SendRequest_AUTH_AGENT : null,
				                                               ChannelMsg_SendRequest_PTY };

				ChannelMsg_SendRequestInQueue();
			}
			else {
				// With no queue, later calls to ChannelMsg_SendRequestInQueue return at once.
				m_ARR_ChannelRequestFuncQueue = null;

				ChannelMsg_SendRequest_PTY();
			}
		}

		/// <summary>
		/// Clears the reply handler, then runs the first non-null slot after nulling it, so each
		/// request is sent only once.
		/// </summary>
		private void ChannelMsg_SendRequestInQueue() {
			if (m_CHANNEL != null) {
				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;
			}

			if (m_ARR_ChannelRequestFuncQueue == null) {
				return;
			}

			Action?	FUNC_Request;

			for (int indexRequest = 0; indexRequest < m_ARR_ChannelRequestFuncQueue.Length; indexRequest++) {
				if ((FUNC_Request = m_ARR_ChannelRequestFuncQueue[indexRequest]) != null) {
					m_ARR_ChannelRequestFuncQueue[indexRequest] = null;

					// Taking the last slot drops the array before the call, so a later drain
					// returns immediately.
					if (indexRequest + 1 >= m_ARR_ChannelRequestFuncQueue.Length) {
						m_ARR_ChannelRequestFuncQueue = null;
					}

					// The action installs its own reply handler after the clear above.
					FUNC_Request();
					return;
				}
			}

			m_ARR_ChannelRequestFuncQueue = null;
		}

		/// <summary>
		/// The pty-req payload is the terminal answerback as TERM, columns, rows, pixel width,
		/// pixel height, then an empty modes string.
		/// </summary>
		private void ChannelMsg_SendRequest_PTY() {
			byte[]	ARR_btSendPayload	= Array.Empty<byte>();
			int		iOffset				= 0;

			iOffset	+= IChPacket.write_STRING(ref ARR_btSendPayload, iOffset,
			                                  ByteUtil.StringToAsciiByteArray(m_TerminalScreen.TERM.TerminalAnswerback));

			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) m_TerminalScreen.WidthInChar);
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) m_TerminalScreen.HeightInChar);
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) m_TerminalScreen.WidthInPixel);
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) m_TerminalScreen.HeightInPixel);
			iOffset	+= IChPacket.write_STRING(ref ARR_btSendPayload, iOffset, null);// UNDEFINED TERMINAL MODES

			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = OnChannelRequestReply_PTY;
			
			ChannelMsg_SendRequest(m_CHANNEL, "pty-req", true, ARR_btSendPayload);
		}

		/// <summary>
		/// After the PTY succeeds, sends "exec" when a command is set and "shell" otherwise.
		/// </summary>
		private void OnChannelRequestReply_PTY(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

			if (btMsgID != IChSSH2.SSH2_MSG_CHANNEL_SUCCESS) {
				PostErrorEvent(EnumErrorCode.PTYRequestFailed);
				return;
			}

			m_CHANNEL.SetChannelType(IChChannel.EnumChannelType.PTY);

			if (!string.IsNullOrEmpty(m_strExecCommand)) {
				byte[]	ARR_btSendPayload	= Array.Empty<byte>();

				// The command is sent as UTF-8, while the TERM string above is sent as ASCII.
				IChPacket.write_STRING(ref ARR_btSendPayload, 0, System.Text.Encoding.UTF8.GetBytes(m_strExecCommand));

				WriteStatusLine("Requested command: " + m_strExecCommand);

				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = OnChannelRequestReply_EXEC;
				
				ChannelMsg_SendRequest(m_CHANNEL, "exec", true, ARR_btSendPayload);
			}
			else {
				m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = OnChannelRequestReply_SHELL;

				ChannelMsg_SendRequest(m_CHANNEL, "shell", true);
			}
		}

		private void OnChannelRequestReply_EXEC(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

			if (btMsgID != IChSSH2.SSH2_MSG_CHANNEL_SUCCESS) {
				PostErrorEvent(EnumErrorCode.ExecRequestFailed);
				return;
			}

			OnChannelRequestReply_StartSession();
		}

		private void OnChannelRequestReply_SHELL(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			m_CHANNEL.LOCAL.OnChannelMsg_RequestReply = null;

			if (btMsgID != IChSSH2.SSH2_MSG_CHANNEL_SUCCESS) {
				PostErrorEvent(EnumErrorCode.ShellRequestFailed);
				return;
			}

			OnChannelRequestReply_StartSession();
		}

		/// <summary>
		/// Both the exec and shell replies end here; the terminal data handler and the ready link
		/// state are set only at this point.
		/// </summary>
		private void OnChannelRequestReply_StartSession() {
			m_CHANNEL.SetChannelType(IChChannel.EnumChannelType.Shell);

			m_CHANNEL.LOCAL.OnChannelData	= OnChannelData_PTY;

			SetLinkState(EnumLinkState.UserInteractionReady);
		}

		private void OnChannelData_PTY(IChChannel CHANNEL_target, byte[] ARR_btData, int iOffset, int iSize) {
			// The callback takes an end index rather than a count: offset 5 with size 10 is passed
			// as (5, 15).
			m_CALLBACK_OnReceiveData(ARR_btData, iOffset, iOffset + iSize);
		}

		public override void SendData(byte[] ARR_btSend, int iOffset, int iSize) {
			// All outgoing terminal input goes on the main channel.
			ChannelMsg_SendData(m_CHANNEL, ARR_btSend, iOffset, iSize);
		}

		private void OnChannelClose(IChChannel CHANNEL_target, byte btMsgID, IChPacket PACKET_rcvd) {
			// Only the main channel has this handler, and its close disconnects the whole
			// connection.
			if (CHANNEL_target == m_CHANNEL) {
				SendPacket_DISCONNECT(IChSSHUtil.SSH2_DISCONNECT_BY_APPLICATION);
			}
		}

		/// <summary>
		/// Reads the channel type and sender channel, then dispatches. The channel-specific methods
		/// read the remaining fields from the same packet cursor.
		/// </summary>
		protected override void ProcessPayload_CHANNEL_OPEN() {
			// The value 2 is kept for known types that are refused because their forwarding is not
			// active.
			uint	uFAILURE_CODE	= 2;
			uint	uRemoteChannelID;
			var		ARR_btChannelType	= m_PACKET_rcvd.read_STRING(out int iOffset, out int iLength);

			uRemoteChannelID	= m_PACKET_rcvd.read_UINT32();

			switch (ByteUtil.ByteArrayToAsciiString(ARR_btChannelType, iOffset, iLength)) {
				case "x11": {
					if (ChannelMsg_OpenNew_X11(uRemoteChannelID)) {
						return;
					}
				} break;

				case "auth-agent@openssh.com": {
					if (ChannelMsg_OpenNew_AUTH_AGENT(uRemoteChannelID)) {
						return;
					}
				} break;

				default: {
					uFAILURE_CODE = IChSSH2.SSH2_OPEN_UNKNOWN_CHANNEL_TYPE;
				} break;
			}

			ChannelMsg_SendOpenFailure(uRemoteChannelID, uFAILURE_CODE);
		}

		/// <summary>
		/// Want-reply is false, so no reply handler is installed and the request chain is not
		/// affected.
		/// </summary>
		protected void ChannelMsg_SendRequest_TerminalWindowChange(int iWidthInChar, int iHeightInChar, int iWidthInPixel, int iHeightInPixel) {
			byte[]	ARR_btSendPayload	= Array.Empty<byte>();
			int		iOffset				= 0;

			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) iWidthInChar);
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) iHeightInChar);
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) iWidthInPixel);
			iOffset	+= IChPacket.write_UINT32(ref ARR_btSendPayload, iOffset, (uint) iHeightInPixel);

			ChannelMsg_SendRequest(m_CHANNEL, "window-change", false, ARR_btSendPayload);
		}

		public override void NotifyScreenSizeChange(int iWidthInChar, int iHeightInChar, int iWidthInPixel, int iHeightInPixel) {
			ChannelMsg_SendRequest_TerminalWindowChange(iWidthInChar, iHeightInChar, iWidthInPixel, iHeightInPixel);
		}

	} //END: class IChSSH2_pty

}
