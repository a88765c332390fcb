using Drabedex;

namespace Drabedex.Tests;

// The licence checks stay in force: no made-up key or licence id passes, and the Store reports no subscription.
public class LicenceTests
{
	[Fact]
	public void MadeUpKeyBlobAndLicenceId_AreRefused()
	{
		string strHex = IChLicenseKey.ExtractLicenseHexBlob("0A1B-2C3D\r\n4E5F 6071");

		Assert.Equal("0A1B2C3D4E5F6071", strHex);
		Assert.Null(IChLicenseKey.GetLicenseBlobType(strHex));
		Assert.Null(IChLicenseKey.VerifyLicenseKeyBlob(Convert.FromHexString(strHex), 1281u, "1.1.0"));
		Assert.False(IChLicenseKey.VerifyLicenseId("LID-1234-5678", "TS", "1.1.0", out ushort wMajor));
		Assert.Equal(1, wMajor);
	}

	[Fact]
	public async Task StoreSubscription_IsNotActive()
	{
		IChStoreSubscription subscription = new IChStoreSubscription();

		await subscription.UpdateAsync();

		Assert.False(subscription.IsSubscriptionActive());
		Assert.False(subscription.IsTrialValid(out double dRemainingHours));
		Assert.Equal(0.0, dRemainingHours);
		Assert.Equal(IChStoreSubscription.EnumStatusCode.TrialExpired, subscription.StatusCode);
	}
}
