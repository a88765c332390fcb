/*
 * Wraps one IChEd25519 key for the OpenSSH private-key blob, the public-key blob and SSH
 * signatures. Generation, loading and disposal all install the key through SetKey, which disposes
 * the previous key and admits a new one only when it can export a public key. The public blob and
 * signing therefore work only after one of those has succeeded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
    // "ssh-ed25519": private blob public key (32), secret key (seed || public key, 64); public blob public key.
    public class IChPublicKeyAlgorithm_Ed25519 : IChPublicKeyAlgorithm
    {
        public const string SSHKeyIdent = "ssh-ed25519";

        private IChEd25519 m_KEY_ed25519 = null;

        public override EnumType GetKeyType()
        {
            return EnumType.Ed25519;
        }

        public override string GetSSHKeyIdent()
        {
            return SSHKeyIdent;
        }

        protected override void Dispose(bool bDisposing)
        {
            SetKey(null);
        }

        private void SetKey(IChEd25519 KEY_ed25519)
        {
            m_KEY_ed25519?.Dispose();
            // A key whose secret and public halves disagree is not imported (no public key to export).
            m_KEY_ed25519 = (KEY_ed25519?.ExportPublicKey() != null) ? KEY_ed25519 : null;
            KeySizeInBits = m_KEY_ed25519?.KeySizeInBits ?? 0;
        }

        public override Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams)
        {
            // Ed25519 has one size, so every call makes a fresh key whatever size is asked for.
            SetKey(IChEd25519.GeneratePrivateKey());
            return Task.FromResult(m_KEY_ed25519 != null);
        }

        public override bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            if (IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob) != SSHKeyIdent)
            {
                return false;
            }

            byte[] ARR_btPublicKey = IChBlobReader.read_STRING(STREAM_KeyBlob);
            byte[] ARR_btSecretKey = IChBlobReader.read_STRING(STREAM_KeyBlob);

            // Lengths are checked before import, so a blob with, say, a 32-byte secret key is
            // rejected here instead of reaching IChEd25519.
            if (ARR_btPublicKey.Length != IChEd25519.PublicKeySize || ARR_btSecretKey.Length != IChEd25519.SecretKeySize)
            {
                return false;
            }

            // The secret key goes first, then the public key. SetKey drops the result when it
            // yields no public key, and the method then reports false.
            SetKey(IChEd25519.ImportPrivateKey(ARR_btSecretKey, ARR_btPublicKey));
            return m_KEY_ed25519 != null;
        }

        public override byte[] SerializePrivateKey()
        {
            IChEd25519.PrivateKeyParams _PARAMS = m_KEY_ed25519?.ExportPrivateKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            writer.write_STRING(_PARAMS.PublicKey);
            // Written in the order Load_OpenSSHv1 reads them: public key, then secret key.
            writer.write_STRING(_PARAMS.SecretKey);
            return writer.Detach();
        }

        public override byte[] SerializePublicKey()
        {
            return SerializePublicKey_OpenSSHv1(m_KEY_ed25519);
        }

        /// <summary>
        /// Static so that any IChEd25519 can be encoded; null when there is no key or no exportable
        /// public key.
        /// </summary>
        public static byte[] SerializePublicKey_OpenSSHv1(IChEd25519 KEY_ed25519)
        {
            IChEd25519.PublicKeyParams _PARAMS = KEY_ed25519?.ExportPublicKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdent);
            writer.write_STRING(_PARAMS.PublicKey);
            return writer.Detach();
        }

        public override Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            byte[] ARR_btSignature = m_KEY_ed25519?.Sign(ARR_btData, iDataOffset, iDataSize);

            // A null or empty raw signature gives null; otherwise the signature type equals the
            // key type "ssh-ed25519".
            return Task.FromResult((ARR_btSignature?.Length > 0) ? WrapRawSignature(SSHKeyIdent, ARR_btSignature) : null);
        }
    }
}
