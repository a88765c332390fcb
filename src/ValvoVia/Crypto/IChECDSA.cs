/*
 * Wraps a native ECDSA key handle for the nistp256, nistp384 and nistp521 curves, providing
 * signing, verification, ECDH shared-secret derivation, and key import and export. Factory methods
 * create the handle through ValvoViaLib and store it with the curve enum. Each instance method
 * passes that handle, and often the curve, back to native code, and Dispose releases it. Native
 * big numbers returned by signing, private-key export and ECDH are copied into byte arrays and
 * freed at once. Static helpers map curves to key sizes and to byte sequences and back, and infer
 * a curve from the length of an uncompressed public point.
 */
using ValvoVia.LibInterop;
using System;
using System.Linq;

namespace ValvoVia.Crypto
{
    public class IChECDSA : IDisposable
    {
        /// <summary>
        /// Public half of a key: the curve plus the encoded point blob in the form
        /// GetCurvePointBlob returns.
        /// </summary>
        public class PublicKeyParams
        {
            public required CryptoConst.EnumCurveNameNid CurveNameNid { get; init; }
            public required byte[] PublicKey { get; init; }
        }

        /// <summary>
        /// Adds the private number's bytes as CryptoBigNum_bn2bin writes them.
        /// ImportPrivateKey(PrivateKeyParams) takes the curve from PublicKey's length, not from
        /// CurveNameNid.
        /// </summary>
        public class PrivateKeyParams : PublicKeyParams
        {
            public required byte[] PrivateKey { get; init; }
        }

        /// <summary>
        /// Native key handle; zero means no key. Dispose frees it only when it is nonzero, and each
        /// instance method hands it to ValvoViaLib.
        /// </summary>
        protected nint m_pECDSA = nint.Zero;
        /// <summary>
        /// Curve used for key-size reporting, passed as an int to the native sign and verify calls;
        /// the factories overwrite this nistp256 default.
        /// </summary>
        protected CryptoConst.EnumCurveNameNid m_enCurveNameNid = CryptoConst.EnumCurveNameNid.nistp256;

        public int KeySizeInBits { get { return GetKeySizeInBits(m_enCurveNameNid); } }
        public CryptoConst.EnumCurveNameNid CurveNameNid { get { return m_enCurveNameNid; } }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool bDisposing)
        {
            // Zeroing the handle after the free keeps a second Dispose call from releasing the
            // same handle again.
            if (m_pECDSA != nint.Zero)
            {
                ValvoViaLib.CryptoEcdsa_Free(m_pECDSA);
                m_pECDSA = nint.Zero;
            }
        }
        #endregion

        /// <summary>
        /// Maps a curve to its nominal bit size; any value other than the three listed curves
        /// yields 0.
        /// </summary>
        public static int GetKeySizeInBits(CryptoConst.EnumCurveNameNid enCurveNameNid)
        {
            switch (enCurveNameNid)
            {
                case CryptoConst.EnumCurveNameNid.nistp256:
                    return 256;

                case CryptoConst.EnumCurveNameNid.nistp384:
                    return 384;

                case CryptoConst.EnumCurveNameNid.nistp521:
                    return 521;

                default:
                    return 0;
            }
        }

        public bool VerifySignature(byte[] ARR_btData, byte[] ARR_btSigR, byte[] ARR_btSigS)
        {
            return VerifySignature(ARR_btData, 0, ARR_btData.Length, ARR_btSigR, ARR_btSigS);
        }

        /// <summary>
        /// Verification runs natively. R and S go in as separate arrays with their own lengths, the
        /// same shape that Sign produces.
        /// </summary>
        public bool VerifySignature(byte[] ARR_btData, int iDataOffset, int iDataLen,
            byte[] ARR_btSigR, byte[] ARR_btSigS)
        {
            return ValvoViaLib.CryptoEcdsa_Verify(m_pECDSA, (int)m_enCurveNameNid,
                ARR_btData, iDataOffset, iDataLen,
                ARR_btSigR, ARR_btSigR.Length, ARR_btSigS, ARR_btSigS.Length);
        }

