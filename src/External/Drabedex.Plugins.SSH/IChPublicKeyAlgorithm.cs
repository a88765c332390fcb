using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace ValvoVia.Sockets.SSH2
{
    // One kind of SSH key pair behind a key file: generation, the private-key blob of OpenSSH's "openssh-key-v1" format
    // (key type and key fields, without the comment), the public-key blob, and signing in SSH's signature format.
    public abstract class IChPublicKeyAlgorithm : IDisposable
    {
        public enum EnumType
        {
            [Description("RSA")] RSA,
            [Description("ECDSA")] ECDSA,
            [Description("Ed25519")] Ed25519,
            [Description("ECDSA-SK")] ECDSA_SK,
            [Description("Ed25519-SK")] Ed25519_SK,
            [Description("RSA (Windows Hello)")] RSA_WH,
        }

        public int KeySizeInBits { get; protected set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
        }

        public abstract EnumType GetKeyType();

        public abstract string GetSSHKeyIdent();

        public abstract Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams);

        // Reads the key from the private-key blob, starting at its key type; false if it is not this kind of key.
        public abstract bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob);

        public abstract byte[] SerializePrivateKey();

        public abstract byte[] SerializePublicKey();

        // The signature blob (signature type and signature), or null when signing failed or was cancelled.
        public abstract Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs);

        protected static byte[] WrapRawSignature(string strSignatureIdent, byte[] ARR_btRawSignature)
        {
            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(strSignatureIdent);
            writer.write_STRING(ARR_btRawSignature);
            return writer.Detach();
        }

        public static IChPublicKeyAlgorithm Create(EnumType enKeyType)
        {
            switch (enKeyType)
            {
                case EnumType.RSA: return new IChPublicKeyAlgorithm_RSA();
                case EnumType.ECDSA: return new IChPublicKeyAlgorithm_ECDSA();
                case EnumType.Ed25519: return new IChPublicKeyAlgorithm_Ed25519();
                case EnumType.ECDSA_SK: return new IChPublicKeyAlgorithm_ECDSA_SK();
                case EnumType.Ed25519_SK: return new IChPublicKeyAlgorithm_Ed25519_SK();
                case EnumType.RSA_WH: return new IChPublicKeyAlgorithm_RSA_WH();
                default: return null;
            }
        }

        // The kind of key a blob's key type names (the private-key blob's for Windows Hello keys); null if unknown.
        public static EnumType? KeyTypeFromSSHKeyIdent(string strSSHKeyIdent)
        {
            switch (strSSHKeyIdent)
            {
                case IChPublicKeyAlgorithm_RSA.SSHKeyIdent: return EnumType.RSA;
                case "ecdsa-sha2-nistp256":
                case "ecdsa-sha2-nistp384":
                case "ecdsa-sha2-nistp521": return EnumType.ECDSA;
                case IChPublicKeyAlgorithm_Ed25519.SSHKeyIdent: return EnumType.Ed25519;
                case IChPublicKeyAlgorithm_ECDSA_SK.SSHKeyIdent: return EnumType.ECDSA_SK;
                case IChPublicKeyAlgorithm_Ed25519_SK.SSHKeyIdent: return EnumType.Ed25519_SK;
                case IChPublicKeyAlgorithm_RSA_WH.SSHKeyIdent: return EnumType.RSA_WH;
                default: return null;
            }
        }
    }
}
