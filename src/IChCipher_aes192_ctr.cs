namespace ValvoVia.Sockets.SSH2;

/*
 * Method: aes192-ctr (using 192 bit key)
*/
public class IChCipher_aes192_ctr : IChCipher_AES_CTR
{
	public const string Name = "aes192-ctr";

	public IChCipher_aes192_ctr() : base( Name, 24 )
	{ }
}
