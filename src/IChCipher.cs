using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2;

/* 
 * Base Cipher Class
*/
/// <summary>
/// Cipher (Encryption) Base Class
/// </summary>
public class IChCipher : IDisposable
{
	#region Private Properties

	protected string m_strName = string.Empty;

	#endregion

	#region Public Properties

	/// <summary>
	/// Block Size
	/// </summary>
	public int BlockSize { get; protected set; }

	/// <summary>
	/// Initialize Vector Size
	/// </summary>
	public int InitVecSize { get; protected set; }

	/// <summary>
	/// Key Size
	/// </summary>
	public int KeySize { get; protected set; }


	/// <summary>
	/// Encrypt or Decrypt
	/// </summary>
	public bool IsEncrypt { get; protected set; }

	/// <summary>
	/// Check initialized or not
	/// </summary>
	public bool IsReady { get; protected set; }


	/// <summary>
	/// MAC (Message Authentication Code) Tag Length
	/// only for Authenticated Encryption
	/// </summary>
	public int MacTagSize { get; protected set; }

	/// <summary>
	/// Check authenticated encryption method or not
	/// </summary>
	public bool CanVerify { get; protected set; }

	#endregion

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="strName">Method Name</param>
	/// <param name="iBlockSize">Block Size</param>
	/// <param name="iInitVecSize">Initialize Vector Size</param>
	/// <param name="iKeySize">Key Size</param>
	protected IChCipher( string strName, int iBlockSize, int iInitVecSize, int iKeySize )
	{
		m_strName = strName;

		BlockSize = iBlockSize;
		InitVecSize = iInitVecSize;
		KeySize = iKeySize;

		IsEncrypt = true;
		IsReady = false;

		MacTagSize = 0;
		CanVerify = false;
	}

	public void Dispose()
	{
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	protected virtual void Dispose( bool bDisposing )
	{ }

	/// <summary>
	/// Get method name
	/// </summary>
	/// <returns>Method Name</returns>
	public string GetName()
	{
		return m_strName;
	}

	/// <summary>
	/// Clear byte array's contents
	/// </summary>
	protected static void ScrubBytes( ref byte[] ARR_btTarget )
	{
		Array.Clear( ARR_btTarget );
		ARR_btTarget = [];
	}

	/// <summary>
	/// Generate random bytes
	/// </summary>
	/// <param name="iReqSize">Requested Size</param>
	/// <returns>Random bytes</returns>
	public static byte[] RandomBytes( int iReqSize )
	{
		return RandomNumberGenerator.GetBytes( iReqSize );
	}

	/// <summary>
	/// Initialize cipher
	/// </summary>
	/// <param name="ARR_btIV">Initialize Vector</param>
	/// <param name="ARR_btKey">Key</param>
	/// <param name="bEncrypt">Encrypt or Decrypt</param>
	public virtual void Init( byte[] ARR_btIV, byte[] ARR_btKey, bool bEncrypt )
	{
		IsEncrypt = bEncrypt;
	}

	/// <summary>
	/// Encryption
	/// </summary>
	/// <param name="uPacketSeqNum">Packet Sequence Number for Authenticated Encryption</param>
	/// <param name="ARR_btInOut">Input & Output byte array reference</param>
	/// <param name="iOffset">Offset</param>
	/// <param name="iSize">Operating Size</param>
	public virtual void Crypt( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Encrypt or Decrypt header only
	/// only for Authenticated Encryption
	/// </summary>
	/// <param name="uPacketSeqNum">Packet Sequence Number</param>
	/// <param name="ARR_btInOut">Bytes array Input & Output</param>
	/// <param name="iOffset">Offset</param>
	/// <param name="iSize">Operation size</param>
	public virtual void CryptHeader( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Encrypt or Decrypt with MAC Tag
	/// only for Authenticated Encryption
	/// </summary>
	/// <param name="uPacketSeqNum">Packet Sequence Number</param>
	/// <param name="ARR_btInOut">Bytes array Input & Output</param>
	/// <param name="iOffset">Offset</param>
	/// <param name="iHeaderSize">Header size</param>
	/// <param name="iTotalSize">Total operation size</param>
	public virtual void CryptWithMacTag( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{
		throw new NotSupportedException();
	}

	// Dummy (empty) methods

	protected static void DoCrypt_NONE( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize )
	{ }

	protected static void DoCrypt_NONE( uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iHeaderSize, int iTotalSize )
	{ }
}
