/*
 * Implements AES-GCM packet protection: the packet header is authenticated as associated data but
 * left unencrypted, the rest of the packet is encrypted in place, and the 16-byte tag sits right
 * after the packet. Init builds the AesGcm object and picks the encrypt or decrypt delegate. Every
 * packet advances the nonce, so both sides must process packets in the same order.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2;

// See https://tools.ietf.org/html/rfc5647

/*
 * Base-Method: AES in GCM mode
*/
public class IChCipher_AES_GCM : IChCipher
{
	private const int _CONST_MacTagSize = 16; // 128 Bits

	protected AesGcm m_AES;
	private byte[] m_ARR_btNonce;
	private ulong m_uInvocationCounter;

	private Action<uint, byte[], int, int, int> m_FUNC_DoCrypt = DoCrypt_NONE;

	protected IChCipher_AES_GCM( string strName, int iKeySize ) : base( strName, 16, 12, iKeySize )
	{
		m_ARR_btNonce = [];

		MacTagSize = _CONST_MacTagSize;
		CanVerify = true;
	}

	protected override void Dispose( bool bDisposing )
	{
		if ( bDisposing && m_AES != null )
		{
			m_AES.Dispose();
			m_AES = null;

			ScrubBytes( ref m_ARR_btNonce );
		}

		base.Dispose( bDisposing );
	}

	public override void Init( byte[] ARR_btIV, byte[] ARR_btKey, bool bEncrypt )
	{
		m_AES = new( ARR_btKey, MacTagSize );

		// Init Nonce with IV
		m_ARR_btNonce = new byte[ARR_btIV.Length];
		Buffer.BlockCopy( ARR_btIV, 0, m_ARR_btNonce, 0, ARR_btIV.Length );

		// Bytes 4 to 11 of the 12-byte nonce form a big-endian invocation counter; the first four
		// bytes stay fixed.
		m_uInvocationCounter = BinaryPrimitives.ReadUInt64BigEndian( m_ARR_btNonce.AsSpan( 4, 8 ) );

		IsEncrypt = bEncrypt;
		m_FUNC_DoCrypt = bEncrypt ? DoEncrypt : DoDecrypt;
		IsReady = true;
	}

	/// <summary>
	/// Left empty because the length header is never encrypted in this mode.
	/// </summary>
	public override void CryptHeader( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
	}

	public override void CryptWithMacTag( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		m_FUNC_DoCrypt( uPacketSeqNum, ARR_btInOut, iOffset, iHeaderSize, iTotalSize );
	}

	private void DoEncrypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		var arrSpan = ARR_btInOut.AsSpan( iOffset + iHeaderSize, iTotalSize - iHeaderSize );

		m_AES.Encrypt(
			m_ARR_btNonce,
			arrSpan,
			arrSpan,
			ARR_btInOut.AsSpan( iOffset + iTotalSize, MacTagSize ),
			ARR_btInOut.AsSpan( iOffset, iHeaderSize ) );

		IncrementNonce();
	}

	private void DoDecrypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		var arrSpan = ARR_btInOut.AsSpan( iOffset + iHeaderSize, iTotalSize - iHeaderSize );

		// AesGcm.Decrypt throws if the tag does not match, and in that case the nonce is not
		// advanced.
		m_AES.Decrypt(
			m_ARR_btNonce,
			arrSpan,
			ARR_btInOut.AsSpan( iOffset + iTotalSize, MacTagSize ),
			arrSpan,
			ARR_btInOut.AsSpan( iOffset, iHeaderSize ) );

		IncrementNonce();
	}

	private void IncrementNonce()
	{
		// Example: counter 5 becomes 6 and is written back into the nonce for the next packet.
		BinaryPrimitives.WriteUInt64BigEndian( m_ARR_btNonce.AsSpan( 4, 8 ), ++m_uInvocationCounter );
	}
}
