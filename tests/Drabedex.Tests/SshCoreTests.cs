/*
 * Exercises the SSH2 transport classes with no socket. Packets built by IChPacket are streamed
 * into IChStreamInPacket under matching cipher, MAC and compression objects, and the key exchange
 * runs against a server side computed here with BouncyCastle and .NET cryptography. SshString and
 * Mpint rebuild the SSH wire encodings, so the expected exchange hash is worked out apart from the
 * client code. The remaining tests check host-key signature verification and how the transport
 * handles a short Curve25519 key, a failed send and an oversized packet length.
 */
using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;
using ValvoVia.Sockets.SSH2;

namespace Drabedex.Tests;

// The SSH2 transport: packets through every cipher, MAC and compression, key exchange against a server played
// by the test, and host-key signatures made by ssh-keygen.
public class SshCoreTests
{
	/// <summary>
	/// BitConverter gives the length little-endian on the usual hosts, and reversing it yields
	/// SSH's big-endian uint32 prefix, so "abc" becomes 00 00 00 03 61 62 63.
	/// </summary>
	private static byte[] SshString(byte[] ARR_btValue) => [.. BitConverter.GetBytes((uint)ARR_btValue.Length).Reverse(), .. ARR_btValue];
	private static byte[] SshString(string strValue) => SshString(Encoding.ASCII.GetBytes(strValue));
	/// <summary>
	/// An mpint is the signed big-endian value wrapped as a string. Zero has no bytes, and a value
	/// with its top bit set gains a leading 0x00, so 128 encodes as 00 00 00 02 00 80.
	/// </summary>
	private static byte[] Mpint(BigInteger Value) => SshString(Value.IsZero ? [] : Value.ToByteArray(isUnsigned: false, isBigEndian: true));

	// Builds a packet with the sender's settings and streams its bytes, in two pieces, into the receiver's packet.
	private static bool SendThrough(IChProtocolSettings Sender, IChStreamInPacket Receiver, Action<IChPacket> WritePayload, int iFlipByteAt = -1)
	{
		IChPacket packet = new IChPacket(Sender);
		WritePayload(packet);
		packet.WriteEnd();
		// Slicing copies the first iSize bytes, which are the packet itself, so a byte can be
		// flipped in the copy.
		byte[] ARR_btRaw = packet.GetRawData(out int iSize)[..iSize];
		if (iFlipByteAt >= 0)
			ARR_btRaw[iFlipByteAt] ^= 0x01;

		// The reused receiver is emptied, then fed two halves, so a packet split across reads must
		// be assembled. A true result or a negative used count after the first half ends the call.
		Receiver.Empty();
		int iHalf = iSize / 2;
		bool bDone = Receiver.StreamIn(ARR_btRaw, 0, iHalf, out int iUsed1);
		if (bDone || iUsed1 < 0)
			return bDone;
		return Receiver.StreamIn(ARR_btRaw, iHalf, iSize - iHalf, out _);
	}

	private static (IChProtocolSettings Sender, IChStreamInPacket Receiver, IChProtocolSettings ReceiverSettings) CreatePair(string strCipher, string strMac, string strCompression = null)
	{
		// Each side has its own cipher instance built from the same random key and IV, one
		// encrypting and one decrypting. Sender objects go in LOCAL and receiver objects in
		// REMOTE.
		IChProtocolSettings sender = new IChProtocolSettings(), receiver = new IChProtocolSettings();
		IChCipher cipherOut = IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>.CreateFromName(strCipher);
		IChCipher cipherIn = IChMethodsManager<IChMethodsManager_CIPHER, IChCipher>.CreateFromName(strCipher);
		byte[] ARR_btIV = RandomNumberGenerator.GetBytes(cipherOut.InitVecSize), ARR_btKey = RandomNumberGenerator.GetBytes(cipherOut.KeySize);
		cipherOut.Init(ARR_btIV, ARR_btKey, true);
		cipherIn.Init(ARR_btIV, ARR_btKey, false);
		sender.LOCAL.Cipher = cipherOut;
		receiver.REMOTE.Cipher = cipherIn;
		// A MAC is added only when the cipher reports that it cannot authenticate packets by
		// itself.
		if (!cipherOut.CanVerify)
		{
			IChMAC macOut = IChMethodsManager<IChMethodsManager_MAC, IChMAC>.CreateFromName(strMac);
			IChMAC macIn = IChMethodsManager<IChMethodsManager_MAC, IChMAC>.CreateFromName(strMac);
			byte[] ARR_btMacKey = RandomNumberGenerator.GetBytes(macOut.KeySize);
			macOut.Init(ARR_btMacKey);
			macIn.Init(ARR_btMacKey);
			sender.LOCAL.MAC = macOut;
			receiver.REMOTE.MAC = macIn;
		}
		if (strCompression != null)
		{
			sender.LOCAL.Compression = IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>.CreateFromName(strCompression);
			sender.LOCAL.Compression.Init(true);
			receiver.REMOTE.Compression = IChMethodsManager<IChMethodsManager_COMPRESSION, IChCompression>.CreateFromName(strCompression);
			receiver.REMOTE.Compression.Init(false);
		}
		return (sender, new IChStreamInPacket(receiver), receiver);
	}

