/*
 * Represents an ECDSA key that lives on a WebAuthn authenticator. The class holds no private key,
 * only a native public-key handle plus the credential's key handle, relying-party id and flags.
 * Enrollment through WinWebAuthN.EnrollAsync feeds DoImport, which turns the returned x and y
 * coordinates into an uncompressed nistp256 point and builds the instance. Sign and PRF requests
 * send the stored id, flags and key handle back through WinWebAuthN.SignAsync, while verification
 * runs locally in the native library, as in IChECDSA. Export yields the point blob and credential
 * data that ImportPrivateKey needs to rebuild the instance.
 */
using static ValvoVia.Security.WinWebAuthN;
using ValvoVia.Security;
using ValvoVia.LibInterop;
using System;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;

namespace ValvoVia.Crypto
{
    public class IChECDSA_SK : IDisposable
    {
        /// <summary>
        /// PublicKey is an alias of CurvePointBlob, so both names return the same array.
        /// </summary>
        public class PublicKeyParams
        {
            public required CryptoConst.EnumCurveNameNid CurveNameNid { get; init; }
            public required byte[] CurvePointBlob { get; init; }
            public byte[] PublicKey { get { return CurvePointBlob; } }
            public required string ApplicationId { get; init; }
        }

        /// <summary>
        /// Carries no private number. KeyFlags and KeyHandle identify the authenticator credential,
        /// and ImportPrivateKey needs them so later sign requests reach that credential.
        /// </summary>
        public class PrivateKeyParams : PublicKeyParams
        {
            public required byte KeyFlags { get; init; }
            public required byte[] KeyHandle { get; init; }
        }

        protected nint m_pECDSA = nint.Zero;
        protected CryptoConst.EnumCurveNameNid m_enCurveNameNid = CryptoConst.EnumCurveNameNid.nistp256;
        /// <summary>
        /// Credential id from enrollment. It stays empty for instances built by ImportPublicKey,
        /// which makes ExportPrivateKey return null.
        /// </summary>
        private byte[] m_ARR_btKeyHandle = [];
        /// <summary>
        /// Sent as RelyingPartyId on every sign request; enrollment or import replaces this
        /// default.
        /// </summary>
        private string m_strApplicationId = "ssh:";
        /// <summary>
        /// Authenticator data flags captured at enrollment and passed back as KeyFlags when
        /// signing.
        /// </summary>
        private byte m_btKeyFlags = 0;

        public int KeySizeInBits { get { return IChECDSA.GetKeySizeInBits(m_enCurveNameNid); } }
        public CryptoConst.EnumCurveNameNid CurveNameNid { get { return m_enCurveNameNid; } }
        public string ApplicationId { get { return m_strApplicationId; } }
        public byte[] KeyHandle { get { return m_ARR_btKeyHandle; } }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool bDisposing)
        {
            if (m_pECDSA != nint.Zero)
            {
                ValvoViaLib.CryptoEcdsa_Free(m_pECDSA);
                m_pECDSA = nint.Zero;
            }
        }
        #endregion

        /// <summary>
        /// AuthDataFlags and SignatureCounter come from the sign response's authenticator data. R
        /// and S are empty when the signature could not be parsed.
        /// </summary>
        public class SignResult
        {
            public required byte AuthDataFlags { get; init; }
            public required UInt32 SignatureCounter { get; init; }
            public required byte[] Signature_R { get; init; }
            public required byte[] Signature_S { get; init; }
        }

