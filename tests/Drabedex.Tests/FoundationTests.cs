using ValvoVia;
using ValvoVia.Crypto;

namespace Drabedex.Tests;

// CryptoHelper's Blowfish, against the published test vector.
public class FoundationTests
{
	[Fact]
	public void CryptoHelper_Blowfish_MatchesTestVectorAndDecryptsBack()
	{
		// Schneier's test vector: key 0x00 * 8, plain 0x00 * 8 -> 4ef997456198dd78 (one CBC block with a zero IV).
		byte[] ARR_btData = new byte[16];

		Assert.True(CryptoHelper.Encrypt_Blowfish(true, new byte[8], ARR_btData));
		Assert.Equal("4ef997456198dd78", ByteUtil.EncodeToHexString(ARR_btData, 0, 8));
		// Both plain blocks are equal; the cipher blocks differ only because CBC feeds the first
		// cipher block into the second.
		Assert.NotEqual(ByteUtil.EncodeToHexString(ARR_btData, 0, 8), ByteUtil.EncodeToHexString(ARR_btData, 8, 8));

		Assert.True(CryptoHelper.Encrypt_Blowfish(false, new byte[8], ARR_btData));
		Assert.Equal(new byte[16], ARR_btData);
	}
}