	// One cipher of each class and mode (the AES key sizes of a mode take one path), then every MAC.
	public static IEnumerable<object[]> CipherAndMacPairs() =>
		new[] { IChCipher_aes128_gcm.Name, IChCipher_aes128_cbc.Name, IChCipher_chacha20_poly1305.Name, IChCipher_3des_cbc.Name }.Select(strCipher => new object[] { strCipher, "hmac-sha2-256" })
		.Concat(IChMethodsManager<IChMethodsManager_MAC, IChMAC>.GetAllMethods().Keys.Select(strMac => new object[] { IChCipher_aes128_ctr.Name, strMac }));

	[Theory]
	[MemberData(nameof(CipherAndMacPairs))]
	public void Packet_EncryptedReadBackAndTamperedRefused(string strCipher, string strMac)
	{
		var (sender, receiver, _) = CreatePair(strCipher, strMac);

		// Two packets go through the same pair, so the second checks that the state left by the
		// first still agrees on both ends.
		for (uint uRound = 1; uRound <= 2; uRound++)
		{
			Assert.True(SendThrough(sender, receiver, packet => { packet.WriteStart(SSH2Protocol.MSG_CHANNEL_DATA); packet.append_UINT32(uRound); packet.append_STRING_UTF8("hello, server"); }));
			Assert.Equal(SSH2Protocol.MSG_CHANNEL_DATA, receiver.read_BYTE());
			Assert.Equal(uRound, receiver.read_UINT32());
			Assert.Equal("hello, server", receiver.read_STRING_ASCII());
			Assert.Equal(0u, receiver.read_UINT32()); // nothing (no padding, no MAC) is left to read
		}

		bool bRefused;
		// The low bit of byte 20 of the encrypted packet is flipped. The receiver may refuse it by
		// returning false or by throwing CryptographicException, and either counts as refused.
		try { bRefused = !SendThrough(sender, receiver, packet => { packet.WriteStart(SSH2Protocol.MSG_IGNORE); packet.append_STRING_UTF8("x"); }, 20); }
		catch (CryptographicException) { bRefused = true; }
		Assert.True(bRefused);
	}

	[Theory]
	[InlineData("zlib")]
	[InlineData("zlib@openssh.com")]
	public void Packet_CompressedReadBack(string strCompression)
	{
		var (sender, receiver, receiverSettings) = CreatePair("aes256-gcm@openssh.com", null, strCompression);
		sender.LOCAL.Compression.Reset();
		receiverSettings.REMOTE.Compression.Reset();
		string strText = string.Concat(Enumerable.Repeat("compress me, ", 200));

		// Three slightly different packets pass through one compressor and one decompressor, so
		// their stream state must stay in step between packets.
		for (int i = 0; i < 3; i++)
		{
			Assert.True(SendThrough(sender, receiver, packet => { packet.WriteStart(SSH2Protocol.MSG_CHANNEL_DATA); packet.append_STRING_UTF8(strText + i); }));
			Assert.Equal(SSH2Protocol.MSG_CHANNEL_DATA, receiver.read_BYTE());
			Assert.Equal(strText + i, receiver.read_STRING_ASCII());
		}
	}

	// The client's key exchange against a server played here with independent maths: both must reach the same
	// exchange hash (which covers the shared secret), and the server's signature over it must verify. The fixed
	// groups' server takes the published prime (RFC 3526), so a wrong prime in the client fails its row.
	[Theory]
	[InlineData("curve25519-sha256")]
	[InlineData("ecdh-sha2-nistp256")]
	[InlineData("ecdh-sha2-nistp384")]
	[InlineData("ecdh-sha2-nistp521")]
	[InlineData("diffie-hellman-group14-sha1")]
	[InlineData("diffie-hellman-group14-sha256")]
	[InlineData("diffie-hellman-group16-sha512")]
	[InlineData("diffie-hellman-group-exchange-sha256")]
	public void KeyExchange_ReachesTheServersExchangeHash(string strKexName)
	{
		Assert.True(RunKeyExchange(strKexName, bTamperSignature: false));
	}

