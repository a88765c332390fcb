/*
 * Maps each supported cipher name to its class for the generic methods manager and lists the
 * default names in order.
 */
namespace ValvoVia.Sockets.SSH2;

/*
 *  Methods Manager for Cipher
*/
public class IChMethodsManager_CIPHER : IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>
{
	protected override Dictionary<string, Type> GetAllMethodsCore()
	{
		return new Dictionary<string, Type> {
			{ IChCipher_aes128_gcm.Name	, typeof( IChCipher_aes128_gcm ) },
			{ IChCipher_aes256_gcm.Name	, typeof( IChCipher_aes256_gcm ) },
			{ IChCipher_aes128_ctr.Name	, typeof( IChCipher_aes128_ctr ) },
			{ IChCipher_aes192_ctr.Name	, typeof( IChCipher_aes192_ctr ) },
			{ IChCipher_aes256_ctr.Name	, typeof( IChCipher_aes256_ctr ) },
			{ IChCipher_aes128_cbc.Name	, typeof( IChCipher_aes128_cbc ) },
			{ IChCipher_aes192_cbc.Name	, typeof( IChCipher_aes192_cbc ) },
			{ IChCipher_aes256_cbc.Name	, typeof( IChCipher_aes256_cbc ) },
			{ IChCipher_chacha20_poly1305.Name, typeof( IChCipher_chacha20_poly1305 ) },
			{ IChCipher_3des_cbc.Name	, typeof( IChCipher_3des_cbc ) },
		};
	}

	/// <summary>
	/// The defaults are the chacha20-poly1305, GCM and CTR methods; the three CBC methods and 3DES
	/// are registered but left out of this list.
	/// </summary>
	protected override IEnumerable<string> GetDefaultMethodNamesCore()
	{
		return [
			IChCipher_chacha20_poly1305.Name,
			IChCipher_aes128_gcm.Name,
			IChCipher_aes256_gcm.Name,
			IChCipher_aes128_ctr.Name,
			IChCipher_aes192_ctr.Name,
			IChCipher_aes256_ctr.Name
		];
	}
}
