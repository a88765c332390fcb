/*
 * Applies, stores and loads the app's license key. ApplyLicenseAsync classifies the entered hex
 * blob: an activation code is exchanged for a license key by posting it with device and
 * authentication data to a license server, while a license key is verified locally; both paths end
 * in SaveLicenseKeyBlob, which writes the binary key under the current user's registry root.
 * GetLicenseKeyBlob and LoadLicenseKey read it back, and CheckUnattendedLicenseActivation hands a
 * complete pending activation found in the registry to an activation pane.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;

using ValvoVia;
using ValvoVia.Crypto;
using ValvoVia.Sockets.SSH2;

using Microsoft.Win32;

using Drabedex.Controls;

namespace Drabedex
{
	public static class LicenseKeyHelper
	{
		private const string m_strLicenseKeyServerUrl = @"https://license.example/p/genlickey.php";

		private const string _CONST_strRegValueName_LicenseKey = @"LicenseKey";

		private const string _CONST_strRootRegKeyPath = @"Software\Telsaza Networks\Drabedex";
		private const string _CONST_strRootRegKeyPath_UnattendedLicenseActivation = @"Software\Telsaza Networks\Drabedex\NewLicense";
		private const string _CONST_strRegValueName_UID = @"uid";
		private const string _CONST_strRegValueName_LID = @"lid";
		private const string _CONST_strRegValueName_ACODE = @"acode";
		private const string _CONST_strRegValueName_SILENT = @"silent";

		public static async System.Threading.Tasks.Task<IChLicenseKey.EnumBlobType> ApplyLicenseAsync(
			string strUserId,
			string strLicenseId,
			string strRawLicenseHexBlob,
			string strProductShortName,
			string strProductVersion,
			uint uProductId
		)
		{
			string strLicHexCode = IChLicenseKey.ExtractLicenseHexBlob(strRawLicenseHexBlob);
			IChLicenseKey.EnumBlobType? e_LicBlobType = IChLicenseKey.GetLicenseBlobType(strLicHexCode);
			// A blob of unknown type, or a type without a case below, ends at the
			// ArgumentException after the switch.
			if (e_LicBlobType != null)
			{
				switch (e_LicBlobType)
				{
					case IChLicenseKey.EnumBlobType.LicenseActivationCode:
						{
							await DoApplyLicenseAsync_ActivationCode(
								strUserId,
								strLicenseId,
								strLicHexCode,
								strProductShortName,
								strProductVersion,
								uProductId
							);
							return IChLicenseKey.EnumBlobType.LicenseActivationCode;
						}
					case IChLicenseKey.EnumBlobType.LicenseKey:
						{
							// The key path is synchronous verification plus a registry write, so
							// it runs on the thread pool and the awaiting caller is not blocked.
							await System.Threading.Tasks.Task.Run(() => DoApplyLicense_LicenseKey(
								strUserId,
								strLicenseId,
								strLicHexCode,
								strProductShortName,
								strProductVersion,
								uProductId
							));
							return IChLicenseKey.EnumBlobType.LicenseKey;
						}
				}
			}

			throw new ArgumentException();
		}

		private static async System.Threading.Tasks.Task DoApplyLicenseAsync_ActivationCode(
			string strUserId,
			string strLicenseId,
			string strLicActCodeHexBlob,
			string strProductShortName,
			string strProductVersion,
			uint uProductId
		)
		{
			strUserId = strUserId.Trim();
			strLicenseId = strLicenseId.Trim();

			// Checks run on trimmed input, and the product major version obtained here is what
			// gets sent as prod_ver.
			if (!VerifyLicenseActivationInfo(
				strUserId,
				strLicenseId,
				strLicActCodeHexBlob,
				strProductShortName,
				strProductVersion,
				out var wProductMajorVersion
			))
			{
				throw new ArgumentException();
			}

			string strJsonResponse = null;
			string strLicenseKeyHexBlob = null;
			uint uReturnCode = 0;
			try
			{
				var objPostData = new List<KeyValuePair<string, string>>(7)
				{
					new KeyValuePair<string, string>("user_id", strUserId),
					new KeyValuePair<string, string>("lic_id", strLicenseId),
					new KeyValuePair<string, string>("lic_acode", strLicActCodeHexBlob),
					new KeyValuePair<string, string>("prod_id", Convert.ToString(uProductId)),
					new KeyValuePair<string, string>("prod_ver", Convert.ToString(wProductMajorVersion)),
					new KeyValuePair<string, string>("device_id", ByteUtil.EncodeToHexString(IChLicenseKey.GetThisDeviceId()).ToLower()),
					new KeyValuePair<string, string>("auth", ByteUtil.EncodeToHexString(GenerateAuthBytes()).ToLower())
				};
				using (var objHttpClient = new System.Net.Http.HttpClient())
				{
					// The body is read whatever the HTTP status; any failure in building, sending
					// or reading, not only a network fault, is reported as the no-Internet
					// message.
					strJsonResponse = await (await objHttpClient.PostAsync(m_strLicenseKeyServerUrl,
						new System.Net.Http.FormUrlEncodedContent(objPostData))).Content.ReadAsStringAsync();
				}
			}
			catch
			{
				throw new Exception(LicenseMsgConst.LicenseServer_NoInternet);
			}

			if (string.IsNullOrEmpty(strJsonResponse))
			{
				throw new ArgumentException();
			}

			try
			{
				var objJsonReply = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(strJsonResponse);
				// A non-JSON body, a missing error field or a non-integer value all become the
				// unexpected-response message; lkey is read only when error is 0.
				uReturnCode = objJsonReply.GetProperty("error").GetUInt32();
				if (uReturnCode == 0)
				{
					strLicenseKeyHexBlob = objJsonReply.GetProperty("lkey").GetString();
				}
			}
			catch
			{
				throw new Exception(LicenseMsgConst.LicenseServer_UnexpectedServerResponse);
			}

			// Success needs a non-empty key, not just error 0; error 0 with an empty or null lkey
			// reaches the default case below.
			if (!string.IsNullOrEmpty(strLicenseKeyHexBlob))
			{
				SaveLicenseKeyBlob(ByteUtil.DecodeFromHexString(strLicenseKeyHexBlob));
				return;
			}

			string strError;
			switch (uReturnCode)
			{
				// Server error 10 maps to the device-limit message and 11 to the version-too-high
				// message; every other code gets the unexpected-response message.
				case 10:
					strError = LicenseMsgConst.LicenseServer_NoLicenseAvailable;
					break;
				case 11:
					strError = LicenseMsgConst.LicenseKey_ProductVersionTooHigh;
					break;
				default:
					strError = LicenseMsgConst.LicenseServer_UnexpectedServerResponse;
					break;
			}
			throw new Exception(strError);
		}

		private static byte[] GenerateAuthBytes()
		{
			byte[] aes_key = [
				0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
			];
			byte[] aes_iv = [
				0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
			];

			// Builds 16 bytes whose second half is the bitwise complement of the first: random
			// byte 0x3C at index 0 gives 0xC3 at index 8. The whole buffer is then encrypted in
			// place with AES-CTR using the fixed key and IV above.
			byte[] authc_bytes = new byte[16];
			var objRandomNumberBulk = Windows.Security.Cryptography.CryptographicBuffer.GenerateRandom(8);
			objRandomNumberBulk.CopyTo(0, authc_bytes, 0, 8);
			for (int i = 0; i < 8; i++)
			{
				authc_bytes[8 + i] = (byte)~(authc_bytes[i]);
			}
			using (var objAesCipher = new IChCipher_AES_CTR(aes_key, aes_iv))
			{
				objAesCipher.Crypt(authc_bytes, 0, authc_bytes.Length, authc_bytes, 0);
			}

			return authc_bytes;
		}

		private static bool VerifyLicenseActivationInfo(
			string strUserId,
			string strLicenseId,
			string strLicenseKeyHexBlob,
			string strProductShortName,
			string strProductVersion,
			out ushort wProductMajorVersion
		)
		{
			// Any empty field fails with version 0; otherwise the license ID check against product
			// name and version decides and supplies the major version.
			if (
				string.IsNullOrEmpty(strLicenseKeyHexBlob) ||
				(string.IsNullOrEmpty(strUserId)) ||
				(string.IsNullOrEmpty(strLicenseId))
			)
			{
				wProductMajorVersion = 0;
				return false;
			}

			return IChLicenseKey.VerifyLicenseId(strLicenseId, strProductShortName, strProductVersion, out wProductMajorVersion);
		}

		public static void DoApplyLicense_LicenseKey(
			string strUserId,
			string strLicenseId,
			string strLicenseKeyHexBlob,
			string strProductShortName,
			string strProductVersion,
			uint uProductId
		)
		{
			strUserId = strUserId.Trim();
			strLicenseId = strLicenseId.Trim();

			if (!VerifyLicenseActivationInfo(
				strUserId,
				strLicenseId,
				strLicenseKeyHexBlob,
				strProductShortName,
				strProductVersion,
				out var wProductMajorVersion
			))
			{
				throw new ArgumentException();
			}

			var abtLicKeyBlob = ByteUtil.DecodeFromHexString(strLicenseKeyHexBlob);

			var objLicKeyInfo = IChLicenseKey.VerifyLicenseKeyBlob(abtLicKeyBlob, uProductId, strProductVersion);
			if (objLicKeyInfo == null)
			{
				throw new ArgumentException();
			}

			// Only site licenses are tied to the entered user and license IDs; other types are
			// saved once the blob verifies.
			switch (objLicKeyInfo.LicenseType)
			{
				case IChLicenseKey.EnumLicenseType.Site:
					{
						if (!VerifySiteLicenseKeyInfo(objLicKeyInfo, strUserId, strLicenseId))
						{
							throw new ArgumentException();
						}
						break;
					}
			}

			SaveLicenseKeyBlob(abtLicKeyBlob);
		}

		private static bool VerifySiteLicenseKeyInfo(IChLicenseKey LicenseKey, string strUserId, string strLicenseId)
		{
			var objHashProvider = Windows.Security.Cryptography.Core.HashAlgorithmProvider.OpenAlgorithm(Windows.Security.Cryptography.Core.HashAlgorithmNames.Sha1);
			// DeviceId is read as a SHA-1 digest (HashLength, 20 bytes) followed by extra data,
			// and must be longer than the digest so that data is not empty.
			int cbHashedData = (int)objHashProvider.HashLength;
			if (
				(LicenseKey.DeviceId == null) || (LicenseKey.DeviceId.Length <= cbHashedData) ||
				string.IsNullOrEmpty(strUserId) || string.IsNullOrEmpty(strLicenseId)
			)
			{
				return false;
			}

			// Digest = SHA-1 over the lowercased user ID, the lowercased license ID (both UTF-8)
			// and DeviceId after the digest. Example: a 36-byte DeviceId hashes bytes 20–35 after
			// the IDs and compares the result with bytes 0–19, so the letter case of both IDs does
			// not matter.
			var objDeviceIdHash = objHashProvider.CreateHash();
			objDeviceIdHash.Append(System.Text.Encoding.UTF8.GetBytes(strUserId.ToLowerInvariant()).AsBuffer());
			objDeviceIdHash.Append(System.Text.Encoding.UTF8.GetBytes(strLicenseId.ToLowerInvariant()).AsBuffer());
			objDeviceIdHash.Append(LicenseKey.DeviceId.AsBuffer(cbHashedData, LicenseKey.DeviceId.Length - cbHashedData));

			return Windows.Security.Cryptography.CryptographicBuffer.Compare(
				objDeviceIdHash.GetValueAndReset(),
				LicenseKey.DeviceId.AsBuffer(0, cbHashedData)
			);
		}

		public static byte[] GetLicenseKeyBlob()
		{
			byte[] abtLicenseKeyBlob;
			RegistryKey objRegSubKey;

			// Current user is checked first, so a key saved by SaveLicenseKeyBlob overrides a
			// machine-wide one; a value that is missing, empty or not binary is skipped.
			objRegSubKey = Registry.CurrentUser.OpenSubKey(_CONST_strRootRegKeyPath);
			if (objRegSubKey != null)
			{
				abtLicenseKeyBlob = objRegSubKey.GetValue(_CONST_strRegValueName_LicenseKey) as byte[];
				objRegSubKey.Dispose();

				if ((abtLicenseKeyBlob != null) && (abtLicenseKeyBlob.Length > 0))
				{
					return abtLicenseKeyBlob;
				}
			}

			objRegSubKey = Registry.LocalMachine.OpenSubKey(_CONST_strRootRegKeyPath);
			if (objRegSubKey != null)
			{
				abtLicenseKeyBlob = objRegSubKey.GetValue(_CONST_strRegValueName_LicenseKey) as byte[];
				objRegSubKey.Dispose();

				if ((abtLicenseKeyBlob != null) && (abtLicenseKeyBlob.Length > 0))
				{
					return abtLicenseKeyBlob;
				}
			}

			return null;
		}

		public static void SaveLicenseKeyBlob(byte[] ARR_btLicenseKeyBlob)
		{
			// Always writes to the current user, creating the subkey if needed and replacing any
			// previous key.
			using (var objRegSubKey = Registry.CurrentUser.CreateSubKey(_CONST_strRootRegKeyPath))
			{
				objRegSubKey.SetValue(_CONST_strRegValueName_LicenseKey, ARR_btLicenseKeyBlob, RegistryValueKind.Binary);
			}
		}

		public static IChLicenseKey LoadLicenseKey()
		{
			var ARR_btLicBlob = GetLicenseKeyBlob();
			if (ARR_btLicBlob != null)
			{
				IChLicenseKey objLicenseKey;
				// The stored blob is verified against the fixed product ID 1281 and version
				// "1.1.0". Returns null when nothing is stored, but throws when a stored blob
				// fails verification.
				if ((objLicenseKey = IChLicenseKey.VerifyLicenseKeyBlob(ARR_btLicBlob, 1281u, "1.1.0")) != null)
				{
					return objLicenseKey;
				}
				throw new ArgumentException(LicenseMsgConst.LicenseKey_DataCorrupted);
			}

			return null;
		}


		private static bool GetNewLicense(
			out string strUserId, out string strLicenseId, out string strActCode,
			out bool bCurrentUserReg, out bool bSilent
		)
		{
			RegistryKey objRegSubKey = null;

			bCurrentUserReg = true;
			bSilent = false;

			try
			{
				// The current user's pending entry wins; falling back to local machine clears
				// bCurrentUserReg even when that key is missing too.
				if ((objRegSubKey = Registry.CurrentUser.OpenSubKey(_CONST_strRootRegKeyPath_UnattendedLicenseActivation)) == null)
				{
					objRegSubKey = Registry.LocalMachine.OpenSubKey(_CONST_strRootRegKeyPath_UnattendedLicenseActivation);
					bCurrentUserReg = false;
				}

				if (objRegSubKey != null)
				{
					// Absent values become empty strings and silent defaults to false; the result
					// is true only when all three strings are present.
					strUserId = AppWin32Registry.GetRegValueAsString(objRegSubKey, _CONST_strRegValueName_UID) ?? string.Empty;
					strLicenseId = AppWin32Registry.GetRegValueAsString(objRegSubKey, _CONST_strRegValueName_LID) ?? string.Empty;
					strActCode = AppWin32Registry.GetRegValueAsString(objRegSubKey, _CONST_strRegValueName_ACODE) ?? string.Empty;
					bSilent = AppWin32Registry.GetRegValueAsBool(objRegSubKey, _CONST_strRegValueName_SILENT, false);
					objRegSubKey.Dispose();
					objRegSubKey = null;

					return
						!string.IsNullOrEmpty(strUserId) &&
						!string.IsNullOrEmpty(strLicenseId) &&
						!string.IsNullOrEmpty(strActCode);
				}
			}
			catch
			{
				// Accept anything
			}
			finally
			{
				objRegSubKey?.Dispose();
			}

			// Reached when neither subkey exists or reading threw; all outputs are reset to empty.
			strUserId = strLicenseId = strActCode = string.Empty;
			return false;
		}

		public static bool CheckUnattendedLicenseActivation()
		{
			if (GetNewLicense(
				out var strUserId, out var strLicenseId, out var strActCode,
				out bool bCurrentUserReg, out bool bUnattendedActSilent
			))
			{
				// Keeps the application running after the activation pane closes, since under
				// OnLastWindowClose closing the last window would end it; shutdown must then be
				// requested explicitly.
				System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

				// Non-short-circuit & so the pane is always shown; the entry is removed only when
				// the pane returns true and it came from the current user, so a local-machine
				// entry is never deleted here.
				bool bDeleteRegistryEntry = ChAutoLicenseActivationPane.Show(strUserId, strLicenseId, strActCode, bUnattendedActSilent) & bCurrentUserReg;

				if (bDeleteRegistryEntry)
				{
					try
					{
						Registry.CurrentUser.DeleteSubKey(_CONST_strRootRegKeyPath_UnattendedLicenseActivation);
					}
					catch
					{
						// Do nothing
					}
				}

				// True whenever a complete pending activation was found, whatever the pane's
				// outcome; deletion failures are ignored.
				return true;
			}

			return false;
		}
	}
}
