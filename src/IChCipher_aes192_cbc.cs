namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes192-cbc (using 192 bit key)
*/
public class IChCipher_aes192_cbc : IChCipher_AES_CBC
{
	public const string Name = "aes192-cbc";

	public IChCipher_aes192_cbc() : base( Name, 24 )
	{ }
}
