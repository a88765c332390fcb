namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes128-gcm (using 128 bit key)
*/
public class IChCipher_aes128_gcm : IChCipher_AES_GCM
{
	public const string Name = "aes128-gcm@openssh.com";

	/// <summary>
	/// 16 bytes is the 128-bit key size: 128 / 8.
	/// </summary>
	public IChCipher_aes128_gcm() : base( Name, 16 )
	{ }
}