	[Fact]
	public void KeyExchange_TamperedHostSignatureRefused()
	{
		Assert.False(RunKeyExchange("curve25519-sha256", bTamperSignature: true));
	}

	/// <summary>
	/// Returns true only if the client accepts the server's reply and its exchange hash equals the
	/// one computed here.
	/// </summary>
	private static bool RunKeyExchange(string strKexName, bool bTamperSignature)
	{
		IChProtocolSettings clientSettings = new IChProtocolSettings(), serverSettings = new IChProtocolSettings();
		clientSettings.LOCAL.SoftwareIdent = "SSH-2.0-Drabedex";
		clientSettings.REMOTE.SoftwareIdent = "SSH-2.0-TestServer";
		IChSessionKey sessionKey = new IChSessionKey(clientSettings);
		byte[] ARR_btKexInitC = RandomNumberGenerator.GetBytes(40), ARR_btKexInitS = RandomNumberGenerator.GetBytes(40);
		// The flag tells which side's KEXINIT payload is saved, false for the client's and true
		// for the server's, matching the I_C then I_S order in the hash below.
		sessionKey.SaveKexInitPayload(ARR_btKexInitC, false);
		sessionKey.SaveKexInitPayload(ARR_btKexInitS, true);
		sessionKey.COMMON.HostKey = new IChHostKey_ssh_ed25519();

		IChKeyEx kex = IChMethodsManager<IChMethodsManager_KEYEX, IChKeyEx>.CreateFromName(strKexName);
		IChStreamInPacket serverIn = new IChStreamInPacket(serverSettings), clientIn = new IChStreamInPacket(clientSettings);
		IChPacket clientOut = new IChPacket(clientSettings);
		Assert.True(kex.Init(sessionKey, clientOut));

		byte[] ARR_btHostSeed = RandomNumberGenerator.GetBytes(32), ARR_btHostPub = new byte[32];
		Ed25519.GeneratePublicKey(ARR_btHostSeed, 0, ARR_btHostPub, 0);
		byte[] ARR_btK_S = [.. SshString("ssh-ed25519"), .. SshString(ARR_btHostPub)];

		byte[] ARR_btGex = [];
		// p is the RFC 3526 2048-bit prime, or the 4096-bit prime for group16, with generator 2.
		// The ECDH and curve25519 rows ignore it, and the group-exchange row sends it as the
		// group.
		BigInteger p = new BigInteger((strKexName.Contains("group16") ? DHStandardGroups.rfc3526_4096 : DHStandardGroups.rfc3526_2048).P.ToByteArrayUnsigned(), isUnsigned: true, isBigEndian: true), g = 2;
		// SHA-1 is used for the sha1 row, SHA-512 for sha512 and nistp521, SHA-384 for nistp384,
		// and SHA-256 for the rest.
		HashAlgorithm hash = strKexName.EndsWith("sha1") ? SHA1.Create()
			: strKexName.EndsWith("sha512") || strKexName.EndsWith("nistp521") ? SHA512.Create()
			: strKexName.EndsWith("nistp384") ? SHA384.Create() : SHA256.Create();

		Receive(clientOut, serverIn);
		byte btMsgId = serverIn.read_BYTE();
		// Only group exchange opens with a request: the server reads min, preferred and max,
		// answers with p and g, and gets the client's value next. These five fields go into the
		// hash between K_S and that value.
		if (btMsgId == SSH2Protocol.MSG_KEX_DH_GEX_REQUEST)
		{
			uint uMin = serverIn.read_UINT32(), uPreferred = serverIn.read_UINT32(), uMax = serverIn.read_UINT32();
			ARR_btGex = [.. BitConverter.GetBytes(uMin).Reverse(), .. BitConverter.GetBytes(uPreferred).Reverse(), .. BitConverter.GetBytes(uMax).Reverse(), .. Mpint(p), .. Mpint(g)];
			Assert.True(kex.ProcessReply(sessionKey, Reply(serverSettings, clientIn, SSH2Protocol.MSG_KEX_DH_GEX_GROUP, [.. Mpint(p), .. Mpint(g)]), clientOut));
			Receive(clientOut, serverIn);
			btMsgId = serverIn.read_BYTE();
		}
		byte[] ARR_btClientPublic = serverIn.read_STRING();

		byte[] ARR_btServerPublic, ARR_btK;
		if (strKexName.StartsWith("curve25519"))
		{
			byte[] ARR_btSecret = RandomNumberGenerator.GetBytes(32), ARR_btShared = new byte[32];
			ARR_btServerPublic = new byte[32];
			X25519.ScalarMultBase(ARR_btSecret, 0, ARR_btServerPublic, 0);
			Assert.True(X25519.CalculateAgreement(ARR_btSecret, 0, ARR_btClientPublic, 0, ARR_btShared, 0));
			// The shared secret is read as an unsigned big-endian integer and encoded as an mpint,
			// the form K takes in the hash.
			ARR_btK = Mpint(new BigInteger(ARR_btShared, isUnsigned: true, isBigEndian: true));
		}
		else if (strKexName.StartsWith("ecdh"))
		{
			ECCurve curve = strKexName.EndsWith("256") ? ECCurve.NamedCurves.nistP256 : strKexName.EndsWith("384") ? ECCurve.NamedCurves.nistP384 : ECCurve.NamedCurves.nistP521;
			using ECDiffieHellman ecdh = ECDiffieHellman.Create(curve);
			ECParameters Q = ecdh.ExportParameters(false);
			// The server's point is sent uncompressed as 0x04, X, Y. The client's point is split
			// the same way, using the field length taken from X.
			ARR_btServerPublic = [0x04, .. Q.Q.X!, .. Q.Q.Y!];
			int iField = Q.Q.X!.Length;
			using ECDiffieHellman peer = ECDiffieHellman.Create(new ECParameters() { Curve = curve, Q = new ECPoint() { X = ARR_btClientPublic[1..(1 + iField)], Y = ARR_btClientPublic[(1 + iField)..] } });
			ARR_btK = Mpint(new BigInteger(ecdh.DeriveRawSecretAgreement(peer.PublicKey), isUnsigned: true, isBigEndian: true));
		}
		else
		{
			// y is a random 512-bit exponent: f = g^y mod p is sent, and K = e^y mod p, with e
			// read as a signed mpint value.
			BigInteger y = new BigInteger(RandomNumberGenerator.GetBytes(64), isUnsigned: true);
			BigInteger e = new BigInteger(ARR_btClientPublic, isUnsigned: false, isBigEndian: true);
			ARR_btServerPublic = BigInteger.ModPow(g, y, p).ToByteArray(isUnsigned: false, isBigEndian: true);
			ARR_btK = Mpint(BigInteger.ModPow(e, y, p));
		}

		// K is already in mpint form, so it is appended as is; every other field is wrapped as an
		// SSH string, and ARR_btGex is empty outside group exchange.
		byte[] ARR_btH = hash.ComputeHash([.. SshString(clientSettings.LOCAL.SoftwareIdent), .. SshString(clientSettings.REMOTE.SoftwareIdent),
			.. SshString(ARR_btKexInitC), .. SshString(ARR_btKexInitS), .. SshString(ARR_btK_S), .. ARR_btGex,
			.. SshString(ARR_btClientPublic), .. SshString(ARR_btServerPublic), .. ARR_btK]);
		byte[] ARR_btSig = new byte[64];
		Ed25519.Sign(ARR_btHostSeed, 0, ARR_btH, 0, ARR_btH.Length, ARR_btSig, 0);
		if (bTamperSignature)
			ARR_btSig[5] ^= 0x80;

		// The reply id is one past the client's message id: 30 gives 31 for the plain DH and ECDH
		// replies, and GEX_INIT 32 gives GEX_REPLY 33. The signature blob is string("ssh-ed25519")
		// followed by string(signature), wrapped once more.
		IChPacket reply = Reply(serverSettings, clientIn, (byte)(btMsgId + 1), [.. SshString(ARR_btK_S), .. SshString(ARR_btServerPublic), .. SshString([.. SshString("ssh-ed25519"), .. SshString(ARR_btSig)])]);
		bool bResult = kex.ProcessReply(sessionKey, reply, clientOut);
		return bResult && sessionKey.COMMON.ExchangeHash.AsSpan().SequenceEqual(ARR_btH);
	}

