namespace ValvoVia.Sockets
{
	public enum EnumLinkState
	{
		Disconnected,
		Created,
		Connecting,
		Connected,
		UserInteractionReady
	}

	public enum EnumErrorCode
	{
		NoError,
		ErrorMsg,
		UnsupportedConnectionType,
		InvalidUrl,
		InvalidAddressBookPath,
		InvalidServerAddress,
		InvalidPortNumber,
		InvalidPortName,
		NoUserName,
		VersionMismatch,
		CorruptedPacket,
		InvalidKeyEx,
		NoMatchingKeyEx,
		NoMatchingHostKey,
		NoMatchingCipher,
		NoMatchingMAC,
		NoMatchingCompression,
		NoMatchingUserAuth,
		KeyExFailed,
		HostKeyVerificationFailed,
		UserAuthFailed,
		UserAuthMethodFailed,
		BadUserAuthResponse,
		UnexpectedUserAuthMsg,
		ChannelOpenFailed,
		PTYRequestFailed,
		ShellRequestFailed,
		ExecRequestFailed
	}

	// Returns the offset up to which the data was taken.
	public delegate int ReceiveDataCallback(byte[] ARR_btData, int iOffset, int iOffsetUpperBound);

	public delegate void SendDataCallback(byte[] ARR_btSend, int iOffset, int iSize);

	public delegate void LinkStateChangedCallback(IChLink Sender, EnumLinkState enNewState);
}
