namespace ValvoVia.Sockets.SSH2 {

	using System.Collections.Generic;
	using System.Windows;
	using ValvoVia.Crypto;

	// The public keys (blob and comment) that the agent offers in SSH_AGENT_IDENTITIES_ANSWER.
	public class IChPublicKeyBlobList {
		public class IChItem {
			public byte[]	KeyBlob { get; init; }
			public string	Comment { get; init; }
		}

		private readonly List<IChItem>	m_LIST_Items = new List<IChItem>();

		public IReadOnlyList<IChItem>	Items => m_LIST_Items;

		public void Add(byte[] ARR_btKeyBlob, string strComment) {
			m_LIST_Items.Add(new IChItem() { KeyBlob = ARR_btKeyBlob, Comment = strComment ?? string.Empty });
		}
	}

	//=========================================================================================================

	// The agent protocol messages of agent forwarding (draft-miller-ssh-agent): each message is uint32 length, byte type,
	// contents. The requests come in without their length and type; the answers go out whole.
	public static class SSHAgentHelper {

		private static byte[] PackMessage(byte btMsgType, IChBlobWriter CONTENTS, out int iLength) {
			IChBlobWriter	writer = new IChBlobWriter();
			byte[]			ARR_btContents = CONTENTS?.Detach() ?? System.Array.Empty<byte>();

			writer.write_UINT32((uint) (1 + ARR_btContents.Length));
			writer.write_BYTE(btMsgType);
			writer.write_BYTES(ARR_btContents);

			byte[]	ARR_btMessage = writer.Detach();
			iLength = ARR_btMessage.Length;
			return ARR_btMessage;
		}

		// SSH_AGENT_SUCCESS or SSH_AGENT_FAILURE.
		public static byte[] PackBlob_SendStatus(bool bSuccess, out int iLength) {
			return PackMessage(bSuccess ? SSH2Protocol.SSH_AGENT_SUCCESS : SSH2Protocol.SSH_AGENT_FAILURE, null, out iLength);
		}

		// SSH_AGENT_IDENTITIES_ANSWER: uint32 count, then string key blob, string comment for each key.
		public static bool PackBlob_IDENTITIES_ANSWER(IChPublicKeyBlobList PublicKeyBlobs, out byte[] ARR_btSend, out int iLength) {
			if (PublicKeyBlobs == null) {
				ARR_btSend	= null;
				iLength		= 0;
				return false;
			}

			IChBlobWriter	CONTENTS = new IChBlobWriter();

			CONTENTS.write_UINT32((uint) PublicKeyBlobs.Items.Count);
			foreach (IChPublicKeyBlobList.IChItem ITEM in PublicKeyBlobs.Items) {
				CONTENTS.write_STRING(ITEM.KeyBlob);
				CONTENTS.write_STRING_UTF8(ITEM.Comment);
			}

			ARR_btSend = PackMessage(SSH2Protocol.SSH_AGENT_IDENTITIES_ANSWER, CONTENTS, out iLength);
			return true;
		}

		// SSH_AGENTC_SIGN_REQUEST contents: string key blob, string data, uint32 flags.
		public static bool UnpackBlob_SIGN_REQUEST(byte[] ARR_btData, int iOffset, int iOffsetUpperBound, out IChArraySlice<byte> PublicKeyBlob,
																							out IChArraySlice<byte> SSHChallenge, out uint uFlags) {
			PublicKeyBlob	= SSHChallenge = IChArraySlice<byte>.Empty;
			uFlags			= 0;

			if (!ReadSlice(ARR_btData, ref iOffset, iOffsetUpperBound, out PublicKeyBlob)
			 || !ReadSlice(ARR_btData, ref iOffset, iOffsetUpperBound, out SSHChallenge)
			 || !IChBlobReader.consume_UINT32(out uFlags, ARR_btData, ref iOffset, iOffsetUpperBound)) {
				return false;
			}

			return PublicKeyBlob.Length > 0;
		}

		private static bool ReadSlice(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound, out IChArraySlice<byte> Slice) {
			Slice = IChArraySlice<byte>.Empty;

			if (!IChBlobReader.consume_UINT32(out uint uLength, ARR_btData, ref iOffset, iOffsetUpperBound) || uLength > (uint) (iOffsetUpperBound - iOffset)) {
				return false;
			}

			Slice	= new IChArraySlice<byte>(ARR_btData, iOffset, (int) uLength);
			iOffset	+= (int) uLength;
			return true;
		}

		// SSH_AGENT_SIGN_RESPONSE: string signature. The flags pick the RSA signature (rsa-sha2-512, rsa-sha2-256 or ssh-rsa).
		// Signing waits for the key (a security key or card may ask the user): not to be called on the UI thread.
		public static bool PackBlob_SIGN_RESPONSE(Window UIOwnerWindow, IChPrivateKeyFile PrivateKeyFile, IChArraySlice<byte> SSHChallenge, uint uFlags,
																							out byte[] ARR_btSend, out int iLength) {
			CryptoConst.EnumHashTypeNid		enHashType;
			byte[]							ARR_btSignature;

			if ((uFlags & SSH2Protocol.SSH_AGENT_RSA_SHA2_512) != 0) {
				enHashType = CryptoConst.EnumHashTypeNid.SHA512;
			}
			else if ((uFlags & SSH2Protocol.SSH_AGENT_RSA_SHA2_256) != 0) {
				enHashType = CryptoConst.EnumHashTypeNid.SHA256;
			}
			else {
				enHashType = CryptoConst.EnumHashTypeNid.SHA1;
			}

			try {
				ARR_btSignature = PrivateKeyFile?.SignDataAsync(UIOwnerWindow, SSHChallenge.Source, SSHChallenge.Offset, SSHChallenge.Length, enHashType).GetAwaiter().GetResult();
			}
			catch (System.Exception) {
				ARR_btSignature = null;
			}

			if (ARR_btSignature == null || ARR_btSignature.Length == 0) {
				ARR_btSend	= null;
				iLength		= 0;
				return false;
			}

			IChBlobWriter	CONTENTS = new IChBlobWriter();

			CONTENTS.write_STRING(ARR_btSignature);

			ARR_btSend = PackMessage(SSH2Protocol.SSH_AGENT_SIGN_RESPONSE, CONTENTS, out iLength);
			return true;
		}
	}
}