        public bool Sign(byte[] ARR_btData, out byte[] ARR_btSigR, out byte[] ARR_btSigS)
        {
            return Sign(ARR_btData, 0, ARR_btData.Length, out ARR_btSigR, out ARR_btSigS);
        }

        /// <summary>
        /// Signs the slice starting at iDataOffset for iDataLen bytes. The native call returns R
        /// and S as big-number pointers, which are converted to byte arrays. Both outputs stay
        /// empty unless the native sign succeeds and each conversion writes exactly the byte count
        /// its array was sized for, so the method returns true only when both R and S are
        /// non-empty.
        /// </summary>
        public bool Sign(byte[] ARR_btData, int iDataOffset, int iDataLen,
            out byte[] ARR_btSigR, out byte[] ARR_btSigS)
        {
            nint ptrSigR = nint.Zero;
            nint ptrSigS = nint.Zero;

            byte[] ARR_btRawSigR = [], ARR_btRawSigS = [];
            ARR_btSigR = ARR_btSigS = [];
            if (ValvoViaLib.CryptoEcdsa_Sign(m_pECDSA, (int)m_enCurveNameNid, ARR_btData, iDataOffset, iDataLen, ref ptrSigR, ref ptrSigS))
            {
                // Each array is sized by its own number's byte count, so the lengths of R and S
                // are set independently.
                ARR_btRawSigR = new byte[ValvoViaLib.CryptoBigNum_num_bytes(ptrSigR)];
                ARR_btRawSigS = new byte[ValvoViaLib.CryptoBigNum_num_bytes(ptrSigS)];

                if ((ValvoViaLib.CryptoBigNum_bn2bin(ptrSigR, ARR_btRawSigR) == ARR_btRawSigR.Length) &&
                    (ValvoViaLib.CryptoBigNum_bn2bin(ptrSigS, ARR_btRawSigS) == ARR_btRawSigS.Length))
                {
                    ARR_btSigR = ARR_btRawSigR;
                    ARR_btSigS = ARR_btRawSigS;
                }
            }

            // These frees run on both the success and the failure path, so any pointer the native
            // call set is released.
            if (ptrSigR != nint.Zero)
            {
                ValvoViaLib.CryptoBigNum_free(ptrSigR);
            }

            if (ptrSigS != nint.Zero)
            {
                ValvoViaLib.CryptoBigNum_free(ptrSigS);
            }

            return ((ARR_btSigR.Length > 0) && (ARR_btSigS.Length > 0));
        }

        /// <summary>
        /// One prefix byte plus two coordinates of 66 bytes each; used as the buffer size so the
        /// point of any supported curve fits.
        /// </summary>
        public const int MaxEcPointBytes = 1 + (1 + 521 / 8) * 2; // Maximum byte length for nistp521 is 133 = 1 + (1 + 521 / 8) * 2

