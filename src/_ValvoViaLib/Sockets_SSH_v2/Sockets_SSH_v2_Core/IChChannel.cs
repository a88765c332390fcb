
namespace ValvoVia.Sockets.SSH2 {

	//
	//	===========================
	//	CHANNEL-REQUEST MSG: REPLY
	//	===========================
	//	byte     SSH_MSG_CHANNEL_SUCCESS
	//	uint32   recipient channel
	//
	//	byte     SSH_MSG_CHANNEL_FAILURE
	//	uint32   recipient channel
	//
	//	===========================
	//	CHANNEL-OPEN MSG: ATTEMPTS RESULT
	//	===========================
	//
	//	byte     SSH_MSG_CHANNEL_OPEN_FAILURE
	//	uint32   recipient channel
	//	uint32   reason code
	//	string   description in ISO-10646 UTF-8 encoding [RFC3629]
	//	string   language tag [RFC3066]
	//
	//	byte     SSH_MSG_CHANNEL_OPEN_CONFIRMATION
	//	uint32   recipient channel
	//	uint32   sender channel
	//	uint32   initial window size
	//	uint32   maximum packet size
	//
	public class IChChannel {
		[Flags]
		public enum EnumStateFlags : byte {
			init	= 0x0,
			opened	= 0x1,
			eof		= 0x2,
			closed	= 0x4,
		}

		public enum EnumChannelType {
			Invalid = 0,

			Session = 1,
			X11,
			ForwardedTcpip,
			DirectTcpip,
			AuthAgentOpenSSH,	// SSH Agent Forwarding

			PTY,				// SUB-TYPE OF SESSION
				Shell,				// SUB-TYPE OF PTY
				Exec,				// SUB-TYPE OF PTY

			SftpSubsystem,		// SUB-TYPE OF SESSION

			PresetDirectTcpip,

			JumpPointSubsystem,	// SUB-TYPE OF SESSION
				JumpPointRelay,		// SUB-TYPE OF JumpPointSubsystem
		}

		public struct _LOCAL {
			public uint									ID;
			public int									DataWindowSize;
			public int									MaxPacketSize;

			public AutoResetEvent						DataWindowReady;

			public ChannelMsgCallback					OnChannelMsg_EOF;
			public ChannelMsgCallback					OnChannelMsg_CLOSE;
			public ChannelMsgCallback					OnChannelMsg_OpenReply;
			public ChannelMsgCallback					OnChannelMsg_RequestReply;

			public ChannelDataCallback					OnChannelData;
			public ChannelExtDataCallback				OnChannelExtData;

			private EnumStateFlags	m_enStateFlags;

			public void InitStateFlags(EnumStateFlags enInitFlags = EnumStateFlags.init) {
				m_enStateFlags = enInitFlags;
			}

			public void ClearStateFlag(EnumStateFlags enFlag) {
				m_enStateFlags &= ~enFlag;
			}

			public void SetStateFlag(EnumStateFlags enFlag) {
				m_enStateFlags |= enFlag;
			}

			public bool IsStateFlagSet(EnumStateFlags enFlag) {
				return (m_enStateFlags & enFlag) != 0;
			}
		}

		public struct _REMOTE {
			public uint									ID;
			public int									DataWindowSize;
			public int									DataInitWindowSize;
			public int									MaxPacketSize;

			private EnumStateFlags	m_enStateFlags;

			public void InitStateFlags(EnumStateFlags enInitFlags = EnumStateFlags.init) {
				m_enStateFlags = enInitFlags;
			}

			public void ClearStateFlag(EnumStateFlags enFlag) {
				m_enStateFlags &= ~enFlag;
			}

			public void SetStateFlag(EnumStateFlags enFlag) {
				m_enStateFlags |= enFlag;
			}

			public bool IsStateFlagSet(EnumStateFlags enFlag) {
				return (m_enStateFlags & enFlag) != 0;
			}
		}

		public _LOCAL					LOCAL;
		public _REMOTE					REMOTE;

		public IChPacket				PACKET_ChannelMsgOut	{ get; private set; }

		public EnumChannelType			ChannelType				{ get; private set; }

		public object?					ObjUserArgs				{ get; set; }

		public IChChannel(IChProtocolSettings ProtocolSettings) {
			ChannelType	= EnumChannelType.Invalid;

			LOCAL.InitStateFlags();
			REMOTE.InitStateFlags();

			LOCAL.DataWindowReady		= new AutoResetEvent(false);
			PACKET_ChannelMsgOut		= new IChPacket(ProtocolSettings);
		}

		public void SetChannelType(EnumChannelType enType) {
			ChannelType = enType;
		}

		public void CleanupBeforeDelete() {
			LOCAL.ClearStateFlag(EnumStateFlags.opened);

			LOCAL.DataWindowReady.Set();

			if (ObjUserArgs is IChSSH2.IChSessionChannel) {
				((IChSSH2.IChSessionChannel) ObjUserArgs).Close();
			}
		}
	} //END: class IChChannel

}
