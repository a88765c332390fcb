namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes128-ctr (using 128 bit key)
*/
public class IChCipher_aes128_ctr : IChCipher_AES_CTR
{
	public const string Name = "aes128-ctr";

	public IChCipher_aes128_ctr() : base( Name, 16 )
	{ }
}