        /// <summary>
        /// Asks the native library to write the public point into a 133-byte buffer, then trims the
        /// buffer to the returned length. For example, a returned length of 65 leaves a 65-byte
        /// array. Returns null for a zero handle, or when the native call reports a length of zero
        /// or less.
        /// </summary>
        public static byte[]? GetCurvePointBlob(nint ptrECDSA)
        {
            if (ptrECDSA != nint.Zero)
            { 
                byte[] ARR_btCurvePointBlob = new byte[MaxEcPointBytes];
                int iLen = ValvoViaLib.CryptoEcdsa_GetPublicKey(ptrECDSA, ARR_btCurvePointBlob, ARR_btCurvePointBlob.Length);

                if (iLen > 0)
                {
                    if(iLen < ARR_btCurvePointBlob.Length)
                    {
                        Array.Resize(ref ARR_btCurvePointBlob, iLen);
                    }
                    return ARR_btCurvePointBlob;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the public point first. Returns null if the handle is zero, if the point cannot be
        /// read, or if the native private-key pointer is zero. The private number is copied into an
        /// array sized by its byte count and then freed.
        /// </summary>
        public PrivateKeyParams? ExportPrivateKey()
        {
            byte[]? ARR_btCurvePointBlob = GetCurvePointBlob(m_pECDSA);
            if(ARR_btCurvePointBlob != null)
            {
                nint ptrBnPrivateKey = ValvoViaLib.CryptoEcdsa_GetPrivateKey(m_pECDSA);
                if (ptrBnPrivateKey == nint.Zero)
                {
                    return null;
                }

                byte[] ARR_btPrivateKey = new byte[ValvoViaLib.CryptoBigNum_num_bytes(ptrBnPrivateKey)];
                ValvoViaLib.CryptoBigNum_bn2bin(ptrBnPrivateKey, ARR_btPrivateKey);
                ValvoViaLib.CryptoBigNum_free(ptrBnPrivateKey);

                return new PrivateKeyParams() { CurveNameNid = m_enCurveNameNid, PublicKey = ARR_btCurvePointBlob, PrivateKey = ARR_btPrivateKey };
            }

            return null;
        }

        public byte[]? GetCurvePointBlob()
        {
            return GetCurvePointBlob(m_pECDSA);
        }

        public PublicKeyParams? ExportPublicKey()
        {
            byte[]? ARR_btCurvePointBlob = GetCurvePointBlob();
            if (ARR_btCurvePointBlob != null)
            {
                return new PublicKeyParams() { CurveNameNid = m_enCurveNameNid, PublicKey = ARR_btCurvePointBlob };
            }

            return null;
        }

        /// <summary>
        /// The native handle is stored as returned. Exports on an instance holding a zero handle
        /// return null, because GetCurvePointBlob rejects a zero handle.
        /// </summary>
        public static IChECDSA? GeneratePrivateKey(CryptoConst.EnumCurveNameNid enCurveNameNid)
        {
            return new IChECDSA() { m_pECDSA = ValvoViaLib.CryptoEcdsa_GeneratePrivateKey((int)enCurveNameNid),
                    m_enCurveNameNid = enCurveNameNid };
        }

        /// <summary>
        /// Infers the curve from the public point's length through PublicKeyToCurveNameNid and does
        /// not read SourceParams.CurveNameNid. Returns null for null input or for a point length
        /// that maps to no curve.
        /// </summary>
        public static IChECDSA? ImportPrivateKey(PrivateKeyParams? SourceParams)
        {
            if (SourceParams is not null)
            {
                var nidOpt = PublicKeyToCurveNameNid(SourceParams.PublicKey);
                if (nidOpt.HasValue)
                {
                    return ImportPrivateKey(nidOpt.Value, SourceParams.PrivateKey, SourceParams.PublicKey);
                }
            }
            return null;
        }

        public static IChECDSA? ImportPrivateKey(CryptoConst.EnumCurveNameNid enCurveNameNid, byte[] ARR_btPrivateKey, 
                byte[] ARR_btCurvePointBlob)
        {
            return new IChECDSA() 
            { 
                m_pECDSA = ValvoViaLib.CryptoEcdsa_ImportPrivateKey((int)enCurveNameNid, ARR_btPrivateKey, ARR_btPrivateKey.Length,
                    ARR_btCurvePointBlob, ARR_btCurvePointBlob.Length),
                m_enCurveNameNid = enCurveNameNid
            };
        }

        /// <summary>
        /// Returns a raw native handle that the caller owns and must release, as Dispose does with
        /// CryptoEcdsa_Free. A zero result from the import becomes an ArgumentException, so the
        /// returned value is never zero.
        /// </summary>
        public static nint CreatePublicKeyPtr(CryptoConst.EnumCurveNameNid enCurveNameNid, 
            byte[] ARR_btCurvePointBlob)
        {
            nint ptrECDSA = ValvoViaLib.CryptoEcdsa_ImportPublicKey((int)enCurveNameNid,
                ARR_btCurvePointBlob, ARR_btCurvePointBlob.Length);
            if(ptrECDSA == nint.Zero)
            {
                throw new ArgumentException();
            }
            return ptrECDSA;
        }

        public static IChECDSA? ImportPublicKey(CryptoConst.EnumCurveNameNid enCurveNameNid,
            byte[] ARR_btCurvePointBlob)
        {
            return new IChECDSA()
            {
                m_pECDSA = CreatePublicKeyPtr(enCurveNameNid, ARR_btCurvePointBlob),
                m_enCurveNameNid = enCurveNameNid
            };
        }

        /// <summary>
        /// Computes ECDH natively from this key and the peer's point blob, then copies the
        /// resulting big number into an array sized by its byte count and frees it.
        /// </summary>
        public byte[] CalculateSharedSecret(byte[] ARR_btRemotePublicKeyBlob)
        {
            nint ptrSharedSecretBn = ValvoViaLib.CryptoECDH_CalculateSharedSecret(m_pECDSA,
                        ARR_btRemotePublicKeyBlob, ARR_btRemotePublicKeyBlob.Length);

            byte[] ARR_btSharedSecret = new byte[ValvoViaLib.CryptoBigNum_num_bytes(ptrSharedSecretBn)];
            ValvoViaLib.CryptoBigNum_bn2bin(ptrSharedSecretBn, ARR_btSharedSecret);
            ValvoViaLib.CryptoBigNum_free(ptrSharedSecretBn);

            return ARR_btSharedSecret;
        }

        /// <summary>
        /// Expects a 0x04 prefix followed by two coordinates of equal length, and the coordinate
        /// length picks the curve. For example, 65 bytes gives (65-1)/2 = 32, which is nistp256; 97
        /// gives 48, nistp384; 133 gives 66, nistp521. Empty or one-byte input fails the first test
        /// before index 0 is read, and any other length returns null.
        /// </summary>
        public static CryptoConst.EnumCurveNameNid? PublicKeyToCurveNameNid(byte[] ARR_btPublicKey)
        {
            if ((ARR_btPublicKey.Length - 1 > 0) && (ARR_btPublicKey[0] == 0x04) && (((ARR_btPublicKey.Length - 1) % 2) == 0)) 
            {
                int iKeySize = (ARR_btPublicKey.Length - 1) / 2;
                switch (iKeySize)
                {
                    case 32:
                        return CryptoConst.EnumCurveNameNid.nistp256;

                    case 48:
                        return CryptoConst.EnumCurveNameNid.nistp384;

                    case 66:
                        return CryptoConst.EnumCurveNameNid.nistp521;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a fresh table on every call, pairing each curve with its byte sequence, so an
        /// array handed out by GetOidFromCurveNameNid cannot change later lookups.
        /// </summary>
        private static Tuple<CryptoConst.EnumCurveNameNid, byte[]>[] CurveNameNidToOidMap()
        {
            return
            [
                new(CryptoConst.EnumCurveNameNid.nistp256, new byte[] { 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 }),
                new(CryptoConst.EnumCurveNameNid.nistp384, new byte[] { 0x2B, 0x81, 0x04, 0x00, 0x22 }),
                new(CryptoConst.EnumCurveNameNid.nistp521, new byte[] { 0x2B, 0x81, 0x04, 0x00, 0x23 })
            ];
        }

        /// <summary>
        /// Linear search comparing bytes with SequenceEqual; a sequence not in the table returns
        /// null.
        /// </summary>
        public static CryptoConst.EnumCurveNameNid? GetCurveNameNidFromOid(byte[] ARR_btOid)
        {
            var arrayMap = CurveNameNidToOidMap();
            for(int i=0; i < arrayMap.Length; i++) 
            {
                if (ARR_btOid.SequenceEqual(arrayMap[i].Item2))
                {
                    return arrayMap[i].Item1;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty array for a curve that is not in the table.
        /// </summary>
        public static byte[] GetOidFromCurveNameNid(CryptoConst.EnumCurveNameNid enCurveNameNid)
        {
            var arrayMap = CurveNameNidToOidMap();
            for (int i = 0; i < arrayMap.Length; i++)
            {
                if(arrayMap[i].Item1 == enCurveNameNid) 
                {
                    return arrayMap[i].Item2;
                }
            }
            return [];
        }
    }
}
