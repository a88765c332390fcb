/*
 * Two classes wrap keys that live on a FIDO security key: IChPublicKeyAlgorithm_ECDSA_SK holds an
 * IChECDSA_SK on curve nistp256, and IChPublicKeyAlgorithm_Ed25519_SK holds an IChEd25519_SK. In
 * both, generation needs WebAuthn enrolment options and goes through the device. Loading rebuilds
 * the key from the stored public key, application, flags and handle, and SetKey disposes the
 * previous key and tracks KeySizeInBits. Signing awaits the device and wraps the raw signature
 * under the key type. It then passes the result to AppendSignatureCounter, which the Ed25519 class
 * borrows from the ECDSA class.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Crypto;
using ValvoVia.Security;

namespace ValvoVia.Sockets.SSH2
{
    // The security-key kinds (FIDO keys through WebAuthn, IChECDSA_SK and IChEd25519_SK): the private-key blob holds the
    // public key, the application, the key flags and the key handle (the key itself stays in the device); signatures carry
    // the authenticator's flags and counter after the signature.
    public class IChPublicKeyAlgorithm_ECDSA_SK : IChPublicKeyAlgorithm
    {
        public const string SSHKeyIdent = "sk-ecdsa-sha2-nistp256@openssh.com";
        /// <summary>
        /// The only curve this kind supports; Load_OpenSSHv1 rejects any other name, and both
        /// serializers write this one.
        /// </summary>
        private const string _CONST_strCurveName = "nistp256";

        private IChECDSA_SK m_KEY = null;

        internal IChECDSA_SK Key => m_KEY;

        /// <summary>
        /// An empty array rather than null when no key is held.
        /// </summary>
        public byte[] KeyHandle => m_KEY?.KeyHandle ?? Array.Empty<byte>();

        public override EnumType GetKeyType() => EnumType.ECDSA_SK;

        public override string GetSSHKeyIdent() => SSHKeyIdent;

        protected override void Dispose(bool bDisposing) => SetKey(null);

        private void SetKey(IChECDSA_SK KEY)
        {
            m_KEY?.Dispose();
            m_KEY = KEY;
            KeySizeInBits = m_KEY?.KeySizeInBits ?? 0;
        }

        // objParams: the WebAuthn enrolment options (WinWebAuthN.IChEnrollOptions).
        public override async Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams)
        {
            // Anything but enrolment options, including null, disposes the current key and returns
            // false without contacting a device.
            SetKey((objParams is WinWebAuthN.IChEnrollOptions opts) ? await IChECDSA_SK.GeneratePrivateKeyAsync(UIOwnerWindow, opts) : null);
            return m_KEY != null;
        }

        public override bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            // The || short-circuits, so the curve name is read only when the key type matched.
            if (IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob) != SSHKeyIdent || IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob) != _CONST_strCurveName)
            {
                return false;
            }

            // The initializer reads in written order, which must match the blob: point,
            // application, one flags byte, key handle.
            SetKey(IChECDSA_SK.ImportPrivateKey(new IChECDSA_SK.PrivateKeyParams()
            {
                CurveNameNid = CryptoConst.EnumCurveNameNid.nistp256,
                CurvePointBlob = IChBlobReader.read_STRING(STREAM_KeyBlob),
                ApplicationId = IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob),
                KeyFlags = IChBlobReader.read_BYTE(STREAM_KeyBlob),
                KeyHandle = IChBlobReader.read_STRING(STREAM_KeyBlob)
            }));
            // The reserved string is skipped after import, so the stream is left past all of this
            // key's fields.
            IChBlobReader.skip_STRING(STREAM_KeyBlob); // reserved
            return m_KEY != null;
        }

        public override byte[] SerializePrivateKey()
        {
            IChECDSA_SK.PrivateKeyParams _PARAMS = m_KEY?.ExportPrivateKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            writer.write_STRING_ASCII(_CONST_strCurveName);
            writer.write_STRING(_PARAMS.CurvePointBlob);
            writer.write_STRING_ASCII(_PARAMS.ApplicationId);
            writer.write_BYTE(_PARAMS.KeyFlags);
            writer.write_STRING(_PARAMS.KeyHandle);
            // An empty reserved string keeps the layout Load_OpenSSHv1 expects, where it skips one
            // string after the handle.
            writer.write_STRING(Array.Empty<byte>()); // reserved
            return writer.Detach();
        }

        public override byte[] SerializePublicKey()
        {
            IChECDSA_SK.PublicKeyParams _PARAMS = m_KEY?.ExportPublicKey();

            if (_PARAMS == null)
            {
                return null;
            }

            // Holds only key type, curve, point and application; flags and key handle stay in the
            // private blob.
            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            writer.write_STRING_ASCII(_CONST_strCurveName);
            writer.write_STRING(_PARAMS.CurvePointBlob);
            writer.write_STRING_ASCII(_PARAMS.ApplicationId);
            return writer.Detach();
        }

        public override async Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            IChECDSA_SK.SignResult _RESULT = (m_KEY != null) ? await m_KEY.SignAsync(UIOwnerWindow, ARR_btData, iDataOffset, iDataSize) : null;

            // No key, no result from the device, or an empty r or s all give null.
            if (_RESULT == null || _RESULT.Signature_R.Length == 0 || _RESULT.Signature_S.Length == 0)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_BIGNUM(_RESULT.Signature_R);
            writer.write_BIGNUM(_RESULT.Signature_S);
            // Flags and counter are added after the wrapped blob, outside the signature string
            // that carries the key type.
            return AppendSignatureCounter(WrapRawSignature(SSHKeyIdent, writer.Detach()), _RESULT.AuthDataFlags, _RESULT.SignatureCounter);
        }

        /// <summary>
        /// Shared by both security-key classes: copies the wrapped signature, then writes one flags
        /// byte, then the 32-bit counter.
        /// </summary>
        internal static byte[] AppendSignatureCounter(byte[] ARR_btSignatureBlob, byte btFlags, uint uCounter)
        {
            IChBlobWriter writer = new IChBlobWriter();
            writer.write_BYTES(ARR_btSignatureBlob);
            writer.write_BYTE(btFlags);
            writer.write_UINT32(uCounter);
            return writer.Detach();
        }
    }

    /// <summary>
    /// The Ed25519 security-key kind: the same layout as the ECDSA one, but without a curve name
    /// and with a 32-byte public key in place of the curve point.
    /// </summary>
    public class IChPublicKeyAlgorithm_Ed25519_SK : IChPublicKeyAlgorithm
    {
        public const string SSHKeyIdent = "sk-ssh-ed25519@openssh.com";

        private IChEd25519_SK m_KEY = null;

        public byte[] KeyHandle => m_KEY?.KeyHandle ?? Array.Empty<byte>();

        public override EnumType GetKeyType() => EnumType.Ed25519_SK;

        public override string GetSSHKeyIdent() => SSHKeyIdent;

        protected override void Dispose(bool bDisposing) => SetKey(null);

        private void SetKey(IChEd25519_SK KEY)
        {
            m_KEY?.Dispose();
            m_KEY = KEY;
            KeySizeInBits = m_KEY?.KeySizeInBits ?? 0;
        }

        // objParams: the WebAuthn enrolment options (WinWebAuthN.IChEnrollOptions).
        public override async Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams)
        {
            // Same rule as the ECDSA kind: without enrolment options the key is cleared and the
            // result is false.
            SetKey((objParams is WinWebAuthN.IChEnrollOptions opts) ? await IChEd25519_SK.GeneratePrivateKeyAsync(UIOwnerWindow, opts) : null);
            return m_KEY != null;
        }

        public override bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            if (IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob) != SSHKeyIdent)
            {
                return false;
            }

            byte[] ARR_btPublicKey = IChBlobReader.read_STRING(STREAM_KeyBlob);
            // Only the public key length is checked here; application, flags and handle are taken
            // as read.
            if (ARR_btPublicKey.Length != IChEd25519.PublicKeySize)
            {
                return false;
            }

            // Read order is application, flags byte, key handle, as SerializePrivateKey writes
            // them.
            SetKey(IChEd25519_SK.ImportPrivateKey(new IChEd25519_SK.PrivateKeyParams()
            {
                PublicKey = ARR_btPublicKey,
                ApplicationId = IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob),
                KeyFlags = IChBlobReader.read_BYTE(STREAM_KeyBlob),
                KeyHandle = IChBlobReader.read_STRING(STREAM_KeyBlob)
            }));
            IChBlobReader.skip_STRING(STREAM_KeyBlob); // reserved
            return m_KEY != null;
        }

        public override byte[] SerializePrivateKey()
        {
            IChEd25519_SK.PrivateKeyParams _PARAMS = m_KEY?.ExportPrivateKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            writer.write_STRING(_PARAMS.PublicKey);
            writer.write_STRING_ASCII(_PARAMS.ApplicationId);
            writer.write_BYTE(_PARAMS.KeyFlags);
            writer.write_STRING(_PARAMS.KeyHandle);
            writer.write_STRING(Array.Empty<byte>()); // reserved
            return writer.Detach();
        }

        public override byte[] SerializePublicKey()
        {
            IChEd25519_SK.PublicKeyParams _PARAMS = m_KEY?.ExportPublicKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            writer.write_STRING(_PARAMS.PublicKey);
            writer.write_STRING_ASCII(_PARAMS.ApplicationId);
            return writer.Detach();
        }

        public override async Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            IChEd25519_SK.SignResult _RESULT = (m_KEY != null) ? await m_KEY.SignAsync(UIOwnerWindow, ARR_btData, iDataOffset, iDataSize) : null;

            // An empty signature from the device counts as failure.
            if (_RESULT == null || _RESULT.Signature.Length == 0)
            {
                return null;
            }

            // The signature type is the key type, and the authenticator flags and counter follow
            // as in the ECDSA kind.
            return IChPublicKeyAlgorithm_ECDSA_SK.AppendSignatureCounter(WrapRawSignature(SSHKeyIdent, _RESULT.Signature), _RESULT.AuthDataFlags, _RESULT.SignatureCounter);
        }
    }
}
