/*
 * Wraps a native Curve25519 key handle: GeneratePrivateKey creates an instance holding a pointer
 * from the native library, the export methods copy its keys into 32-byte managed buffers, and
 * CalculateSharedSecret combines it with a remote public key. Dispose frees the handle and zeroes
 * the pointer, so later calls pass a zero handle. The export methods return null when the native
 * call fails, while the shared-secret method throws.
 */
using ValvoVia.LibInterop;
using System;
using System.Security.Cryptography;

namespace ValvoVia.Crypto
{
    public class IChCurve25519 : IDisposable
    {
        public class PublicKeyParams
        {
            public byte[] PublicKey { get; private set; }

            public PublicKeyParams(byte[] ARR_btPublicKey)
            {
                PublicKey = ARR_btPublicKey;
            }
        }

        public class PrivateKeyParams : PublicKeyParams
        {
            public byte[] SecretKey { get; private set; }

            public PrivateKeyParams(byte[] ARR_btSecretKey, byte[] ARR_btPublicKey) : base(ARR_btPublicKey)
            {
                SecretKey = ARR_btSecretKey;
            }
        }

        /// <summary>
        /// Native handle owned by this instance; zero means none was set or it has already been
        /// freed.
        /// </summary>
        protected nint m_pCurve25519 = nint.Zero;

        public static int SecretKeySize { get { return 32; } }
        public static int PublicKeySize { get { return 32; } }
        public static int SharedSecretSize { get { return 32; } }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The guard plus the reset to zero make repeated Dispose calls free the handle only once.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (m_pCurve25519 != nint.Zero)
            {
                ValvoViaLib.CryptoCurve25519_Free(m_pCurve25519);
                m_pCurve25519 = nint.Zero;
            }
        }
        #endregion

        public PrivateKeyParams? ExportPrivateKey()
        {
            byte[] ARR_btDummySecretKey = new byte[SecretKeySize];
            byte[] ARR_btPublicKey = new byte[PublicKeySize];

            // The native call fills both buffers, each sized from the static 32-byte properties;
            // if it returns false, the arrays are dropped and null is returned.
            if (ValvoViaLib.CryptoCurve25519_GetPrivateKey(m_pCurve25519, ARR_btDummySecretKey, ARR_btDummySecretKey.Length,
                    ARR_btPublicKey, ARR_btPublicKey.Length))
            {
                return new PrivateKeyParams(ARR_btDummySecretKey, ARR_btPublicKey);
            }

            return null;
        }

        public PublicKeyParams? ExportPublicKey()
        {
            byte[] ARR_btPublicKey = new byte[PublicKeySize];

            if (ValvoViaLib.CryptoCurve25519_GetPublicKey(m_pCurve25519, ARR_btPublicKey, ARR_btPublicKey.Length))
            {
                return new PublicKeyParams(ARR_btPublicKey);
            }

            return null;
        }

        public static IChCurve25519? GeneratePrivateKey()
        {
            // The object initializer sets the handle after construction, so the result is a new
            // instance even if the native call returns a zero pointer.
            return new IChCurve25519() { m_pCurve25519 = ValvoViaLib.CryptoCurve25519_GeneratePrivateKey() };
        }

        public byte[] CalculateSharedSecret(byte[] ARR_btRemotePublicKeyBlob)
        {
            byte[] ARR_btSharedSecret = new byte[SharedSecretSize];
            // The remote key's length is passed as given, with no check against PublicKeySize
            // here; a false result becomes a CryptographicException.
            if (!ValvoViaLib.CryptoCurve25519_CalculateSharedSecret(m_pCurve25519, ARR_btRemotePublicKeyBlob,
                ARR_btRemotePublicKeyBlob.Length, ARR_btSharedSecret, ARR_btSharedSecret.Length))
            {
                throw new CryptographicException("Shared secret calculation failed.");
            }

            return ARR_btSharedSecret;
        }
    }
}