	private static void Receive(IChPacket Sent, IChStreamInPacket Receiver)
	{
		byte[] ARR_btRaw = Sent.GetRawData(out int iSize);
		Receiver.Empty();
		Assert.True(Receiver.StreamIn(ARR_btRaw, 0, iSize, out _));
	}

	private static IChPacket Reply(IChProtocolSettings ServerSettings, IChStreamInPacket ClientIn, byte btMsgId, byte[] ARR_btPayload)
	{
		IChPacket packet = new IChPacket(ServerSettings);
		packet.WriteStart(btMsgId);
		packet.append_BLOB(ARR_btPayload);
		packet.WriteEnd();
		Receive(packet, ClientIn);
		// The message id is read here, so ProcessReply gets the stream positioned at the payload;
		// the same client stream is returned on every call.
		Assert.Equal(btMsgId, ClientIn.read_BYTE());
		return ClientIn;
	}

	// Host-key signature checks on signatures that ssh-keygen made (SSHSIG, PROTOCOL.sshsig): its signed data
	// is "SSHSIG" || namespace || reserved || hash algorithm || H(message).
	[Theory]
	[InlineData("ed25519", "256", typeof(IChHostKey_ssh_ed25519))]
	[InlineData("ecdsa", "256", typeof(IChHostKey_ecdsa_sha2_nistp256))]
	[InlineData("rsa", "2048", typeof(IChHostKey_rsa_sha2_512))]
	public void HostKey_VerifiesSshKeygenSignature_TamperedRefused(string strType, string strBits, Type HostKeyType)
	{
		string strDir = Directory.CreateTempSubdirectory("drabedex-hostkey-").FullName;
		try
		{
			string strKey = Path.Combine(strDir, "key"), strMessage = Path.Combine(strDir, "message");
			File.WriteAllText(strMessage, "the exchange hash stands in here");
			KeyFileTests.SshKeygen("-q", "-t", strType, "-b", strBits, "-N", "", "-f", strKey);
			KeyFileTests.SshKeygen("-Y", "sign", "-f", strKey, "-n", "file", strMessage);

			// The .sig file is armored, so dropping the marker lines and joining the rest gives
			// the base64 of the SSHSIG blob.
			byte[] ARR_btSshSig = Convert.FromBase64String(string.Concat(File.ReadAllLines(strMessage + ".sig").Where(strLine => !strLine.StartsWith("-----"))));
			int iOffset = 10; // "SSHSIG" and the version
			byte[] ARR_btPublicKey = IChPacket.read_STRING(ARR_btSshSig, ref iOffset, ARR_btSshSig.Length);
			string strNamespace = IChPacket.read_STRING_ASCII(ARR_btSshSig, ref iOffset, ARR_btSshSig.Length);
			IChPacket.read_STRING(ARR_btSshSig, ref iOffset, ARR_btSshSig.Length);
			string strHashAlg = IChPacket.read_STRING_ASCII(ARR_btSshSig, ref iOffset, ARR_btSshSig.Length);
			byte[] ARR_btSignature = IChPacket.read_STRING(ARR_btSshSig, ref iOffset, ARR_btSshSig.Length);
			// The message is hashed with the algorithm the signature names, sha256 or else
			// SHA-512, and the reserved field is rebuilt as an empty string.
			byte[] ARR_btMessageHash = strHashAlg == "sha256" ? SHA256.HashData(File.ReadAllBytes(strMessage)) : SHA512.HashData(File.ReadAllBytes(strMessage));
			byte[] ARR_btSigned = [.. Encoding.ASCII.GetBytes("SSHSIG"), .. SshString(strNamespace), .. SshString([]), .. SshString(strHashAlg), .. SshString(ARR_btMessageHash)];

			using IChHostKey hostKey = (IChHostKey)Activator.CreateInstance(HostKeyType)!;
			Assert.True(hostKey.Init(ARR_btPublicKey, 0, ARR_btPublicKey.Length));
			Assert.True(hostKey.VerifySignature(ARR_btSigned, ARR_btSignature));
			Assert.Equal(ARR_btPublicKey, hostKey.GetPublicKeyBlob());

			// Flipping one bit of the message hash must make the same signature fail.
			ARR_btSigned[^1] ^= 0x01;
			Assert.False(hostKey.VerifySignature(ARR_btSigned, ARR_btSignature));
		}
		finally
		{
			Directory.Delete(strDir, true);
		}
	}

