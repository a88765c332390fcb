/*
 * Lists the key-exchange algorithms this manager knows, mapping each wire name to its implementing
 * class, and names the default subset in a fixed order.
 */
using System;
using System.Collections.Generic;

namespace ValvoVia.Sockets.SSH2
{
	public class IChMethodsManager_KEYEX : IChMethodsManager<IChMethodsManager_KEYEX, IChKeyEx>
	{
		protected override Dictionary<string, Type> GetAllMethodsCore()
		{
			// Twelve entries, each keyed by a class's Name constant; a repeated name would make
			// this collection initializer throw.
			return new Dictionary<string, Type>() {
				{ IChKeyEx_ecdh_sha2_curve25519.Name, typeof(IChKeyEx_ecdh_sha2_curve25519) },
				{ IChKeyEx_ecdh_sha2_curve25519_libssh_org.Name, typeof(IChKeyEx_ecdh_sha2_curve25519_libssh_org) },
				{ IChKeyEx_diffie_hellman_group1_sha1.Name, typeof(IChKeyEx_diffie_hellman_group1_sha1) },
				{ IChKeyEx_diffie_hellman_group14_sha1.Name, typeof(IChKeyEx_diffie_hellman_group14_sha1) },
				{ IChKeyEx_diffie_hellman_group14_sha256.Name, typeof(IChKeyEx_diffie_hellman_group14_sha256) },
				{ IChKeyEx_diffie_hellman_group16_sha512.Name, typeof(IChKeyEx_diffie_hellman_group16_sha512) },
				{ IChKeyEx_diffie_hellman_group18_sha512.Name, typeof(IChKeyEx_diffie_hellman_group18_sha512) },
				{ IChKeyEx_diffie_hellman_group_exchange_sha1.Name, typeof(IChKeyEx_diffie_hellman_group_exchange_sha1) },
				{ IChKeyEx_diffie_hellman_group_exchange_sha256.Name, typeof(IChKeyEx_diffie_hellman_group_exchange_sha256) },
				{ IChKeyEx_ecdh_sha2_nistp256.Name, typeof(IChKeyEx_ecdh_sha2_nistp256) },
				{ IChKeyEx_ecdh_sha2_nistp384.Name, typeof(IChKeyEx_ecdh_sha2_nistp384) },
				{ IChKeyEx_ecdh_sha2_nistp521.Name, typeof(IChKeyEx_ecdh_sha2_nistp521) },
			};
		}

		protected override IEnumerable<string> GetDefaultMethodNamesCore()
		{
			// Ten of the twelve. The elliptic-curve methods come first, then the Diffie-Hellman
			// ones; group1_sha1 and group_exchange_sha1 are registered but not listed here.
			return new string[]
			{
				IChKeyEx_ecdh_sha2_curve25519.Name,
				IChKeyEx_ecdh_sha2_curve25519_libssh_org.Name,
				IChKeyEx_ecdh_sha2_nistp256.Name,
				IChKeyEx_ecdh_sha2_nistp384.Name,
				IChKeyEx_ecdh_sha2_nistp521.Name,
				IChKeyEx_diffie_hellman_group_exchange_sha256.Name,
				IChKeyEx_diffie_hellman_group16_sha512.Name,
				IChKeyEx_diffie_hellman_group18_sha512.Name,
				IChKeyEx_diffie_hellman_group14_sha256.Name,
				IChKeyEx_diffie_hellman_group14_sha1.Name,
			};
		}
	}
}
