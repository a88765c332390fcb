/*
 * Wraps one IChECDSA key and moves it between the OpenSSH private-key blob, the public-key blob
 * and SSH signatures. Generation, loading and disposal all install the key through SetKey, which
 * disposes the key held before and keeps KeySizeInBits in step. The key type is built from the
 * held key's curve, so GetSSHKeyIdent, and with it SerializePrivateKey and SignDataAsync, need a
 * key in place first.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
    // "ecdsa-sha2-nistp256/384/521": private blob curve name, point Q, private scalar d; public blob curve name, Q;
    // signature (mpint r, mpint s).
    public class IChPublicKeyAlgorithm_ECDSA : IChPublicKeyAlgorithm
    {
        public const string SSHKeyIdentPrefix = "ecdsa-sha2-";

        private IChECDSA m_KEY_ecdsa = null;

        public override EnumType GetKeyType()
        {
            return EnumType.ECDSA;
        }

        public override string GetSSHKeyIdent()
        {
            // Without a key there is no curve to name, so this throws rather than returning a bare
            // prefix.
            if (m_KEY_ecdsa == null)
            {
                throw new ArgumentNullException();
            }

            return SSHKeyIdentPrefix + CryptoConst.GetCurveName(m_KEY_ecdsa.CurveNameNid);
        }

        protected override void Dispose(bool bDisposing)
        {
            SetKey(null);
        }

        private void SetKey(IChECDSA KEY_ecdsa)
        {
            // The old key is disposed before the new one is stored, so this object owns whatever
            // key it is given; passing null clears it and sets the size to 0.
            m_KEY_ecdsa?.Dispose();
            m_KEY_ecdsa = KEY_ecdsa;
            KeySizeInBits = m_KEY_ecdsa?.KeySizeInBits ?? 0;
        }

        private static CryptoConst.EnumCurveNameNid? CurveNameToNid(string strCurveName)
        {
            // Linear search over all known curves; a name that none of them produces gives null.
            foreach (CryptoConst.EnumCurveNameNid enCurveNameNid in Enum.GetValues<CryptoConst.EnumCurveNameNid>())
            {
                if (CryptoConst.GetCurveName(enCurveNameNid) == strCurveName)
                {
                    return enCurveNameNid;
                }
            }

            return null;
        }

        public override Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams)
        {
            switch (iKeySizeInBits)
            {
                // The size picks the curve; 521 is the size of the largest curve, so a request of
                // 512 falls to the default.
                case 256: SetKey(IChECDSA.GeneratePrivateKey(CryptoConst.EnumCurveNameNid.nistp256)); break;
                case 384: SetKey(IChECDSA.GeneratePrivateKey(CryptoConst.EnumCurveNameNid.nistp384)); break;
                case 521: SetKey(IChECDSA.GeneratePrivateKey(CryptoConst.EnumCurveNameNid.nistp521)); break;
                // Any other size disposes the current key, and the task reports false.
                default: SetKey(null); break;
            }

            return Task.FromResult(m_KEY_ecdsa != null);
        }

        public override bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            string strSSHKeyIdent = IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob);
            string strCurveName = IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob);
            CryptoConst.EnumCurveNameNid? enCurveNameNid = CurveNameToNid(strCurveName);

            // Both must agree: "ecdsa-sha2-nistp384" followed by the curve name "nistp256" is
            // rejected before any key data is read.
            if (enCurveNameNid == null || strSSHKeyIdent != SSHKeyIdentPrefix + strCurveName)
            {
                return false;
            }

            byte[] ARR_btCurvePoint = IChBlobReader.read_STRING(STREAM_KeyBlob);
            // The scalar is read as an mpint after the point string, in the order
            // SerializePrivateKey writes them.
            byte[] ARR_btPrivateKey = IChBlobReader.read_BIGNUM(STREAM_KeyBlob);

            SetKey(IChECDSA.ImportPrivateKey(enCurveNameNid.Value, ARR_btPrivateKey, ARR_btCurvePoint));
            return m_KEY_ecdsa != null;
        }

        public override byte[] SerializePrivateKey()
        {
            IChECDSA.PrivateKeyParams _PARAMS = m_KEY_ecdsa?.ExportPrivateKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(GetSSHKeyIdent());
            // The curve name comes from the exported parameters, while the key type above comes
            // from the held key.
            writer.write_STRING_ASCII(CryptoConst.GetCurveName(_PARAMS.CurveNameNid));
            writer.write_STRING(_PARAMS.PublicKey);
            writer.write_BIGNUM(_PARAMS.PrivateKey);
            return writer.Detach();
        }

        public override byte[] SerializePublicKey()
        {
            return SerializePublicKey_OpenSSHv1(m_KEY_ecdsa);
        }

        /// <summary>
        /// Static so that any IChECDSA can be encoded; null when there is no key or it gives no
        /// point blob.
        /// </summary>
        public static byte[] SerializePublicKey_OpenSSHv1(IChECDSA KEY_ecdsa)
        {
            byte[] ARR_btCurvePoint = KEY_ecdsa?.GetCurvePointBlob();

            if (ARR_btCurvePoint == null)
            {
                return null;
            }

            string strCurveName = CryptoConst.GetCurveName(KEY_ecdsa.CurveNameNid);

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_STRING_ASCII(SSHKeyIdentPrefix + strCurveName);
            writer.write_STRING_ASCII(strCurveName);
            writer.write_STRING(ARR_btCurvePoint);
            return writer.Detach();
        }

        public override Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            if (m_KEY_ecdsa == null || !m_KEY_ecdsa.Sign(ARR_btData, iDataOffset, iDataSize, out byte[] ARR_btSigR, out byte[] ARR_btSigS))
            {
                return Task.FromResult<byte[]>(null);
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_BIGNUM(ARR_btSigR);
            writer.write_BIGNUM(ARR_btSigS);
            // r and s are mpints inside one inner string, wrapped under the key type, so a
            // nistp256 key signs as "ecdsa-sha2-nistp256".
            return Task.FromResult(WrapRawSignature(GetSSHKeyIdent(), writer.Detach()));
        }
    }
}