        /// <summary>
        /// Signs the slice on the authenticator and splits the DER signature into R and S. Returns
        /// null only when WinWebAuthN.SignAsync returns null; a malformed signature still yields a
        /// result, with empty R and S.
        /// </summary>
        public async Task<SignResult?> SignAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize)
        {
            var optSign = new IChSignOptions(null, null)
            {
                RelyingPartyId = m_strApplicationId,
                KeyFlags = m_btKeyFlags,
                SecureKeyHandle = m_ARR_btKeyHandle
            };
            var respSign = await WinWebAuthN.SignAsync(UIOwnerWindow, ARR_btData, iDataOffset, iDataSize, optSign);
            if (respSign is not null)
            {
                byte[] ARR_btSignR, ARR_btSignS;
                try
                {
                    // The signature is a SEQUENCE of two INTEGERs. For 30 44 02 20 <32 bytes> 02
                    // 20 <32 bytes>, ReadSequence gives content offset 2 and length 68. Reading R
                    // consumes 34 bytes, so S is read from offset 36 with 34 bytes left.
                    AsnDecoder.ReadSequence(respSign.Signature, AsnEncodingRules.DER, out int iBlobOffset, out int iBlobLen, out _);
                    // ReadIntegerBytes returns the content octets as encoded, so a value whose top
                    // bit is set keeps its leading zero byte.
                    ARR_btSignR = AsnDecoder.ReadIntegerBytes(respSign.Signature.AsSpan(iBlobOffset, iBlobLen), AsnEncodingRules.DER, out int iDerLen).ToArray();

                    iBlobOffset += iDerLen;
                    iBlobLen -= iDerLen;
                    ARR_btSignS = AsnDecoder.ReadIntegerBytes(respSign.Signature.AsSpan(iBlobOffset, iBlobLen), AsnEncodingRules.DER, out iDerLen).ToArray();
                }
                catch
                {
                    // Any decoding exception falls back to empty R and S instead of propagating.
                    ARR_btSignR = ARR_btSignS = [];
                }

                return new SignResult() 
                { 
                    AuthDataFlags = respSign.AuthData.Flags, 
                    SignatureCounter = respSign.AuthData.SignatureCounter, 
                    Signature_R = ARR_btSignR,
                    Signature_S = ARR_btSignS
                };
            }

            return null;
        }

        public bool VerifySignature(byte[] ARR_btData, int iDataOffset, int iDataLen,
            byte[] ARR_btSigR, byte[] ARR_btSigS)
        {
            return ValvoViaLib.CryptoEcdsa_Verify(m_pECDSA, (int)m_enCurveNameNid,
                ARR_btData, iDataOffset, iDataLen,
                ARR_btSigR, ARR_btSigR.Length, ARR_btSigS, ARR_btSigS.Length);
        }

        /// <summary>
        /// Signs 32 fresh random bytes only to carry the PRF salts. The signature is discarded, and
        /// the method returns the authenticator's PRF output, or null when the request returned
        /// nothing.
        /// </summary>
        public async Task<IChPrfSecret?> GeneratePrfSecretAsync(Window UIOwnerWindow, byte[] ARR_btPrfSecretSaltFirst, 
            byte[]? ARR_btPrfSecretSaltSecond = null)
        {
            const int RANDOM_DATA_SIZE = 32;
            byte[] ARR_btRandomData = CryptoHelper.GetRandomBytes(RANDOM_DATA_SIZE);
            var optSignData = new IChSignOptions(ARR_btPrfSecretSaltFirst, ARR_btPrfSecretSaltSecond)
            {
                RelyingPartyId = m_strApplicationId,
                KeyFlags = m_btKeyFlags,
                SecureKeyHandle = m_ARR_btKeyHandle
            };
            var respSign = await WinWebAuthN.SignAsync(UIOwnerWindow, ARR_btRandomData, 0, ARR_btRandomData.Length, 
                    optSignData);

            return (respSign?.PrfSecret);
        }

        /// <summary>
        /// Returns null when no key handle is held, as for instances built by ImportPublicKey, or
        /// when the point cannot be read from the native handle.
        /// </summary>
        public PrivateKeyParams? ExportPrivateKey()
        {
            if(m_ARR_btKeyHandle.Length > 0) 
            {
                byte[]? ARR_btCurvePointBlob = IChECDSA.GetCurvePointBlob(m_pECDSA);
                if (ARR_btCurvePointBlob != null)
                {
                    return new PrivateKeyParams()
                    {
                        CurveNameNid = m_enCurveNameNid,
                        CurvePointBlob = ARR_btCurvePointBlob,
                        ApplicationId = m_strApplicationId,
                        KeyFlags = m_btKeyFlags,
                        KeyHandle = m_ARR_btKeyHandle
                    };
                }
            }

            return null;
        }

        public byte[]? GetCurvePointBlob()
        {
            return IChECDSA.GetCurvePointBlob(m_pECDSA);
        }

        public PublicKeyParams? ExportPublicKey()
        {
            byte[]? ARR_btCurvePointBlob = GetCurvePointBlob();
            if (ARR_btCurvePointBlob != null)
            {
                return new PublicKeyParams() 
                { 
                    CurveNameNid = m_enCurveNameNid, 
                    CurvePointBlob = ARR_btCurvePointBlob,
                    ApplicationId = m_strApplicationId
                };
            }

            return null;
        }

        /// <summary>
        /// Prompts through WinWebAuthN.EnrollAsync with the given options and returns null if
        /// enrollment returns nothing. DoImport's NotSupportedException propagates for a credential
        /// that is not ES256.
        /// </summary>
        public static async Task<IChECDSA_SK?> GeneratePrivateKeyAsync(Window UIOwnerWindow, IChEnrollOptions opts)
        {
            var respEnroll = await WinWebAuthN.EnrollAsync(UIOwnerWindow, opts);
            if (respEnroll is not null)
            {
                return DoImport(respEnroll);
            }

            return null;
        }

        /// <summary>
        /// Accepts only an ECDSA credential with COSE algorithm ES256, which is why the curve is
        /// fixed to nistp256. It writes 0x04 followed by x and y, giving a 65-byte point when each
        /// coordinate is 32 bytes, the length PublicKeyToCurveNameNid maps to nistp256.
        /// </summary>
        private static IChECDSA_SK DoImport(IChEnrollResponse respEnroll)
        {
            if (respEnroll.AuthData?.AttestedCredentialData?.PublicKeyParams is not IChPublicKeyParams_ECDSA pubkeyparams ||
                pubkeyparams.CoseAlgorithmId != COSEAlgorithmIdentifier.ES256)
            {
                throw new NotSupportedException();
            }

            IChBlobWriter bw = new IChBlobWriter();
            bw.write_BYTE(0x04);
            bw.write_BYTES(pubkeyparams.x);
            bw.write_BYTES(pubkeyparams.y);

            return ImportPrivateKey(new PrivateKeyParams()
            {
                CurveNameNid = CryptoConst.EnumCurveNameNid.nistp256,
                CurvePointBlob = bw.Detach(),
                ApplicationId = respEnroll.RelyingPartyId,
                KeyFlags = respEnroll.AuthData.Flags,
                KeyHandle = respEnroll.CredentialId
            });
        }

        public static IChECDSA_SK? Import(IChEnrollResponse respEnroll)
        {
            return DoImport(respEnroll);
        }

        /// <summary>
        /// Builds only a public-key handle from CurvePointBlob; CreatePublicKeyPtr throws
        /// ArgumentException if the native import rejects the point. The credential fields are
        /// stored as given for later sign requests.
        /// </summary>
        public static IChECDSA_SK ImportPrivateKey(PrivateKeyParams SourceParams)
        {
            return new IChECDSA_SK()
            {
                m_pECDSA = IChECDSA.CreatePublicKeyPtr(SourceParams.CurveNameNid, SourceParams.CurvePointBlob),
                m_enCurveNameNid = SourceParams.CurveNameNid,
                m_strApplicationId = SourceParams.ApplicationId,
                m_btKeyFlags = SourceParams.KeyFlags,
                m_ARR_btKeyHandle = SourceParams.KeyHandle
            };
        }

        /// <summary>
        /// Leaves the key handle empty and the flags at zero, so the instance can verify signatures
        /// but ExportPrivateKey returns null.
        /// </summary>
        public static IChECDSA_SK? ImportPublicKey(CryptoConst.EnumCurveNameNid enCurveNameNid,
            byte[] ARR_btCurvePointBlob, string strApplicationId)
        {
            return new IChECDSA_SK()
            {
                m_pECDSA = IChECDSA.CreatePublicKeyPtr(enCurveNameNid, ARR_btCurvePointBlob),
                m_enCurveNameNid = enCurveNameNid,
                m_strApplicationId = strApplicationId
            };
        }
    }
}
