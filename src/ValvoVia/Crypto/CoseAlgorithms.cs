/*
 * Gives two COSE algorithm identifiers from WinWebAuthN both as int constants and as enum members,
 * so either form carries the same value.
 */
using ValvoVia.Security;

namespace ValvoVia.Crypto
{
	// Names for the COSE algorithm identifiers that WinWebAuthN declares.

	public static class COSEAlgorithmIdentifier
	{
		public const int ES256 = WinWebAuthN.WEBAUTHN_COSE_ALGORITHM_ECDSA_P256_WITH_SHA256;
		public const int EdDSA = WinWebAuthN.WEBAUTHN_COSE_ALGORITHM_EDDSA;
	}

	public enum IChWinWebAuthnCOSE_ALGORITHM_ID
	{
		WEBAUTHN_COSE_ALGORITHM_ECDSA_P256_WITH_SHA256 = WinWebAuthN.WEBAUTHN_COSE_ALGORITHM_ECDSA_P256_WITH_SHA256,
		WEBAUTHN_COSE_ALGORITHM_EDDSA = WinWebAuthN.WEBAUTHN_COSE_ALGORITHM_EDDSA
	}
}
