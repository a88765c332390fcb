using System.Text;
using ValvoVia;
using ValvoVia.Crypto;

namespace Drabedex.Tests;

// ByteUtil and CryptoHelper over the Windows Runtime replacement (stubs/WinRT) and the project's crypto interop.
public class FoundationTests
{
	[Fact]
	public void ByteUtil_Base64AndHex_RoundTrip()
	{
		byte[] ARR_btData = { 0x00, 0x0a, 0x7f, 0x80, 0xff, 0x41 };

		Assert.Equal("AAp/gP9B", ByteUtil.EncodeToBase64String(ARR_btData));
		Assert.Equal("f4D/", ByteUtil.EncodeToBase64String(ARR_btData, 2, 3));
		Assert.Equal(ARR_btData, ByteUtil.DecodeFromBase64String("AAp/gP9B"));
		Assert.Equal("000a7f80ff41", ByteUtil.EncodeToHexString(ARR_btData));
		Assert.Equal("7f80", ByteUtil.EncodeToHexString(ARR_btData, 2, 2));
		Assert.Equal(ARR_btData, ByteUtil.DecodeFromHexString("000A7F80FF41"));
	}

	[Fact]
	public void CryptoHelper_Hashes_MatchPublishedValues()
	{
		byte[] ARR_btAbc = Encoding.ASCII.GetBytes("abc");

		Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ByteUtil.EncodeToHexString(CryptoHelper.CalcHash_MD5(ARR_btAbc)));
		Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", ByteUtil.EncodeToHexString(CryptoHelper.CalcHash_SHA1(ARR_btAbc, 0, 3)));
		Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", ByteUtil.EncodeToHexString(CryptoHelper.CalcHash_SHA1(Encoding.ASCII.GetBytes("a"), null, Encoding.ASCII.GetBytes("bc"))));
		Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ByteUtil.EncodeToHexString(CryptoHelper.CalcHash_SHA256(ARR_btAbc)));
	}

	[Fact]
	public void CryptoHelper_Blowfish_MatchesTestVectorAndDecryptsBack()
	{
		// Schneier's test vector: key 0x00 * 8, plain 0x00 * 8 -> 4ef997456198dd78 (one CBC block with a zero IV).
		byte[] ARR_btData = new byte[16];

		Assert.True(CryptoHelper.Encrypt_Blowfish(true, new byte[8], ARR_btData));
		Assert.Equal("4ef997456198dd78", ByteUtil.EncodeToHexString(ARR_btData, 0, 8));
		Assert.NotEqual(ByteUtil.EncodeToHexString(ARR_btData, 0, 8), ByteUtil.EncodeToHexString(ARR_btData, 8, 8));

		Assert.True(CryptoHelper.Encrypt_Blowfish(false, new byte[8], ARR_btData));
		Assert.Equal(new byte[16], ARR_btData);
	}
}
