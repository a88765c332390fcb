/*
 * Represents an Ed25519 key held on a WebAuthn authenticator. Signing goes through WinWebAuthN
 * with the stored relying party id, flags and credential id. A native public-key handle from
 * ValvoViaLib is used for verification and public key export. GeneratePrivateKeyAsync enrolls a
 * new credential and passes its EdDSA public key to ImportPrivateKey. ImportPublicKey builds an
 * object with no credential id, which can only verify. Dispose releases the native handle, and
 * later verify or export calls then pass a zero handle.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

using ValvoVia.LibInterop;
using static ValvoVia.Security.WinWebAuthN;
using ValvoVia.Security;

namespace ValvoVia.Crypto
{
	public class IChEd25519_SK : IDisposable
	{
		public class PublicKeyParams
		{
			public required byte[] PublicKey { get; init; } = null!;
			public required string ApplicationId { get; init; } = null!;
		}
		public class PrivateKeyParams : PublicKeyParams
		{
			/// <summary>
			/// Authenticator flags recorded at enrollment; they are sent back as KeyFlags on every
			/// sign request.
			/// </summary>
			public required byte KeyFlags { get; init; }
			/// <summary>
			/// Credential id returned by enrollment; it is sent as SecureKeyHandle so the
			/// authenticator can find the key when signing.
			/// </summary>
			public required byte[] KeyHandle { get; init; } = null!;
		}
		public class SignResult
		{
			public required byte AuthDataFlags { get; init; }
			public required UInt32 SignatureCounter { get; init; }
			public required byte[] Signature { get; init; } = null!;
		}
		public int KeySizeInBits
		{
			get { return IChEd25519.PublicKeySize * 8; }
		}
		public string ApplicationId { get { return m_strApplicationId; } }
		protected IntPtr m_pEd25519 = IntPtr.Zero;
		private byte m_btKeyFlags = 0;
		private byte[] m_ARR_btKeyHandle = Array.Empty<byte>();
		private string m_strApplicationId = "ssh:";
		public byte[] KeyHandle { get { return m_ARR_btKeyHandle; } }
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool bDisposing)
		{
			// Only the native public-key handle is released; the key handle array and the strings
			// are left to the garbage collector.
			if (m_pEd25519 != IntPtr.Zero)
			{
				ValvoViaLib.CryptoEd25519_Free(m_pEd25519);
				m_pEd25519 = IntPtr.Zero;
			}
		}
		public async Task<SignResult?> SignAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataLength)
		{
			IChSignResponse? SignResult = await WinWebAuthN.SignAsync(UIOwnerWindow, ARR_btData, iDataOffset, iDataLength, new IChSignOptions()
			{
				RelyingPartyId = m_strApplicationId,
				KeyFlags = m_btKeyFlags,
				SecureKeyHandle = m_ARR_btKeyHandle
			});
			if (SignResult != null)
			{
				byte[] ARR_btSignature = SignResult.Signature;
				// A signature of any other length is replaced by an empty array instead of
				// failing, so callers have to check Signature.Length; the flags and counter are
				// still returned.
				if (SignResult.Signature.Length != 64)
				{
					ARR_btSignature = Array.Empty<byte>();
				}
				return new SignResult()
				{
					AuthDataFlags = SignResult.AuthData.Flags,
					SignatureCounter = SignResult.AuthData.SignatureCounter,
					Signature = ARR_btSignature
				};
			}
			// Null when WinWebAuthN.SignAsync returned no response.
			return null;
		}
		public bool VerifySignature(byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig)
		{
			return ValvoViaLib.CryptoEd25519_Verify(m_pEd25519, ARR_btData, iDataOffset, iDataLen, ARR_btSig, ARR_btSig.Length);
		}
		public PrivateKeyParams? ExportPrivateKey()
		{
			// Objects made by ImportPublicKey have an empty key handle, so for them both exports
			// return null.
			if (m_ARR_btKeyHandle.Length > 0)
			{
				byte[] ARR_btPublicKey = new byte[IChEd25519.PublicKeySize];
				// The public key is read back from the native handle into a fixed-size raw buffer;
				// a failed read also gives null.
				if (ValvoViaLib.CryptoEd25519_GetPublicKey(m_pEd25519, ARR_btPublicKey, ARR_btPublicKey.Length) == true)
				{
					return new PrivateKeyParams()
					{
						PublicKey = ARR_btPublicKey,
						ApplicationId = m_strApplicationId,
						KeyFlags = m_btKeyFlags,
						KeyHandle = m_ARR_btKeyHandle
					};
				}
			}
			return null;
		}
		public PublicKeyParams? ExportPublicKey()
		{
			if (m_ARR_btKeyHandle.Length > 0)
			{
				// Unlike ExportPrivateKey, this takes the key through IChEd25519.GetPublicKeyBlob
				// rather than the raw native read.
				byte[]? ARR_btPublicKey = GetPublicKeyBlob();
				if (ARR_btPublicKey != null)
				{
					return new PublicKeyParams()
					{
						PublicKey = ARR_btPublicKey,
						ApplicationId = m_strApplicationId
					};
				}
			}
			return null;
		}
		public byte[]? GetPublicKeyBlob()
		{
			return IChEd25519.GetPublicKeyBlob(m_pEd25519);
		}
		public static async Task<IChEd25519_SK?> GeneratePrivateKeyAsync(Window UIOwnerWindow, IChEnrollOptions opts)
		{
			IChEnrollResponse? EnrollResult = await WinWebAuthN.EnrollAsync(UIOwnerWindow, opts);
			if (EnrollResult != null)
			{
				IChPublicKeyParams_EDDSA? PublicKeyParams = EnrollResult.AuthData?.AttestedCredentialData?.PublicKeyParams as IChPublicKeyParams_EDDSA;
				// Only an EdDSA credential is accepted; another algorithm or a missing attested
				// public key gives null.
				if (PublicKeyParams != null && PublicKeyParams.CoseAlgorithmId == (int)IChWinWebAuthnCOSE_ALGORITHM_ID.WEBAUTHN_COSE_ALGORITHM_EDDSA)
				{
					// The x coordinate becomes the public key, and the relying party id used for
					// enrollment becomes the application id needed later for signing.
					return ImportPrivateKey(new PrivateKeyParams()
					{
						PublicKey = PublicKeyParams.x,
						ApplicationId = opts.RelyingPartyId!,
						KeyFlags = EnrollResult.AuthData.Flags,
						KeyHandle = EnrollResult.CredentialId
					});
				}
			}
			return null;
		}
		public static IChEd25519_SK ImportPrivateKey(PrivateKeyParams SourceParams)
		{
			// Only the public key goes to the native library; the flags and key handle stay in
			// managed fields for the WebAuthn signing path.
			return new IChEd25519_SK()
			{
				m_pEd25519 = ValvoViaLib.CryptoEd25519_ImportPublicKey(SourceParams.PublicKey, SourceParams.PublicKey.Length),
				m_strApplicationId = SourceParams.ApplicationId,
				m_btKeyFlags = SourceParams.KeyFlags,
				m_ARR_btKeyHandle = SourceParams.KeyHandle
			};
		}
		public static IChEd25519_SK ImportPublicKey(byte[] ARR_btPublicKey, string strApplicationId)
		{
			// Builds a verify-only object: flags stay 0 and the key handle stays empty.
			return new IChEd25519_SK()
			{
				m_pEd25519 = ValvoViaLib.CryptoEd25519_ImportPublicKey(ARR_btPublicKey, ARR_btPublicKey.Length),
				m_strApplicationId = strApplicationId
			};
		}
	}
}