	// A webauthn signature's client data goes on after the origin (",\"crossOrigin\":false}" and more).
	[Fact]
	public void HostKey_WebauthnSkEcdsa_VerifiesClientDataWithMoreFields()
	{
		using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		ECParameters Q = ecdsa.ExportParameters(false);
		byte[] ARR_btKey = [.. SshString("webauthn-sk-ecdsa-sha2-nistp256@openssh.com"), .. SshString("nistp256"), .. SshString([0x04, .. Q.Q.X!, .. Q.Q.Y!]), .. SshString("ssh:")];
		byte[] ARR_btMessage = Encoding.ASCII.GetBytes("the exchange hash stands in here");
		// The challenge is the message in unpadded base64url, with + and / replaced by - and _.
		string strChallenge = Convert.ToBase64String(ARR_btMessage).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		byte[] ARR_btClientData = Encoding.ASCII.GetBytes($"{{\"type\":\"webauthn.get\",\"challenge\":\"{strChallenge}\",\"origin\":\"https://example.test\",\"crossOrigin\":false}}");
		// The signed data is SHA-256 of the application, flags 0x01, counter 7 as a big-endian
		// uint32, then SHA-256 of the client data.
		byte[] ARR_btSigned = [.. SHA256.HashData(Encoding.ASCII.GetBytes("ssh:")), 0x01, 0, 0, 0, 7, .. SHA256.HashData(ARR_btClientData)];
		byte[] ARR_btRS = ecdsa.SignData(ARR_btSigned, HashAlgorithmName.SHA256);
		// SignData gives r and s as 32 bytes each, and each gets a leading 0x00 so it reads as a
		// non-negative mpint whatever its top bit. After them come the same flags and counter, the
		// origin, the client data and an empty extensions string.
		byte[] ARR_btSig = [.. SshString("webauthn-sk-ecdsa-sha2-nistp256@openssh.com"), .. SshString([.. SshString([0x00, .. ARR_btRS[..32]]), .. SshString([0x00, .. ARR_btRS[32..]])]),
			0x01, 0, 0, 0, 7, .. SshString("https://example.test"), .. SshString(ARR_btClientData), .. SshString([])];
		using IChHostKey hostKey = new IChHostKey_webauthn_sk_ecdsa_sha2_nistp256();
		Assert.True(hostKey.Init(ARR_btKey, 0, ARR_btKey.Length));
		Assert.True(hostKey.VerifySignature(ARR_btMessage, ARR_btSig));
		ARR_btMessage[0] ^= 1;
		Assert.False(hostKey.VerifySignature(ARR_btMessage, ARR_btSig));
	}

