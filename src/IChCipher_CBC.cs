/*
 * Runs a block cipher in CBC mode over packets processed in place, chaining across calls by
 * carrying the last ciphertext block forward as the next call's IV. Subclasses supply the
 * algorithm through CreateCipher, which the constructor calls. Init picks an encrypt or decrypt
 * delegate, and because no padding is applied, each size passed to Crypt must be a whole number of
 * blocks.
 */
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2;

/*
 * Base Class for CBC Mode Cipher
*/
public abstract class IChCipher_CBC : IChCipher
{
	protected SymmetricAlgorithm m_CoreCipher;

	private byte[] m_ARR_btIV;
	private byte[] m_ARR_btNextIV;
	private bool m_bUseNextIV;

	protected abstract SymmetricAlgorithm CreateCipher();

	private Action<uint, byte[], int, int> m_FUNC_DoCrypt = DoCrypt_NONE;

	protected IChCipher_CBC( string strName, int iBlockSize, int iInitVecSize, int iKeySize ) :
		base( strName, iBlockSize, iInitVecSize, iKeySize )
	{
		m_CoreCipher = CreateCipher();
		m_CoreCipher.Mode = CipherMode.CBC;

		// Create something in case of re-init
		m_ARR_btIV = new byte[iInitVecSize];
		m_ARR_btNextIV = [];
	}

	protected override void Dispose( bool bDisposing )
	{
		if ( bDisposing )
		{
			ScrubBytes( ref m_ARR_btIV );
			ScrubBytes( ref m_ARR_btNextIV );
		}

		base.Dispose( bDisposing );
	}

	public override void Init( byte[] ARR_btIV, byte[] ARR_btKey, bool bEncrypt )
	{
		m_CoreCipher.IV = ARR_btIV;
		m_CoreCipher.Key = ARR_btKey;

		// save iv for processing 1 block by 1 block
		Buffer.BlockCopy( ARR_btIV, 0, m_ARR_btIV, 0, ARR_btIV.Length );

		IsEncrypt = bEncrypt;

		if ( bEncrypt )
		{
			m_FUNC_DoCrypt = DoEncrypt;
		}
		else
		{
			m_FUNC_DoCrypt = DoDecrypt;

			// Create another IV buffer
			m_ARR_btNextIV = new byte[m_ARR_btIV.Length];
		}

		IsReady = true;
	}

	public override void Crypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		m_FUNC_DoCrypt( uPacketSeqNum, ARR_btInOut, iOffset, iSize );
	}

	private void DoEncrypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		var arrSpan = ARR_btInOut.AsSpan( iOffset, iSize );

		// After this call the buffer holds ciphertext, whose final block becomes the IV for the
		// next call.
		m_CoreCipher.EncryptCbc( arrSpan, m_ARR_btIV, arrSpan, PaddingMode.None );

		// save iv for mid-process
		Buffer.BlockCopy( ARR_btInOut, iOffset + iSize - m_ARR_btIV.Length, m_ARR_btIV, 0, m_ARR_btIV.Length );
	}

	private void DoDecrypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		// Decrypting in place destroys the ciphertext, so the last block is saved before
		// decrypting. Two IV buffers alternate so that the saved block never overwrites the IV
		// this call is using.
		var ARR_btCurrentIV = m_ARR_btIV;
		var arrSpan = ARR_btInOut.AsSpan( iOffset, iSize );

		// Example: call one decrypts with m_ARR_btIV and saves into m_ARR_btNextIV; call two
		// decrypts with that and saves into m_ARR_btIV.
		if ( m_bUseNextIV )
		{
			ARR_btCurrentIV = m_ARR_btNextIV;
			m_bUseNextIV = false;

			Buffer.BlockCopy( ARR_btInOut, iOffset + iSize - m_ARR_btIV.Length, m_ARR_btIV, 0, m_ARR_btIV.Length );
		}
		else
		{
			m_bUseNextIV = true;
			Buffer.BlockCopy( ARR_btInOut, iOffset + iSize - m_ARR_btNextIV.Length, m_ARR_btNextIV, 0, m_ARR_btNextIV.Length );
		}

		m_CoreCipher.DecryptCbc( arrSpan, ARR_btCurrentIV, arrSpan, PaddingMode.None );
	}
}
