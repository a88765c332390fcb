namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes128-cbc (using 128 bit key)
*/
public class IChCipher_aes128_cbc : IChCipher_AES_CBC
{
	public const string Name = "aes128-cbc";

	public IChCipher_aes128_cbc() : base( Name, 16 )
	{ }
}
