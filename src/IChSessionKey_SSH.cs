/*
 * Holds the negotiated state of one SSH key exchange: the shared key exchange and host key
 * methods, plus a cipher, MAC and compression object for each direction. The caller saves both
 * KEXINIT payloads first. KeyExchange_INIT then parses the remote payload and picks each method by
 * matching PREF against the remote name-lists. After that, KeyExchange_START and KeyExchange_REPLY
 * hand the work to the chosen key exchange object.
 */
namespace ValvoVia.Sockets.SSH2;

/* 
 * Session Key for SSH Protocol
*/
public class IChSessionKey
{
	#region Public Struct: _COMMON ( Common Settings between Remote & Local )

	public struct _COMMON
	{
		public IChKeyEx KeyEx;
		public IChHostKey HostKey;
		public byte[] ExchangeHash;
		public byte[] SessionID;
	}

	public _COMMON COMMON;

	#endregion

	#region Public Struct: _CONFIG ( Independent Settings for Remote / Local )

	public struct _CONFIG
	{
		public string SoftwareIdent;
		public IChCipher Cipher;
		public IChMAC MAC;
		public IChCompression Compression;
		public byte[] KEXINIT;
	}

	public _CONFIG LOCAL;
	public _CONFIG REMOTE;

	#endregion

	public IChProtocolSettings._PREF_NAMES PREF;

	public IChSessionKey( IChProtocolSettings ProtocolSettings )
	{
		// Only the session ID, both identification strings and the preference names are taken from
		// the protocol settings.
		COMMON.SessionID = ProtocolSettings.COMMON.SessionID;
		LOCAL.SoftwareIdent = ProtocolSettings.LOCAL.SoftwareIdent;
		REMOTE.SoftwareIdent = ProtocolSettings.REMOTE.SoftwareIdent;
		PREF = ProtocolSettings.PREF;
	}

	public void SaveKexInitPayload( byte[] ARR_btKexInit, bool bRemote )
	{
		if ( bRemote )
		{
			// A null payload is stored as an empty array, so the null check in KeyExchange_INIT
			// only catches a side that was never saved.
			REMOTE.KEXINIT = ARR_btKexInit ?? [];
		}
		else
		{
			LOCAL.KEXINIT = ARR_btKexInit ?? [];
		}
	}

	public bool KeyExchange_INIT( out EnumErrorCode enErrorCode )
	{
		enErrorCode = EnumErrorCode.NoError;

		if ( REMOTE.KEXINIT == null || LOCAL.KEXINIT == null )
		{
			enErrorCode = EnumErrorCode.InvalidKeyEx;

			return false;
		}

		int iOffset, iSize;
		// Parsing starts at 17, which skips the one-byte message code and the 16-byte cookie of
		// the KEXINIT layout.
		int i = 17;
		int iLimitSize = REMOTE.KEXINIT.Length;

		// Key Exchange
		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		COMMON.KeyEx = IChMethodsManager<IChMethodsManager_KEYEX, IChKeyEx>.Create( PREF.KeyEx, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		if ( COMMON.KeyEx == null )
		{
			enErrorCode = EnumErrorCode.NoMatchingKeyEx;

			return false;
		}

		// Host Key
		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		COMMON.HostKey = IChMethodsManager<IChMethodsManager_HOSTKEY, IChHostKey>.Create( PREF.HostKey, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		if ( COMMON.HostKey == null )
		{
			enErrorCode = EnumErrorCode.NoMatchingHostKey;

			return false;
		}

		// Cipher
		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		// Each direction has its own name-list, read in pair order; the first of each pair goes to
		// LOCAL and the second to REMOTE, and a null result means no match was found.
		LOCAL.Cipher = IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>.Create( PREF.Cipher, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		REMOTE.Cipher = IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>.Create( PREF.Cipher, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		if ( LOCAL.Cipher == null || REMOTE.Cipher == null )
		{
			enErrorCode = EnumErrorCode.NoMatchingCipher;

			return false;
		}

		// MAC
		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		// An authenticated cipher needs no separate MAC, so none is created, but the name-list is
		// still read so the offset stays aligned.
		LOCAL.MAC = LOCAL.Cipher.CanVerify ? null : IChMethodsManager<IChMethodsManager_MAC, IChMAC>.Create( PREF.MAC, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		REMOTE.MAC = REMOTE.Cipher.CanVerify ? null : IChMethodsManager<IChMethodsManager_MAC, IChMAC>.Create( PREF.MAC, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		if ( ( !LOCAL.Cipher.CanVerify && LOCAL.MAC == null ) ||
			( !REMOTE.Cipher.CanVerify && REMOTE.MAC == null ) )
		{
			enErrorCode = EnumErrorCode.NoMatchingMAC;

			return false;
		}

		// Compression
		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		LOCAL.Compression = IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>.Create( PREF.Compression, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		iOffset = IChPacket.read_STRING( out iSize, REMOTE.KEXINIT, ref i, iLimitSize );
		REMOTE.Compression = IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>.Create( PREF.Compression, ByteUtil.ByteArrayToAsciiString( REMOTE.KEXINIT, iOffset, iSize ) );

		if ( LOCAL.Compression == null || REMOTE.Compression == null )
		{
			enErrorCode = EnumErrorCode.NoMatchingCompression;

			return false;
		}

		// Outgoing data is compressed and incoming data decompressed; a "none" method is replaced
		// by null after Init.
		LOCAL.Compression.Init( true );

		if ( LOCAL.Compression.IsNone() )
		{
			LOCAL.Compression = null;
		}

		REMOTE.Compression.Init( false );

		if ( REMOTE.Compression.IsNone() )
		{
			REMOTE.Compression = null;
		}

		return true;
	}

	public bool KeyExchange_START( IChPacket PACKET_send )
	{
		return COMMON.KeyEx.Init( this, PACKET_send );
	}

	public bool KeyExchange_REPLY( byte btReplyMsgID, IChPacket PACKET_rcvd, IChPacket PACKET_send )
	{
		// Returns false when no key exchange was chosen or the message ID is not the one the key
		// exchange expects, so ProcessReply is never called in those cases.
		return COMMON.KeyEx != null && COMMON.KeyEx.ExpectedMsgID == btReplyMsgID && COMMON.KeyEx.ProcessReply( this, PACKET_rcvd, PACKET_send );
	}
}
