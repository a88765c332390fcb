namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes256-cbc (using 256 bit key)
*/
public class IChCipher_aes256_cbc : IChCipher_AES_CBC
{
	public const string Name = "aes256-cbc";

	public IChCipher_aes256_cbc() : base( Name, 32 )
	{ }
}
