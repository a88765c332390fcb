using System.Security.Cryptography;

using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2;

// See https://github.com/openssh/openssh-portable/blob/master/PROTOCOL.chacha20poly1305

/*
 * Method: chacha20-poly1305@openssh.com
*/
public class IChCipher_chacha20_poly1305 : IChCipher
{
	public const string Name = "chacha20-poly1305@openssh.com";
	private const int _CONST_MacTagSize = 16;

	private IChChaCha20Poly1305 m_ChaCha20Poly1305;
	private byte[] m_ARR_btComputedMacTag;

	private Action<uint, byte[], int, int, int> m_FUNC_DoCrypt = DoCrypt_NONE;

	/// <summary>
	/// The 64-byte key is passed whole to IChChaCha20Poly1305.Create; Init ignores the IV.
	/// </summary>
	public IChCipher_chacha20_poly1305() : base( Name, 8, 8, 64 )
	{
		MacTagSize = _CONST_MacTagSize;
		m_ARR_btComputedMacTag = new byte[_CONST_MacTagSize];

		CanVerify = true;
	}

	protected override void Dispose( bool bDisposing )
	{
		if ( bDisposing )
		{
			ScrubBytes( ref m_ARR_btComputedMacTag );
		}

		base.Dispose( bDisposing );
	}

	public override void Init( byte[] ARR_btIV, byte[] ARR_btKey, bool bEncrypt )
	{
		m_ChaCha20Poly1305 = IChChaCha20Poly1305.Create( ARR_btKey );

		IsEncrypt = bEncrypt;
		m_FUNC_DoCrypt = bEncrypt ? DoEncrypt : DoDecrypt;
		IsReady = true;
	}

	public override void CryptHeader( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		// Decrypt packet size
		m_ChaCha20Poly1305.CryptHeader( uPacketSeqNum, ARR_btInOut, iOffset, iSize );
	}

	public override void CryptWithMacTag( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		m_FUNC_DoCrypt( uPacketSeqNum, ARR_btInOut, iOffset, iHeaderSize, iTotalSize );
	}

	/// <summary>
	/// Order matters: the header and body are encrypted first, then the tag is computed over all
	/// iTotalSize bytes from iOffset and written right after them.
	/// </summary>
	private void DoEncrypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		// Encrypt packet size
		m_ChaCha20Poly1305.CryptHeader( uPacketSeqNum, ARR_btInOut, iOffset, iHeaderSize );

		// Encrypt payload ( padding + payload )
		m_ChaCha20Poly1305.CryptMain( uPacketSeqNum, ARR_btInOut, iOffset + iHeaderSize, iTotalSize - iHeaderSize );

		// Compute MAC Tag
		m_ChaCha20Poly1305.ComputeMacTag( ARR_btInOut, iOffset + iTotalSize, uPacketSeqNum, ARR_btInOut, iOffset, iTotalSize );
	}

	private void DoDecrypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		// The tag is checked before anything is decrypted. A buffer too short to hold the tag, a
		// failed computation or a mismatch all throw, leaving the body still encrypted.
		if ( ARR_btInOut.Length < ( iTotalSize + MacTagSize ) ||
			!m_ChaCha20Poly1305.ComputeMacTag( m_ARR_btComputedMacTag, 0, uPacketSeqNum, ARR_btInOut, iOffset, iTotalSize ) ||
			!m_ARR_btComputedMacTag.AsSpan().SequenceEqual( ARR_btInOut.AsSpan( iOffset + iTotalSize, MacTagSize ) ) )
		{
			// Verification failed
			throw new AuthenticationTagMismatchException();
		}

		// Decrypt packet
		m_ChaCha20Poly1305.CryptMain( uPacketSeqNum, ARR_btInOut, iOffset + iHeaderSize, iTotalSize - iHeaderSize );
	}
}
