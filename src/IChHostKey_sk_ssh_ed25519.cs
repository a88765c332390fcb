/*
 * Adds security-key Ed25519 host keys on top of the Ed25519 core. The key blob carries an extra
 * application string after the point. Signatures carry flags and a counter, which are folded into
 * the data that is actually verified.
 */
namespace ValvoVia.Sockets.SSH2
{
	public class IChHostKey_sk_ssh_ed25519 : IChHostKey_ssh_ed25519_core
	{
		public const string Name = "sk-ssh-ed25519@openssh.com";

		protected byte[] m_ARR_btApplicationId = ByteUtil.Empty;

		public IChHostKey_sk_ssh_ed25519() : base(Name)
		{
		}

		public override bool Init(byte[] ARR_btKey, int iOffset, int iSize)
		{
			try
			{
				// iSize becomes the end offset, because DoInit and the read that follows take an
				// upper bound rather than a length.
				iSize += iOffset;

				if (DoInit(ARR_btKey, ref iOffset, iSize) == false)
				{
					return false;
				}

				int iPos, iBlobFieldSize;
				iPos = IChPacket.read_STRING(out iBlobFieldSize, ARR_btKey, ref iOffset, iSize);
				// An empty application string fails Init even though DoInit has already imported
				// the key.
				if (iBlobFieldSize > 0)
				{
					m_ARR_btApplicationId = ByteUtil.ExtractByteArray(ARR_btKey, iPos, iBlobFieldSize, false);
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public override bool VerifySignature(byte[] ARR_btTargetData, byte[] ARR_btSig)
		{
			try
			{
				byte[] _ARR_btSignature;
				int iPos, iSize;
				int iOffset = 0;
				if (m_Ed25519 == null)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				if (CheckSSHKeyIdent(ARR_btSig, iPos, iSize) == false)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				if ((iSize != Crypto.IChEd25519.SignatureSize) || ((_ARR_btSignature = ByteUtil.ExtractByteArray(ARR_btSig, iPos, iSize, false)) == null))
				{
					return false;
				}

				byte btFlags = IChPacket.read_BYTE(ARR_btSig, ref iOffset, ARR_btSig.Length);
				uint uiCounter = IChPacket.read_UINT32(ARR_btSig, ref iOffset, ARR_btSig.Length);

				// The Ed25519 check runs over the blob built from the application id, flags,
				// counter and target data, not over the target data itself.
				IChBlobWriter writer = Security.WinWebAuthN.BuildSigningBlob(m_ARR_btApplicationId, btFlags, uiCounter, ARR_btTargetData);
				return m_Ed25519.VerifySignature(writer.GetBytes(), 0, writer.Length, _ARR_btSignature);
			}
			catch
			{
			}
			return false;
		}
	}
}
