/*
 * Plugs AES into the CBC base with 16-byte blocks and IVs; subclasses supply the key size.
 */
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2;

/*
 * Base-Method: AES in CBC mode
*/
public class IChCipher_AES_CBC : IChCipher_CBC
{
	protected IChCipher_AES_CBC( string strName, int iKeySize ) : base( strName, 16, 16, iKeySize )
	{ }

	protected override SymmetricAlgorithm CreateCipher()
	{
		return Aes.Create();
	}
}
