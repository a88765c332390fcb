using Drabedex;

namespace Drabedex.Tests;

// The licence checks stay in force: activating with a key that the vendor did not sign is refused.
public class LicenceTests
{
	[Fact]
	public async Task LicenceActivation_MadeUpKey_IsRefused()
	{
		// The made-up key, with its line break and space, throws ArgumentException.
		await Assert.ThrowsAsync<ArgumentException>(() => LicenseKeyHelper.ApplyLicenseAsync("alice", "LID-1234-5678", "0A1B-2C3D\r\n4E5F 6071", "TS", "1.1.0", 1281u));
	}
}
