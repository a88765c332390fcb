/*
 * Runs the client side of SSH elliptic-curve key exchange over NIST curves and Curve25519. Init
 * creates a fresh key pair, and SendKexReply sends its public key and expects KEXDH_REPLY.
 * ProcessReply reads the host key, the server's public key and the signature, computes K from the
 * curve secret, hashes the handshake into H, checks the signature and then sets up the cipher and
 * MAC before NEWKEYS. Concrete classes supply only the key pair type, the curve and the hash.
 */
using ValvoVia.Crypto;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2
{
    /// <summary>
    /// Shared reply handling; subclasses create a key pair in Init and expose it through
    /// GetPublicKeyBlob and CalculateSharedSecret.
    /// </summary>
    public abstract class IChKeyEx_ecdh_sha2_base : IChKeyEx
    {
        public IChKeyEx_ecdh_sha2_base(string strName) : base(strName)
        {
        }

        /// <summary>
        /// SHA-256 unless overridden; the nistp384 and nistp521 classes override it.
        /// </summary>
        protected virtual HashAlgorithm CreateHashAlgorithm()
            => SHA256.Create();

        /// <summary>
        /// Writes a KEXDH_INIT carrying this side's public key and records KEXDH_REPLY as the next
        /// expected message; the key pair must already exist.
        /// </summary>
        protected void SendKexReply(IChPacket PACKET_send)
        {
            PACKET_send.WriteStart((byte)EnumSSH_MSG_ID.KEXDH_INIT);
            PACKET_send.append_STRING(GetPublicKeyBlob());
            PACKET_send.WriteEnd();

            SetExpectedMsgID((byte)EnumSSH_MSG_ID.KEXDH_REPLY);
        }

        /// <summary>
        /// Raw public key bytes of the current key pair, used both when sending and again when
        /// building H.
        /// </summary>
        protected abstract byte[] GetPublicKeyBlob();

        /// <summary>
        /// Returns false with PACKET_send untouched on a missing field or a host key load failure;
        /// only a failed signature check empties PACKET_send.
        /// </summary>
        public override bool ProcessReply(IChSessionKey INFO_skey, IChPacket PACKET_rcvd, IChPacket PACKET_send)
        {
            byte[]? ARR_btBN_HostPublicKeyAndCert = PACKET_rcvd.read_STRING();

            if (ARR_btBN_HostPublicKeyAndCert == null || INFO_skey.COMMON.HostKey == null)
                return false;

            if (!INFO_skey.COMMON.HostKey.Init(ARR_btBN_HostPublicKeyAndCert, 0, ARR_btBN_HostPublicKeyAndCert.Length))
                return false;

            byte[]? ARR_btBN_Q_S = PACKET_rcvd.read_STRING();
            byte[]? ARR_btBN_Exchange_Hash_Sig = PACKET_rcvd.read_STRING();

            if (ARR_btBN_Q_S == null || ARR_btBN_Exchange_Hash_Sig == null)
                return false;

            // Q_C is exported again from the key pair rather than stored, so it matches what
            // SendKexReply sent only while the same key pair is held.
            byte[] ARR_btBN_Q_C = GetPublicKeyBlob();
            // K comes back already encoded as an mpint, so it is hashed below as is.
            byte[] ARR_btBN_K = CalculateSharedSecret(ARR_btBN_Q_S);

            HashAlgorithm hash = CreateHashAlgorithm();

            {
                int iLen;
                // Scratch buffer reused for every field; only the first iLen bytes reported for
                // each write are hashed.
                byte[] byTmp = [];

                // The order must match the server's H: idents, KEXINITs, host key blob, Q_C, Q_S,
                // then K.
                iLen = IChPacket.write_STRING(ref byTmp, 0, ByteUtil.StringToAsciiByteArray(INFO_skey.LOCAL.SoftwareIdent));
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, ByteUtil.StringToAsciiByteArray(INFO_skey.REMOTE.SoftwareIdent));
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, INFO_skey.LOCAL.KEXINIT);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, INFO_skey.REMOTE.KEXINIT);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, ARR_btBN_HostPublicKeyAndCert);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, ARR_btBN_Q_C);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, ARR_btBN_Q_S);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                hash.TransformBlock(ARR_btBN_K, 0, ARR_btBN_K.Length, null, 0);
                hash.TransformFinalBlock([], 0, 0);

                byte[]? ARR_btBN_H = hash.Hash;

                // If H is null or the signature fails, the hash is disposed and PACKET_send is
                // emptied, so NEWKEYS is not sent.
                if (ARR_btBN_H == null || !INFO_skey.COMMON.HostKey.VerifySignature(ARR_btBN_H, ARR_btBN_Exchange_Hash_Sig))
                {
                    hash.Dispose();
                    PACKET_send.Empty();
                    return false;
                }

                INFO_skey.COMMON.ExchangeHash = ARR_btBN_H;
            }

            // The hash object goes to both key setup calls and is disposed only after them.
            InitCipher(hash, INFO_skey, ARR_btBN_K);
            InitMAC(hash, INFO_skey, ARR_btBN_K);
            hash.Dispose();

            return Send_NEWKEYS(PACKET_send);
        }

        /// <summary>
        /// Takes the server's raw public key and returns K, ready to hash.
        /// </summary>
        protected abstract byte[] CalculateSharedSecret(byte[] ARR_btSvrRawPubKey);

        /// <summary>
        /// Wraps raw secret bytes as an SSH mpint. Example: {00, 00, 05, 07} skips two bytes and
        /// encodes {05, 07}; an empty input passes a zero-length range.
        /// </summary>
        protected byte[] GetAsMpint(byte[] ARR_btRaw, bool bRemoveLeadingZeroes = true)
        {
            byte[] buf = [];
            int start = 0;

            if (bRemoveLeadingZeroes)
            {
                // Leading zeroes are not allowed, remove
                while (start < ARR_btRaw.Length && ARR_btRaw[start] == 0) { start++; }
            }

            IChPacket.write_MPINT(ref buf, 0, ARR_btRaw, start, ARR_btRaw.Length - start);
            return buf;
        }
    }

    public abstract class IChKeyEx_ecdh_sha2 : IChKeyEx_ecdh_sha2_base
    {
        /// <summary>
        /// Key pair made in Init; while it is null, the public key blob and the secret fall back to
        /// empty arrays.
        /// </summary>
        IChECDSA? m_ECDSA;

        public IChKeyEx_ecdh_sha2(string strName) : base(strName)
        {
        }

        protected abstract IChECDSA GeneratePrivateKey();

        /// <summary>
        /// The idents must be non-empty because they go into H; if they are, a new key pair is made
        /// for this exchange and its public key is sent.
        /// </summary>
        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            m_ECDSA = GeneratePrivateKey();

            SendKexReply(PACKET_send);
            return true;
        }

        protected override byte[] GetPublicKeyBlob()
            => m_ECDSA?.ExportPublicKey()?.PublicKey ?? [];

        /// <summary>
        /// Derives the curve secret from the server's raw key, then encodes it with GetAsMpint.
        /// </summary>
        protected override byte[] CalculateSharedSecret(byte[] ARR_btSvrRawPublicKey)
            => GetAsMpint(m_ECDSA?.CalculateSharedSecret(ARR_btSvrRawPublicKey) ?? []);
    }

    public class IChKeyEx_ecdh_sha2_nistp256 : IChKeyEx_ecdh_sha2
    {
        public const string Name = @"ecdh-sha2-nistp256";

        public IChKeyEx_ecdh_sha2_nistp256() : base(Name)
        {
        }

        protected override IChECDSA GeneratePrivateKey()
            => IChECDSA.GeneratePrivateKey(CryptoConst.EnumCurveNameNid.nistp256);
    }

    public class IChKeyEx_ecdh_sha2_nistp384 : IChKeyEx_ecdh_sha2
    {
        public const string Name = @"ecdh-sha2-nistp384";

        public IChKeyEx_ecdh_sha2_nistp384() : base(Name)
        {
        }

        protected override IChECDSA GeneratePrivateKey()
            => IChECDSA.GeneratePrivateKey(CryptoConst.EnumCurveNameNid.nistp384);

        /// <summary>
        /// SHA-384 for H and key setup on this curve.
        /// </summary>
        protected override HashAlgorithm CreateHashAlgorithm()
            => SHA384.Create();
    }

    public class IChKeyEx_ecdh_sha2_nistp521 : IChKeyEx_ecdh_sha2
    {
        public const string Name = @"ecdh-sha2-nistp521";

        public IChKeyEx_ecdh_sha2_nistp521() : base(Name)
        {
        }

        protected override IChECDSA GeneratePrivateKey()
            => IChECDSA.GeneratePrivateKey(CryptoConst.EnumCurveNameNid.nistp521);

        /// <summary>
        /// SHA-512 for H and key setup on this curve.
        /// </summary>
        protected override HashAlgorithm CreateHashAlgorithm()
            => SHA512.Create();
    }

    // Implements the curve25519-sha256 key exchange method defined in RFC 8731
    // OpenSSH also has implemented a deprecated key exchange method with the name curve25519-sha256@libssh.org
    // which is almost identical to curve25519-sha256 so we'll implement both
    public class IChKeyEx_ecdh_sha2_curve25519 : IChKeyEx_ecdh_sha2_base
    {
        public const string Name = @"curve25519-sha256";

        /// <summary>
        /// Key pair made in Init; while it is null, the blob and the secret fall back to empty
        /// arrays.
        /// </summary>
        IChCurve25519? m_Curve25519;

        public IChKeyEx_ecdh_sha2_curve25519() : base(Name)
        {
        }

        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            m_Curve25519 = IChCurve25519.GeneratePrivateKey();

            SendKexReply(PACKET_send);
            return true;
        }

        protected override byte[] GetPublicKeyBlob()
            => m_Curve25519?.ExportPublicKey()?.PublicKey ?? [];

        protected override byte[] CalculateSharedSecret(byte[] ARR_btSvrRawPublicKey)
            => GetAsMpint(m_Curve25519?.CalculateSharedSecret(ARR_btSvrRawPublicKey) ?? []);
    }

    public class IChKeyEx_ecdh_sha2_curve25519_libssh_org : IChKeyEx_ecdh_sha2_curve25519
    {
        public new const string Name = @"curve25519-sha256@libssh.org";

        /// <summary>
        /// The inherited constructor sets the curve25519-sha256 name; this replaces it and leaves
        /// the exchange itself unchanged.
        /// </summary>
        public IChKeyEx_ecdh_sha2_curve25519_libssh_org()
        {
            m_strName = Name;
        }
    }
}
