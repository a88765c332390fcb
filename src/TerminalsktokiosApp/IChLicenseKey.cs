// Stand-in for the vendor's licence-key format. The key format, its signing key and the licence-id scheme are not
// part of this source tree, so this class recognises no licence blob and refuses every key blob and every licence id:
// the program stays in trial mode. Only the parts that need no vendor secret (reading a hex blob out of pasted
// text, the product's major version, a device id to show) do real work.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Drabedex
{
	public class IChLicenseKey
	{
		public enum EnumBlobType
		{
			LicenseActivationCode,
			LicenseKey
		}

		public enum EnumLicenseType
		{
			Single,
			Multi,
			Site
		}

		public string UserName { get; private set; } = string.Empty;
		public uint LicenseCount { get; private set; }
		public EnumLicenseType LicenseType { get; private set; }
		public byte[] DeviceId { get; private set; }

		private IChLicenseKey() { }

		// The hex digits of a pasted licence blob, without spaces, line breaks or separators.
		public static string ExtractLicenseHexBlob(string strRawLicenseHexBlob) =>
			new string((strRawLicenseHexBlob ?? string.Empty).Where(Uri.IsHexDigit).ToArray());

		// No blob format is known here: null (not a licence blob).
		public static EnumBlobType? GetLicenseBlobType(string strLicenseHexBlob) => null;

		public static bool VerifyLicenseId(string strLicenseId, string strProductShortName, string strProductVersion, out ushort wProductMajorVersion)
		{
			wProductMajorVersion = ExtractMajorVersionNumber(strProductVersion);
			return false;
		}

		public static IChLicenseKey VerifyLicenseKeyBlob(byte[] ARR_btLicenseKeyBlob, uint uProductId, string strProductVersion) => null;

		public static ushort ExtractMajorVersionNumber(string strProductVersion)
		{
			string strMajor = (strProductVersion ?? string.Empty).Split('.')[0].Trim();
			return ushort.TryParse(strMajor, out ushort wMajor) ? wMajor : (ushort)0;
		}

		// An id of this device and user, shown to the user for activation.
		public static byte[] GetThisDeviceId() =>
			SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}\n{Environment.UserDomainName}\n{Environment.UserName}"))[..16];
	}
}
