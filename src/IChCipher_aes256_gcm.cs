namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes256-gcm (using 256 bit key)
*/
public class IChCipher_aes256_gcm : IChCipher_AES_GCM
{
	public const string Name = "aes256-gcm@openssh.com";

	/// <summary>
	/// 32 bytes is the 256-bit key size: 256 / 8.
	/// </summary>
	public IChCipher_aes256_gcm() : base( Name, 32 )
	{ }
}
