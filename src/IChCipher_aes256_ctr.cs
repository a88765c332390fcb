namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes256-ctr (using 256 bit key)
*/
public class IChCipher_aes256_ctr : IChCipher_AES_CTR
{
	public const string Name = "aes256-ctr";

	public IChCipher_aes256_ctr() : base( Name, 32 )
	{ }
}