	[Fact]
	public void Curve25519_MalformedPeerKeyRefused()
	{
		using ValvoVia.Crypto.IChCurve25519 local = ValvoVia.Crypto.IChCurve25519.GeneratePrivateKey()!;
		// A 31-byte peer key, one short of an X25519 public key, must be refused with
		// CryptographicException.
		Assert.Throws<CryptographicException>(() => local.CalculateSharedSecret(new byte[31]));
	}

	// Sending fails (the connection was reset): the protocol settings are free for the next packet.
	[Fact]
	public void Packet_SendFailure_ReleasesProtocolSettings()
	{
		IChProtocolSettings settings = new IChProtocolSettings();
		IChPacket packet = new IChPacket(settings);
		packet.WriteStart(SSH2Protocol.MSG_USERAUTH_REQUEST);
		Assert.Throws<IOException>(() => packet.WriteEnd(_ => throw new IOException("reset")));
		bool bFree = false;
		// The check runs on another thread because Monitor is reentrant. The test thread could
		// enter the lock even if WriteEnd had left it held; another thread can enter only if it
		// was released.
		Thread other = new Thread(() => { bFree = Monitor.TryEnter(settings); if (bFree) Monitor.Exit(settings); });
		other.Start(); other.Join();
		Assert.True(bFree);
	}

	[Fact]
	public void StreamIn_PacketLengthPastInt32_Corrupted()
	{
		IChStreamInPacket received = new IChStreamInPacket(new IChProtocolSettings());
		// The first four bytes give a packet length of 0x80000000 (2147483648), one past
		// int.MaxValue, and StreamIn must refuse it and report -1 bytes used.
		byte[] ARR_btRaw = [0x80, 0, 0, 0, 0, 0, 0, 0];
		Assert.False(received.StreamIn(ARR_btRaw, 0, ARR_btRaw.Length, out int iUsed));
		Assert.Equal(-1, iUsed);
	}
}
