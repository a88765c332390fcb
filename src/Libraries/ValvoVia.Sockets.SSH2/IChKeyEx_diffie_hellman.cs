/*
 * Runs the client side of SSH finite-field Diffie-Hellman key exchange, over either a fixed group
 * or a group the server supplies. A subclass's Init loads p and g, or for group exchange requests
 * a group and loads it from the server's first reply. Send_KEXDH_INIT then draws the private
 * exponent x, sends e = g^x mod p and records which reply to expect. ProcessReply reads the host
 * key, f and the signature, derives K = f^x mod p, hashes the handshake fields into the exchange
 * hash H and verifies the signature over H. On success it sets up the cipher and MAC keys and
 * queues NEWKEYS; subclasses differ only in the group and in the hash that CreateHashAlgorithm
 * returns.
 */
using ValvoVia.Crypto;
using System.Numerics;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2
{
    /// <summary>
    /// Holds the state of one exchange: p and g must be set before Send_KEXDH_INIT, which fills x
    /// and e, and ProcessReply reads all four afterwards.
    /// </summary>
    public class IChKeyEx_diffie_hellman_sha1 : IChKeyEx
    {
        /// <summary>
        /// Length in bytes of the random buffer for x, that is 1024 bits; the top bit is cleared,
        /// so x has at most 1023 bits.
        /// </summary>
        protected const int _CONST_iSecretKeySize = 128;
        protected byte[] m_ARR_btBN_p = [];
        protected byte[] m_ARR_btBN_g = [];
        /// <summary>
        /// Private exponent; after Send_KEXDH_INIT it holds x in the form
        /// SystemBigInteger_ToBigEndianArray produces, and CalculateSharedSecret reads it back
        /// through SystemBigInteger_FromBigEndian.
        /// </summary>
        protected byte[] m_ARR_btBN_x = [];
        /// <summary>
        /// Client public value e, sent in the init message and hashed again into H.
        /// </summary>
        protected byte[] m_ARR_btBN_e = [];

        public IChKeyEx_diffie_hellman_sha1(string strName) : base(strName)
        {
        }

        /// <summary>
        /// SHA-1 unless overridden; the object returned here computes H and is also passed to
        /// InitCipher and InitMAC.
        /// </summary>
        protected virtual HashAlgorithm CreateHashAlgorithm()
            => SHA1.Create();

        /// <summary>
        /// The default ids serve the fixed groups, and group exchange passes the GEX ids instead.
        /// The expected id stored here later tells ProcessReply whether to hash the group
        /// parameters. p and g must already be set.
        /// </summary>
        protected bool Send_KEXDH_INIT(IChPacket PACKET_send, byte btSendMsgID = (byte)EnumSSH_MSG_ID.KEXDH_INIT, byte btExpectedMsgID = (byte)EnumSSH_MSG_ID.KEXDH_REPLY)
        {
            BigInteger BigInt_x;
            m_ARR_btBN_x = new byte[_CONST_iSecretKeySize];

            // Redraws until x > 1, because x of 0 or 1 would make e equal to 1 or g.
            do
            {
                RandomNumberGenerator.Fill(m_ARR_btBN_x);
                // BigInteger(byte[]) reads the bytes as little-endian two's complement, so the
                // last byte is the most significant; clearing its 0x80 bit keeps x non-negative.
                m_ARR_btBN_x[m_ARR_btBN_x.Length - 1] = (byte)((int)m_ARR_btBN_x[m_ARR_btBN_x.Length - 1] & ~128);
                BigInt_x = new BigInteger(m_ARR_btBN_x);
            } while (BigInt_x <= BigInteger.One);

            // e = g^x mod p, using the overload that takes x as a BigInteger; this must run before
            // the next line overwrites the buffer with another encoding.
            m_ARR_btBN_e = BigIntegerModPow(m_ARR_btBN_g, BigInt_x, m_ARR_btBN_p);
            // Replaces the little-endian random bytes with x's big-endian encoding, so the byte[]
            // overload used in CalculateSharedSecret decodes the same value.
            m_ARR_btBN_x = CryptoHelper.SystemBigInteger_ToBigEndianArray(BigInt_x, false);

            // Builds the outgoing packet: the message id, then e as an SSH string; the caller
            // sends it.
            PACKET_send.WriteStart(btSendMsgID);
            PACKET_send.append_STRING(m_ARR_btBN_e); // client public
            PACKET_send.WriteEnd();

            SetExpectedMsgID(btExpectedMsgID);
            return true;
        }

        /// <summary>
        /// Takes the exponent as bytes and decodes it with SystemBigInteger_FromBigEndian;
        /// CalculateSharedSecret uses this overload with the stored x.
        /// </summary>
        private byte[] BigIntegerModPow(byte[] ARR_btValue, byte[] ARR_btExp, byte[] ARR_btMod)
            => BigIntegerModPow(ARR_btValue, CryptoHelper.SystemBigInteger_FromBigEndian(ARR_btExp), ARR_btMod);

        /// <summary>
        /// Decodes base and modulus from big-endian bytes, runs BigInteger.ModPow and encodes the
        /// result as big-endian bytes. Example: value 2, exponent 5 and modulus 17 give 32 mod 17 =
        /// 15 before encoding.
        /// </summary>
        private byte[] BigIntegerModPow(byte[] ARR_btValue, BigInteger BigIntExp, byte[] ARR_btMod)
            => CryptoHelper.SystemBigInteger_ToBigEndianArray(BigInteger.ModPow(CryptoHelper.SystemBigInteger_FromBigEndian(ARR_btValue), BigIntExp, CryptoHelper.SystemBigInteger_FromBigEndian(ARR_btMod)), true);

        /// <summary>
        /// Reads the reply fields in wire order: host key blob, f, then signature. A missing field,
        /// a host key load failure or an out-of-range f returns false with PACKET_send untouched;
        /// only a failed signature check empties PACKET_send.
        /// </summary>
        public override bool ProcessReply(IChSessionKey INFO_skey, IChPacket PACKET_rcvd, IChPacket PACKET_send)
        {
            byte[]? ARR_btBN_HostPublicKeyAndCert = PACKET_rcvd.read_STRING();

            // Fails if the blob is absent or the session has no host key object; that object
            // parses the blob now and checks the signature later.
            if (ARR_btBN_HostPublicKeyAndCert == null || INFO_skey.COMMON.HostKey == null)
            {
                return false;
            }
            if (!INFO_skey.COMMON.HostKey.Init(ARR_btBN_HostPublicKeyAndCert, 0, ARR_btBN_HostPublicKeyAndCert.Length))
            {
                return false;
            }

            byte[]? ARR_btBN_f = PACKET_rcvd.read_STRING();
            byte[]? ARR_btBN_Exchange_Hash_Sig = PACKET_rcvd.read_STRING();

            if (ARR_btBN_f == null || ARR_btBN_Exchange_Hash_Sig == null)
            {
                return false;
            }

            // Rejects any f outside 2..p-2 before it is used as a ModPow base, since f of 0, 1 or
            // p-1 would make K one of 0, 1 or p-1.
            if (!IsValidGroupElement(ARR_btBN_f, m_ARR_btBN_p))
            {
                return false;
            }

            // K comes back already wrapped as an SSH string, which is why it is hashed below
            // without another write_STRING.
            byte[] ARR_btBN_K = CalculateSharedSecret(ARR_btBN_f);

            HashAlgorithm hash = CreateHashAlgorithm();
            byte[] byTmp;
            int iLen;

            // Scratch buffer reused for every field; write_STRING may grow it, and only the first
            // iLen bytes it reports are hashed.
            byTmp = [];

            // Fields are hashed in a fixed order: local and remote idents, local and remote
            // KEXINIT, host key blob, optional group fields, e, f, then K. The server builds H the
            // same way, so any reordering makes the signature check fail.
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

            // True only after a group exchange, because Send_KEXDH_INIT stored KEXDH_GEX_REPLY as
            // the expected id; in that case the requested sizes and the received p and g join the
            // hash.
            if (ExpectedMsgID == (byte)EnumSSH_MSG_ID.KEXDH_GEX_REPLY)
            {
                // These must be the same constants Init sent in the group request, or this H will
                // not match the server's.
                iLen = IChPacket.write_UINT32(ref byTmp, 0, SSH2Protocol.KEX_DH_GEX_MINGROUP);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_UINT32(ref byTmp, 0, SSH2Protocol.KEX_DH_GEX_OPTGROUP);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_UINT32(ref byTmp, 0, SSH2Protocol.KEX_DH_GEX_MAXGROUP);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, m_ARR_btBN_p);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);

                iLen = IChPacket.write_STRING(ref byTmp, 0, m_ARR_btBN_g);
                hash.TransformBlock(byTmp, 0, iLen, null, 0);
            }

            iLen = IChPacket.write_STRING(ref byTmp, 0, m_ARR_btBN_e);
            hash.TransformBlock(byTmp, 0, iLen, null, 0);

            iLen = IChPacket.write_STRING(ref byTmp, 0, ARR_btBN_f);
            hash.TransformBlock(byTmp, 0, iLen, null, 0);

            hash.TransformBlock(ARR_btBN_K, 0, ARR_btBN_K.Length, null, 0);
            // Finishes the hash with no extra data so that hash.Hash holds H.
            hash.TransformFinalBlock([], 0, 0);

            byte[]? ARR_btBN_H = hash.Hash;

            // If H is null or the signature fails, the hash is disposed and PACKET_send is
            // emptied, so no NEWKEYS goes out.
            if (ARR_btBN_H == null || !INFO_skey.COMMON.HostKey.VerifySignature(ARR_btBN_H, ARR_btBN_Exchange_Hash_Sig))
            {
                hash.Dispose();
                PACKET_send.Empty();
                return false;
            }

            // Saved as the session's exchange hash before the keys are set up.
            INFO_skey.COMMON.ExchangeHash = ARR_btBN_H;

            // The same hash object is handed to both key setup calls, so it is disposed only after
            // both have run.
            InitCipher(hash, INFO_skey, ARR_btBN_K);
            InitMAC(hash, INFO_skey, ARR_btBN_K);
            hash.Dispose();

            // Queues NEWKEYS in PACKET_send, and that call's result becomes this method's result.
            return Send_NEWKEYS(PACKET_send);
        }

        /// <summary>
        /// Accepts only 1 &lt; value &lt; mod - 1. Example with mod 23: values 2 through 21 pass,
        /// while 0, 1, 22 and anything larger fail.
        /// </summary>
        private static bool IsValidGroupElement(byte[] ARR_btValue, byte[] ARR_btMod)
        {
            BigInteger BigInt_value = CryptoHelper.SystemBigInteger_FromBigEndian(ARR_btValue);
            BigInteger BigInt_mod = CryptoHelper.SystemBigInteger_FromBigEndian(ARR_btMod);
            return BigInt_value > BigInteger.One && BigInt_value < BigInt_mod - BigInteger.One;
        }

        /// <summary>
        /// Computes K = f^x mod p from the stored big-endian x, then wraps it with write_STRING
        /// into a fresh buffer and returns that buffer.
        /// </summary>
        private byte[] CalculateSharedSecret(byte[] ARR_btBN_f)
        {
            byte[] ARR_btK;
            byte[] byTmp = [];

            ARR_btK = BigIntegerModPow(ARR_btBN_f, m_ARR_btBN_x, m_ARR_btBN_p);
            IChPacket.write_STRING(ref byTmp, 0, ARR_btK);

            return byTmp;
        }
    }

    /// <summary>
    /// Fixed-group exchange with SHA-1, whose modulus is loaded in Init.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group1_sha1 : IChKeyEx_diffie_hellman_sha1
    {
        public const string Name = @"diffie-hellman-group1-sha1"; // 128 bytes signature, sha1

        public IChKeyEx_diffie_hellman_group1_sha1() : base(Name)
        {
        }

        /// <summary>
        /// Both software idents must be non-empty because they are hashed into H; if either is
        /// empty, false is returned and nothing is written. Otherwise Init loads p and g = 2 and
        /// writes the init message.
        /// </summary>
        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            m_ARR_btBN_p = ByteUtil.HexStringToByteArray(
                "00FFFFFFFF FFFFFFFF C90FDAA2 2168C234 C4C6628B 80DC1CD1" +
                "29024E08 8A67CC74 020BBEA6 3B139B22 514A0879 8E3404DD" +
                "EF9519B3 CD3A431B 302B0A6D F25F1437 4FE1356D 6D51C245" +
                "E485B576 625E7EC6 F44C42E9 A637ED6B 0BFF5CB6 F406B7ED" +
                "EE386BFB 5A899FA5 AE9F2411 7C4B1FE6 49286651 ECE65381" +
                "FFFFFFFF FFFFFFFF");
            m_ARR_btBN_g = ByteUtil.HexStringToByteArray(@"02");

            return Send_KEXDH_INIT(PACKET_send);
        }
    }

    /// <summary>
    /// Same flow as the group1 class, with a longer fixed modulus.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group14_sha1 : IChKeyEx_diffie_hellman_sha1
    {
        public const string Name = @"diffie-hellman-group14-sha1";

        public IChKeyEx_diffie_hellman_group14_sha1() : base(Name)
        {
        }

        /// <summary>
        /// Returns false on an empty ident before writing anything; otherwise loads p and g = 2 and
        /// writes the init message.
        /// </summary>
        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            m_ARR_btBN_p = ByteUtil.HexStringToByteArray(
                "00FFFFFFFF FFFFFFFF C90FDAA2 2168C234 C4C6628B 80DC1CD1" +
                "29024E08 8A67CC74 020BBEA6 3B139B22 514A0879 8E3404DD" +
                "EF9519B3 CD3A431B 302B0A6D F25F1437 4FE1356D 6D51C245" +
                "E485B576 625E7EC6 F44C42E9 A637ED6B 0BFF5CB6 F406B7ED" +
                "EE386BFB 5A899FA5 AE9F2411 7C4B1FE6 49286651 ECE45B3D" +
                "C2007CB8 A163BF05 98DA4836 1C55D39A 69163FA8 FD24CF5F" +
                "83655D23 DCA3AD96 1C62F356 208552BB 9ED52907 7096966D" +
                "670C354E 4ABC9804 F1746C08 CA18217C 32905E46 2E36CE3B" +
                "E39E772C 180E8603 9B2783A2 EC07A28F B5C55DF0 6F4C52C9" +
                "DE2BCBF6 95581718 3995497C EA956AE5 15D22618 98FA0510" +
                "15728E5A 8AACAA68 FFFFFFFF FFFFFFFF");
            m_ARR_btBN_g = ByteUtil.HexStringToByteArray(@"02");

            return Send_KEXDH_INIT(PACKET_send);
        }
    }

    /// <summary>
    /// Reuses the group14 Init and modulus unchanged and swaps only the hash, to SHA-256.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group14_sha256 : IChKeyEx_diffie_hellman_group14_sha1
    {
        public new const string Name = @"diffie-hellman-group14-sha256";

        /// <summary>
        /// The inherited constructor passes the group14-sha1 name to the base, so the name is
        /// replaced here afterwards.
        /// </summary>
        public IChKeyEx_diffie_hellman_group14_sha256()
        {
            m_strName = Name;
        }

        protected override HashAlgorithm CreateHashAlgorithm()
            => SHA256.Create();
    }

    /// <summary>
    /// Fixed group with SHA-512 for both H and key setup.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group16_sha512 : IChKeyEx_diffie_hellman_sha1
    {
        public const string Name = @"diffie-hellman-group16-sha512";

        public IChKeyEx_diffie_hellman_group16_sha512() : base(Name)
        {
        }

        protected override HashAlgorithm CreateHashAlgorithm() 
            => SHA512.Create();

        /// <summary>
        /// Returns false on an empty ident before writing anything; otherwise loads p and g = 2 and
        /// writes the init message.
        /// </summary>
        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            m_ARR_btBN_p = ByteUtil.HexStringToByteArray(
                "00FFFFFFFF FFFFFFFF C90FDAA2 2168C234 C4C6628B 80DC1CD1" +
                "29024E08 8A67CC74 020BBEA6 3B139B22 514A0879 8E3404DD" +
                "EF9519B3 CD3A431B 302B0A6D F25F1437 4FE1356D 6D51C245" +
                "E485B576 625E7EC6 F44C42E9 A637ED6B 0BFF5CB6 F406B7ED" +
                "EE386BFB 5A899FA5 AE9F2411 7C4B1FE6 49286651 ECE45B3D" +
                "C2007CB8 A163BF05 98DA4836 1C55D39A 69163FA8 FD24CF5F" +
                "83655D23 DCA3AD96 1C62F356 208552BB 9ED52907 7096966D" +
                "670C354E 4ABC9804 F1746C08 CA18217C 32905E46 2E36CE3B" +
                "E39E772C 180E8603 9B2783A2 EC07A28F B5C55DF0 6F4C52C9" +
                "DE2BCBF6 95581718 3995497C EA956AE5 15D22618 98FA0510" +
                "15728E5A 8AAAC42D AD33170D 04507A33 A85521AB DF1CBA64" +
                "ECFB8504 58DBEF0A 8AEA7157 5D060C7D B3970F85 A6E1E4C7" +
                "ABF5AE8C DB0933D7 1E8C94E0 4A25619D CEE3D226 1AD2EE6B" +
                "F12FFA06 D98A0864 D8760273 3EC86A64 521F2B18 177B200C" +
                "BBE11757 7A615D6C 770988C0 BAD946E2 08E24FA0 74E5AB31" +
                "43DB5BFC E0FD108E 4B82D120 A9210801 1A723C12 A787E6D7" +
                "88719A10 BDBA5B26 99C32718 6AF4E23C 1A946834 B6150BDA" +
                "2583E9CA 2AD44CE8 DBBBC2DB 04DE8EF9 2E8EFC14 1FBECAA6" +
                "287C5947 4E6BC05D 99B2964F A090C3A2 233BA186 515BE7ED" +
                "1F612970 CEE2D7AF B81BDD76 2170481C D0069127 D5B05AA9" +
                "93B4EA98 8D8FDDC1 86FFB7DC 90A6C08F 4DF435C9 34063199" +
                "FFFFFFFF FFFFFFFF");
            m_ARR_btBN_g = ByteUtil.HexStringToByteArray(@"02");

            return Send_KEXDH_INIT(PACKET_send);
        }
    }

    /// <summary>
    /// Fixed group with SHA-512 for both H and key setup.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group18_sha512 : IChKeyEx_diffie_hellman_sha1
    {
        public const string Name = @"diffie-hellman-group18-sha512";

        public IChKeyEx_diffie_hellman_group18_sha512() : base(Name)
        {
        }

        protected override HashAlgorithm CreateHashAlgorithm()
            => SHA512.Create();

        /// <summary>
        /// Returns false on an empty ident before writing anything; otherwise loads p and g = 2 and
        /// writes the init message.
        /// </summary>
        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            m_ARR_btBN_p = ByteUtil.HexStringToByteArray(
                "00FFFFFFFF FFFFFFFF C90FDAA2 2168C234 C4C6628B 80DC1CD1" +
                "29024E08 8A67CC74 020BBEA6 3B139B22 514A0879 8E3404DD" +
                "EF9519B3 CD3A431B 302B0A6D F25F1437 4FE1356D 6D51C245" +
                "E485B576 625E7EC6 F44C42E9 A637ED6B 0BFF5CB6 F406B7ED" +
                "EE386BFB 5A899FA5 AE9F2411 7C4B1FE6 49286651 ECE45B3D" +
                "C2007CB8 A163BF05 98DA4836 1C55D39A 69163FA8 FD24CF5F" +
                "83655D23 DCA3AD96 1C62F356 208552BB 9ED52907 7096966D" +
                "670C354E 4ABC9804 F1746C08 CA18217C 32905E46 2E36CE3B" +
                "E39E772C 180E8603 9B2783A2 EC07A28F B5C55DF0 6F4C52C9" +
                "DE2BCBF6 95581718 3995497C EA956AE5 15D22618 98FA0510" +
                "15728E5A 8AAAC42D AD33170D 04507A33 A85521AB DF1CBA64" +
                "ECFB8504 58DBEF0A 8AEA7157 5D060C7D B3970F85 A6E1E4C7" +
                "ABF5AE8C DB0933D7 1E8C94E0 4A25619D CEE3D226 1AD2EE6B" +
                "F12FFA06 D98A0864 D8760273 3EC86A64 521F2B18 177B200C" +
                "BBE11757 7A615D6C 770988C0 BAD946E2 08E24FA0 74E5AB31" +
                "43DB5BFC E0FD108E 4B82D120 A9210801 1A723C12 A787E6D7" +
                "88719A10 BDBA5B26 99C32718 6AF4E23C 1A946834 B6150BDA" +
                "2583E9CA 2AD44CE8 DBBBC2DB 04DE8EF9 2E8EFC14 1FBECAA6" +
                "287C5947 4E6BC05D 99B2964F A090C3A2 233BA186 515BE7ED" +
                "1F612970 CEE2D7AF B81BDD76 2170481C D0069127 D5B05AA9" +
                "93B4EA98 8D8FDDC1 86FFB7DC 90A6C08F 4DF435C9 3402849236C3FAB4 D27C7026 C1D4DCB2 602646DE C9751E76 3DBA37BD" +
                "F8FF9406 AD9E530E E5DB382F 413001AE B06A53ED 9027D831" +
                "179727B0 865A8918 DA3EDBEB CF9B14ED 44CE6CBA CED4BB1B" +
                "DB7F1447 E6CC254B 33205151 2BD7AF42 6FB8F401 378CD2BF" +
                "5983CA01 C64B92EC F032EA15 D1721D03 F482D7CE 6E74FEF6" +
                "D55E702F 46980C82 B5A84031 900B1C9E 59E7C97F BEC7E8F3" +
                "23A97A7E 36CC88BE 0F1D45B7 FF585AC5 4BD407B2 2B4154AA" +
                "CC8F6D7E BF48E1D8 14CC5ED2 0F8037E0 A79715EE F29BE328" +
                "06A1D58B B7C5DA76 F550AA3D 8A1FBFF0 EB19CCB1 A313D55C" +
                "DA56C9EC 2EF29632 387FE8D7 6E3C0468 043E8F66 3F4860EE" +
                "12BF2D5B 0B7474D6 E694F91E 6DBE1159 74A3926F 12FEE5E4" +
                "38777CB6 A932DF8C D8BEC4D0 73B931BA 3BC832B6 8D9DD300" +
                "741FA7BF 8AFC47ED 2576F693 6BA42466 3AAB639C 5AE4F568" +
                "3423B474 2BF1C978 238F16CB E39D652D E3FDB8BE FC848AD9" +
                "22222E04 A4037C07 13EB57A8 1A23F0C7 3473FC64 6CEA306B" +
                "4BCBC886 2F8385DD FA9D4B7F A2C087E8 79683303 ED5BDD3A" +
                "062B3CF5 B3A278A6 6D2A13F8 3F44F82D DF310EE0 74AB6A36" +
                "4597E899 A0255DC1 64F31CC5 0846851D F9AB4819 5DED7EA1" +
                "B1D510BD 7EE74D73 FAF36BC3 1ECFA268 359046F4 EB879F92" +
                "4009438B 481C6CD7 889A002E D5EE382B C9190DA6 FC026E47" +
                "9558E447 5677E9AA 9E3050E2 765694DF C81F56E8 80B96E71" +
                "60C980DD 98EDD3DF FFFFFFFF FFFFFFFF");
            m_ARR_btBN_g = ByteUtil.HexStringToByteArray(@"02");

            return Send_KEXDH_INIT(PACKET_send);
        }
    }

    /// <summary>
    /// Group exchange: the server picks p and g, so the exchange takes two replies. A single
    /// ProcessReply handles both by branching on ExpectedMsgID.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group_exchange : IChKeyEx_diffie_hellman_sha1
    {
        public IChKeyEx_diffie_hellman_group_exchange(string strName) : base(strName)
        {
        }

        /// <summary>
        /// Instead of an init message, sends a group request with the minimum, preferred and
        /// maximum sizes and then waits for KEXDH_GEX_GROUP. The same three values are hashed into
        /// H later.
        /// </summary>
        public override bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
        {
            if (string.IsNullOrEmpty(INFO_skey.LOCAL.SoftwareIdent)
                || string.IsNullOrEmpty(INFO_skey.REMOTE.SoftwareIdent))
            {
                return false;
            }

            PACKET_send.WriteStart((byte)EnumSSH_MSG_ID.KEXDH_GEX_REQUEST_SHA256);
            PACKET_send.append_UINT32(SSH2Protocol.KEX_DH_GEX_MINGROUP);
            PACKET_send.append_UINT32(SSH2Protocol.KEX_DH_GEX_OPTGROUP);
            PACKET_send.append_UINT32(SSH2Protocol.KEX_DH_GEX_MAXGROUP);
            PACKET_send.WriteEnd();

            SetExpectedMsgID((byte)EnumSSH_MSG_ID.KEXDH_GEX_GROUP);
            return true;
        }

        public override bool ProcessReply(IChSessionKey INFO_skey, IChPacket PACKET_rcvd, IChPacket PACKET_send)
        {
            // First reply: ExpectedMsgID still holds KEXDH_GEX_GROUP, as set in Init.
            if (ExpectedMsgID == (byte)EnumSSH_MSG_ID.KEXDH_GEX_GROUP)
            {
                // A missing field yields an empty array instead of null.
                m_ARR_btBN_p = PACKET_rcvd.read_STRING() ?? [];
                m_ARR_btBN_g = PACKET_rcvd.read_STRING() ?? [];

                BigInteger BigInt_p = CryptoHelper.SystemBigInteger_FromBigEndian(m_ARR_btBN_p);
                BigInteger BigInt_g = CryptoHelper.SystemBigInteger_FromBigEndian(m_ARR_btBN_g);

                // p must be positive, odd and at least KEX_DH_GEX_MINGROUP bits long, and g must
                // lie in 2..p-2. Example with p = 23: g = 2 passes, but g = 1 or g = 22 fails.
                if (BigInt_p.Sign <= 0 || BigInt_p.IsEven || BigInt_p.GetBitLength() < SSH2Protocol.KEX_DH_GEX_MINGROUP
                    || BigInt_g <= BigInteger.One || BigInt_g >= BigInt_p - BigInteger.One)
                {
                    return false;
                }

                // Sends e with the GEX message ids, which sets ExpectedMsgID to KEXDH_GEX_REPLY;
                // the next call therefore falls through to the base handler, which puts the group
                // into H.
                return Send_KEXDH_INIT(PACKET_send, (byte)EnumSSH_MSG_ID.KEXDH_GEX_INIT, (byte)EnumSSH_MSG_ID.KEXDH_GEX_REPLY);
            }

            // Second reply: handled by the base class, which hashes the GEX fields because of the
            // stored expected id.
            return base.ProcessReply(INFO_skey, PACKET_rcvd, PACKET_send);
        }
    }

    /// <summary>
    /// Group exchange using the inherited SHA-1 hash.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group_exchange_sha1 : IChKeyEx_diffie_hellman_group_exchange
    {
        public new const string Name = @"diffie-hellman-group-exchange-sha1";

        public IChKeyEx_diffie_hellman_group_exchange_sha1() : base(Name)
        {
        }
    }

    /// <summary>
    /// Group exchange using SHA-256 for H and key setup.
    /// </summary>
    public class IChKeyEx_diffie_hellman_group_exchange_sha256 : IChKeyEx_diffie_hellman_group_exchange
    {
        public new const string Name = @"diffie-hellman-group-exchange-sha256";

        public IChKeyEx_diffie_hellman_group_exchange_sha256() : base(Name)
        {
        }

        protected override HashAlgorithm CreateHashAlgorithm()
            => SHA256.Create();
    }
}
