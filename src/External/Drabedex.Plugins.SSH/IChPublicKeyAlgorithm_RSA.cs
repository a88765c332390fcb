/*
 * Wraps one IChRSA key for the OpenSSH private-key blob, the public-key blob and SSH signatures.
 * SetKey is the single place the key is replaced: it disposes the previous key and updates
 * KeySizeInBits. Generation and loading both create the key with SHA-512 as its hash, while
 * SignDataAsync picks the hash for each call from its arguments.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
    // "ssh-rsa": private blob n, e, d, iqmp, p, q; public blob e, n; signatures "ssh-rsa", "rsa-sha2-256", "rsa-sha2-512".
    public class IChPublicKeyAlgorithm_RSA : IChPublicKeyAlgorithm
    {
        public const string SSHKeyIdent = "ssh-rsa";

        private IChRSA m_KEY_rsa = null;

        public override EnumType GetKeyType()
        {
            return EnumType.RSA;
        }

        public override string GetSSHKeyIdent()
        {
            return SSHKeyIdent;
        }

        protected override void Dispose(bool bDisposing)
        {
            SetKey(null);
        }

        private void SetKey(IChRSA KEY_rsa)
        {
            m_KEY_rsa?.Dispose();
            m_KEY_rsa = KEY_rsa;
            KeySizeInBits = m_KEY_rsa?.KeySizeInBits ?? 0;
        }

        public override Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams)
        {
            // The requested size goes straight to IChRSA; the result depends on IChRSA accepting
            // that size and making the key.
            SetKey(IChRSA.GeneratePrivateKey(CryptoConst.EnumHashTypeNid.SHA512, iKeySizeInBits));
            return Task.FromResult(m_KEY_rsa != null);
        }

        public override bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            if (IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob) != SSHKeyIdent)
            {
                return false;
            }

            // Object initializers run in written order, so the six mpints are read from the stream
            // in exactly this sequence; reordering the properties would read the fields into the
            // wrong slots.
            IChRSA.PrivateKeyParams _PARAMS = new IChRSA.PrivateKeyParams()
            {
                n = IChBlobReader.read_BIGNUM(STREAM_KeyBlob),
                e = IChBlobReader.read_BIGNUM(STREAM_KeyBlob),
                d = IChBlobReader.read_BIGNUM(STREAM_KeyBlob),
                iqmp = IChBlobReader.read_BIGNUM(STREAM_KeyBlob),
                p = IChBlobReader.read_BIGNUM(STREAM_KeyBlob),
                q = IChBlobReader.read_BIGNUM(STREAM_KeyBlob)
            };

            // False when the import gives no key.
            SetKey(IChRSA.ImportPrivateKey(CryptoConst.EnumHashTypeNid.SHA512, _PARAMS));
            return m_KEY_rsa != null;
        }

        public override byte[] SerializePrivateKey()
        {
            IChRSA.PrivateKeyParams _PARAMS = m_KEY_rsa?.ExportPrivateKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            // Same order as Load_OpenSSHv1 reads.
            writer.write_BIGNUM(_PARAMS.n);
            writer.write_BIGNUM(_PARAMS.e);
            writer.write_BIGNUM(_PARAMS.d);
            writer.write_BIGNUM(_PARAMS.iqmp);
            writer.write_BIGNUM(_PARAMS.p);
            writer.write_BIGNUM(_PARAMS.q);
            return writer.Detach();
        }

        public override byte[] SerializePublicKey()
        {
            return SerializePublicKey_OpenSSHv1(m_KEY_rsa);
        }

        public static byte[] SerializePublicKey_OpenSSHv1(IChRSA KEY_rsa)
        {
            IChRSA.PublicKeyParams _PARAMS = KEY_rsa?.ExportPublicKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            // The public blob puts e before n, unlike the private blob, which starts with n.
            writer.write_BIGNUM(_PARAMS.e);
            writer.write_BIGNUM(_PARAMS.n);
            return writer.Detach();
        }

        // objArgs: the hash (CryptoConst.EnumHashTypeNid) that picks the signature type; SHA-512 when none is given.
        public override Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            if (m_KEY_rsa == null)
            {
                return Task.FromResult<byte[]>(null);
            }

            // Anything that is not a hash value, including null, means SHA-512.
            CryptoConst.EnumHashTypeNid enHashType = (objArgs is CryptoConst.EnumHashTypeNid enArgHashType) ? enArgHashType : CryptoConst.EnumHashTypeNid.SHA512;
            string strSignatureIdent;
            // The hash sets the signature type. SHA256 gives "rsa-sha2-256" and SHA512 gives
            // "rsa-sha2-512". Any other hash falls back to the legacy "ssh-rsa" name while still
            // being passed to Sign.
            switch (enHashType)
            {
                case CryptoConst.EnumHashTypeNid.SHA256: strSignatureIdent = "rsa-sha2-256"; break;
                case CryptoConst.EnumHashTypeNid.SHA512: strSignatureIdent = "rsa-sha2-512"; break;
                default: strSignatureIdent = SSHKeyIdent; break;
            }

            byte[] ARR_btSignature = m_KEY_rsa.Sign(enHashType, ARR_btData, iDataOffset, iDataSize);
            // An empty signature means signing failed and gives null.
            return Task.FromResult(ARR_btSignature.Length > 0 ? WrapRawSignature(strSignatureIdent, ARR_btSignature) : null);
        }
    }
}
