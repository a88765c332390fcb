/*
 * Lists the host-key algorithms this manager knows, mapping each wire name to the class that
 * implements it, and names the subset enabled by default.
 */
using System;
using System.Collections.Generic;

namespace ValvoVia.Sockets.SSH2
{
	public class IChMethodsManager_HOSTKEY : IChMethodsManager<IChMethodsManager_HOSTKEY, IChHostKey>
	{
		// All methods can be used with host key.
		protected override Dictionary<string, Type> GetAllMethodsCore()
		{
			// Each key is a class's Name constant, so a duplicate name would make this initializer
			// throw.
			return new Dictionary<string, Type>() {
				{ IChHostKey_ssh_ed25519.Name, typeof(IChHostKey_ssh_ed25519) },
				{ IChHostKey_sk_ssh_ed25519.Name, typeof(IChHostKey_sk_ssh_ed25519) },
				{ IChHostKey_ecdsa_sha2_nistp256.Name, typeof(IChHostKey_ecdsa_sha2_nistp256) },
				{ IChHostKey_ecdsa_sha2_nistp384.Name, typeof(IChHostKey_ecdsa_sha2_nistp384)   },
				{ IChHostKey_ecdsa_sha2_nistp521.Name, typeof(IChHostKey_ecdsa_sha2_nistp521) },
				{ IChHostKey_sk_ecdsa_sha2_nistp256.Name, typeof(IChHostKey_sk_ecdsa_sha2_nistp256) },
				{ IChHostKey_webauthn_sk_ecdsa_sha2_nistp256.Name, typeof(IChHostKey_webauthn_sk_ecdsa_sha2_nistp256) },
				{ IChHostKey_rsa_sha2_512.Name, typeof(IChHostKey_rsa_sha2_512) },
				{ IChHostKey_rsa_sha2_256.Name, typeof(IChHostKey_rsa_sha2_256) },
				{ IChHostKey_ssh_rsa.Name, typeof(IChHostKey_ssh_rsa) },
			};
		}

		/// <summary>
		/// Nine of the ten known names, in the order given. ssh-rsa is registered but left out,
		/// while rsa-sha2-512 and rsa-sha2-256 parse the same key blob.
		/// </summary>
		protected override IEnumerable<string> GetDefaultMethodNamesCore()
		{
			return new string[]
			{
				IChHostKey_ssh_ed25519.Name,
				IChHostKey_ecdsa_sha2_nistp256.Name,
				IChHostKey_ecdsa_sha2_nistp384.Name,
				IChHostKey_ecdsa_sha2_nistp521.Name,
				IChHostKey_sk_ecdsa_sha2_nistp256.Name,
				IChHostKey_sk_ssh_ed25519.Name,
				IChHostKey_webauthn_sk_ecdsa_sha2_nistp256.Name,
				IChHostKey_rsa_sha2_512.Name,
				IChHostKey_rsa_sha2_256.Name,
			};
		}
	}
}
