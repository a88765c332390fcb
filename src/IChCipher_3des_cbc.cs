using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2;

/*
 * Method: 3des-cbc (Triple DES in CBC mode)
*/
public class IChCipher_3des_cbc : IChCipher_CBC
{
	public const string Name = "3des-cbc";

	public IChCipher_3des_cbc() : base( Name, 8, 8, 24 )
	{ }

	protected override SymmetricAlgorithm CreateCipher()
	{
		return TripleDES.Create();
	}
}
