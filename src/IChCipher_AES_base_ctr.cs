/*
 * Implements AES counter mode by encrypting successive big-endian 128-bit counter values with
 * AES-ECB and XORing that keystream into the data in place. Init seeds the counter from the
 * 16-byte IV, and each Crypt call continues from where the last one stopped, so one object must
 * see its stream in order. Encryption and decryption are the same operation here, so IsEncrypt
 * does not change what Crypt does.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2;

// see https://tools.ietf.org/html/rfc4344#section-4

/*
 * Base-Method: AES in CTR mode
*/
public class IChCipher_AES_CTR : IChCipher
{
	protected Aes m_AES;

	private byte[] m_ARR_btNonce;
	private UInt128 m_uCounter = 0;

	protected IChCipher_AES_CTR( string strName, int iKeySize ) : base( strName, 16, 16, iKeySize )
	{
		m_AES = Aes.Create();
		m_AES.Mode = CipherMode.ECB;
		m_ARR_btNonce = [];
	}

	/// <summary>
	/// The key length picks the name: a 32-byte key gives "aes256-ctr".
	/// </summary>
	public IChCipher_AES_CTR( byte[] ARR_btKey, byte[] ARR_btIV ) : this( $"aes{ARR_btKey.Length * 8}-ctr", ARR_btKey.Length )
	{
		Init( ARR_btIV, ARR_btKey, true );
	}

	protected override void Dispose( bool bDisposing )
	{
		if ( bDisposing )
		{
			m_AES.Dispose();
			ScrubBytes( ref m_ARR_btNonce );
		}

		base.Dispose( bDisposing );
	}

	public override void Init( byte[] ARR_btIV, byte[] ARR_btKey, bool bEncrypt )
	{
		m_AES.IV = ARR_btIV;
		m_AES.Key = ARR_btKey;

		// Init Nonce with IV
		m_ARR_btNonce = new byte[ARR_btIV.Length];
		Buffer.BlockCopy( ARR_btIV, 0, m_ARR_btNonce, 0, ARR_btIV.Length );

		// The whole IV is the starting counter N; a 32-byte Crypt uses values N and N+1, and the
		// next call starts at N+2.
		m_uCounter = BinaryPrimitives.ReadUInt128BigEndian( m_ARR_btNonce );

		IsEncrypt = bEncrypt;
		IsReady = true;
	}

	public void Crypt( byte[] ARR_btIn, int iInOffset, int iSize, byte[] ARR_btOut, int iOutOffset )
	{
		Buffer.BlockCopy( ARR_btIn, iInOffset, ARR_btOut, iOutOffset, iSize );
		Crypt( 0, ARR_btOut, iOutOffset, iSize );
	}

	public override unsafe void Crypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		// The nonce array doubles as the keystream buffer and only ever grows to the largest size
		// requested.
		if ( m_ARR_btNonce.Length < iSize )
		{
			// Increase Nonce Size
			m_ARR_btNonce = new byte[iSize];
		}

		int i = 0;
		int iSegmentSize = BlockSize;

		while ( i < iSize )
		{
			// Generate keystream
			BinaryPrimitives.WriteUInt128BigEndian( m_ARR_btNonce.AsSpan( i, iSegmentSize ), m_uCounter++ );

			i += iSegmentSize;
		}

		m_AES.EncryptEcb( m_ARR_btNonce.AsSpan( 0, iSize ), m_ARR_btNonce, PaddingMode.None );

		// XOR
		fixed ( byte* P_btInOut = &ARR_btInOut[iOffset], P_Nonce = m_ARR_btNonce )
		{
			for ( int j = 0; j + sizeof( UInt128 ) <= iSize; j += sizeof( UInt128 ) )
			{
				*(UInt128*) ( P_btInOut + j ) ^= *(UInt128*) ( P_Nonce + j );
			}
		}
	}
}
