/*
 * Wraps a native Ed25519 key handle for signing, verification, and key import and export. Sizes
 * are fixed: 64 bytes for the secret key and the signature, 32 for the public key. Factories
 * obtain the handle from ValvoViaLib, instance methods pass it back with buffers sized by those
 * constants, and Dispose frees it. Failures show up as null from exports and from imports of null
 * parameters, and as an empty array from Sign, not as exceptions.
 */
using ValvoVia.LibInterop;
using System;

namespace ValvoVia.Crypto
{
    public class IChEd25519 : IDisposable
    {
        /// <summary>
        /// The properties are settable and default to empty arrays, unlike the required init-only
        /// properties of the ECDSA classes.
        /// </summary>
        public class PublicKeyParams
        {
            public byte[] PublicKey { get; set; }

            public PublicKeyParams()
            {
                PublicKey = [];
            }
        }

        public class PrivateKeyParams : PublicKeyParams
        {
            public byte[] SecretKey { get; set; }

            public PrivateKeyParams()
            {
                SecretKey = [];
            }
        }

        protected nint m_pEd25519 = nint.Zero;

        /// <summary>
        /// The 64-byte secret key size is used by both the export buffer and the import length,
        /// twice the 32-byte public key.
        /// </summary>
        public static int SecretKeySize { get { return 64; } }
        public static int PublicKeySize { get { return 32; } }
        public static int SignatureSize { get { return 64; } }

        /// <summary>
        /// 32 bytes * 8 = 256, whether or not a key is loaded.
        /// </summary>
        public int KeySizeInBits { get { return PublicKeySize * 8; } }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool bDisposing)
        {
            if (m_pEd25519 != nint.Zero)
            {
                ValvoViaLib.CryptoEd25519_Free(m_pEd25519);
                m_pEd25519 = nint.Zero;
            }
        }
        #endregion

        public bool VerifySignature(byte[] ARR_btData, byte[] ARR_btSig)
        {
            return VerifySignature(ARR_btData, 0, ARR_btData.Length, ARR_btSig);
        }

        public bool VerifySignature(byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig)
        {
            return ValvoViaLib.CryptoEd25519_Verify(m_pEd25519, ARR_btData, iDataOffset, iDataLen, ARR_btSig, ARR_btSig.Length);
        }

        public byte[] Sign(byte[] ARR_btData)
        {
            return Sign(ARR_btData, 0, ARR_btData.Length);
        }

        /// <summary>
        /// Signs into a 64-byte buffer. The native return value must equal SignatureSize exactly;
        /// otherwise an empty array is returned, so callers can test Length.
        /// </summary>
        public byte[] Sign(byte[] ARR_btData, int iDataOffset, int iDataLen)
        {
            byte[] ARR_btSig = new byte[SignatureSize];
            if(ValvoViaLib.CryptoEd25519_Sign(m_pEd25519, ARR_btData, iDataOffset, iDataLen,
                        ARR_btSig, ARR_btSig.Length) == SignatureSize) 
            {
                return ARR_btSig;
            }
            return [];
        }

        /// <summary>
        /// Fills fixed 64- and 32-byte buffers natively and returns null when the native call
        /// reports failure.
        /// </summary>
        public PrivateKeyParams? ExportPrivateKey()
        {
            byte[] ARR_btSecretKey = new byte[SecretKeySize];
            byte[] ARR_btPublicKey = new byte[PublicKeySize];

            if (ValvoViaLib.CryptoEd25519_GetPrivateKey(m_pEd25519, ARR_btSecretKey, ARR_btSecretKey.Length,
                    ARR_btPublicKey, ARR_btPublicKey.Length))
            {
                return new PrivateKeyParams() { SecretKey = ARR_btSecretKey, PublicKey = ARR_btPublicKey };
            }

            return null;
        }

        public PublicKeyParams? ExportPublicKey()
        {
            byte[]? ARR_btPublicKeyBlob = GetPublicKeyBlob(m_pEd25519);
            if (ARR_btPublicKeyBlob != null)
            {
                return new PublicKeyParams() { PublicKey = ARR_btPublicKeyBlob };
            }

            return null;
        }

        /// <summary>
        /// Returns null for a zero handle or when the native call fails; otherwise the result is
        /// always 32 bytes.
        /// </summary>
        public static byte[]? GetPublicKeyBlob(nint ptrEd25519)
        {
            if (ptrEd25519 != nint.Zero)
            { 
                byte[] ARR_btPublicKeyBlob = new byte[PublicKeySize];
                if (ValvoViaLib.CryptoEd25519_GetPublicKey(ptrEd25519, ARR_btPublicKeyBlob, ARR_btPublicKeyBlob.Length))
                { 
                    return ARR_btPublicKeyBlob;
                }
            }

            return null;
        }

        /// <summary>
        /// The native handle is stored as returned; with a zero handle, ExportPublicKey returns
        /// null through GetPublicKeyBlob.
        /// </summary>
        public static IChEd25519? GeneratePrivateKey()
        {
            return new IChEd25519() { m_pEd25519 = ValvoViaLib.CryptoEd25519_GeneratePrivateKey() };
        }

        /// <summary>
        /// Null parameters give null; otherwise the secret and public arrays are passed with their
        /// own lengths.
        /// </summary>
        public static IChEd25519? ImportPrivateKey(PrivateKeyParams? SourceParams)
        {
            if(SourceParams is null)
            {
                return null;
            }
            return ImportPrivateKey(SourceParams.SecretKey, SourceParams.PublicKey);
        }


        public static IChEd25519? ImportPrivateKey(byte[] ARR_btSecretKey, byte[] ARR_btPublicKey)
        {
            return new IChEd25519() 
            { m_pEd25519 = ValvoViaLib.CryptoEd25519_ImportPrivateKey(ARR_btSecretKey, ARR_btSecretKey.Length, 
                    ARR_btPublicKey, ARR_btPublicKey.Length) };
        }

        /// <summary>
        /// Creates an instance from the public key alone; the stored handle is whatever the native
        /// import returns.
        /// </summary>
        public static IChEd25519? ImportPublicKey(byte[] ARR_btPublicKey)
        {
            return new IChEd25519() { m_pEd25519 = ValvoViaLib.CryptoEd25519_ImportPublicKey(ARR_btPublicKey, ARR_btPublicKey.Length) };
        }
    }
}
