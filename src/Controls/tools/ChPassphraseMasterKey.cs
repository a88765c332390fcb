using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

using ValvoVia;
using ValvoVia.Crypto;
using ValvoVia.Security;
using ValvoVia.Sockets.SSH2;


namespace Drabedex.Controls
{
	/// <summary>
	/// The passphrase master key: a passkey (an ECDSA-SK key through WebAuthn) whose PRF secret (hmac-secret), salted with a
	/// private key's public-key blob, gives that private key's passphrase, so that it can be filled in instead of typed.
	/// Its key file is "PassphraseMasterKey" in the SSH folder; "PassphraseMasterKey.xml" beside it lists the private key
	/// files whose passphrase it gave. Without WebAuthn PRF (webauthn.dll before API version 8, no device) the calls end
	/// in WinWebAuthN.PrfSecretException.
	/// </summary>
	public static class ChPassphraseMasterKey
	{
		public class IChMasterKeyBlob
		{
			public IChPrivateKeyFile PrivateKeyFile { get; init; }
			public string Passphrase { get; init; }
		}

		private const string _CONST_strMasterKeyFileName = "PassphraseMasterKey";
		private const string _CONST_strLinkListFileName = "PassphraseMasterKey.xml";
		private const string _CONST_strXml_Root = "PassphraseMasterKey";
		private const string _CONST_strXml_LinkedKey = "LinkedKey";
		private const string _CONST_strXml_FileName = "FileName";
		private const string _CONST_strXml_MasterKey = "MasterKey";

		private static string FILEPATH_MasterKey => Path.Combine(App.HomeFolderManager.DIRPATH_SSH, _CONST_strMasterKeyFileName);

		private static string FILEPATH_LinkList => Path.Combine(App.HomeFolderManager.DIRPATH_SSH, _CONST_strLinkListFileName);

		private static Window GetOwnerWindow(Grid LayoutRootGrid) => LayoutRootGrid.Dispatcher.Invoke(() => Window.GetWindow(LayoutRootGrid));


		public static bool HasMasterKey()
		{
			return File.Exists(FILEPATH_MasterKey);
		}


		public static async Task CreateMasterKeyFileAsync(Grid LayoutRootGrid)
		{
			WinWebAuthN.PrfSecretException.ThrowIfNotSupported();

			WinWebAuthN.IChEnrollOptions opts = new WinWebAuthN.IChEnrollOptions(CryptoHelper.GetRandomBytes(32))						// PRF (hmac-secret) on
			{
				RelyingPartyId = WinWebAuthN.DefaultApplicationId_SSH,
				RelyingPartyDisplayName = WinWebAuthN.DefaultApplicationId_SSH,
				UserId = "Drabedex (passphrase master key)",
				UserDisplayName = "Drabedex",
				IsUserVerificationRequired = true,
				CoseAlgorithmId = COSEAlgorithmIdentifier.ES256
			};

			IChPrivateKeyFile MasterKey = await IChPrivateKeyFile.CreateAsync(GetOwnerWindow(LayoutRootGrid), IChPublicKeyAlgorithm.EnumType.ECDSA_SK, 256, opts);
			if (MasterKey?.IsValid != true)
				throw new OperationCanceledException();

			MasterKey.SaveToFile_PRIVATE(FILEPATH_MasterKey, null, false);
			MasterKey.SaveToFile_PUBLIC(FILEPATH_MasterKey + ".pub", "Drabedex passphrase master key");
		}


		/// <summary>The master key and the passphrase it gives for the salt (a public-key blob); null when there is no master key and none is to be created.</summary>
		public static async Task<IChMasterKeyBlob> LoadMasterKeyAsync(Grid LayoutRootGrid, bool bCreateIfMissing, byte[] ARR_btSalt)
		{
			WinWebAuthN.PrfSecretException.ThrowIfNotSupported();

			if (HasMasterKey() == false)
			{
				if (bCreateIfMissing == false)
					return null;
				await CreateMasterKeyFileAsync(LayoutRootGrid);
			}

			IChPrivateKeyFile MasterKey = IChPrivateKeyFile.Load(FILEPATH_MasterKey);
			IChECDSA_SK KEY_sk = (MasterKey?.Algorithm as IChPublicKeyAlgorithm_ECDSA_SK)?.Key
										?? throw new InvalidDataException($"'{_CONST_strMasterKeyFileName}' is not a passphrase master key.");

			WinWebAuthN.IChPrfSecret PrfSecret = await KEY_sk.GeneratePrfSecretAsync(GetOwnerWindow(LayoutRootGrid), SHA256.HashData(ARR_btSalt));
			WinWebAuthN.PrfSecretException.ThrowIfNull(PrfSecret);

			return new IChMasterKeyBlob() { PrivateKeyFile = MasterKey, Passphrase = Convert.ToBase64String(PrfSecret.First) };
		}


		/// <summary>Notes that the private key file's passphrase is the one MasterKey gives, or, MasterKey null, that it is not.</summary>
		public static void UpdateLinkedPublicKeyFile(string strAbsPrivateKeyFilePath, IChPrivateKeyFile MasterKey)
		{
			string strFileName = Path.GetFileName(strAbsPrivateKeyFilePath);
			XDocument XmlDoc = LoadLinkList();

			XmlDoc.Root.Elements(_CONST_strXml_LinkedKey).Where(xLink => (string)xLink.Attribute(_CONST_strXml_FileName) == strFileName).Remove();
			if (MasterKey != null)
			{
				XmlDoc.Root.Add(new XElement(_CONST_strXml_LinkedKey,
										new XAttribute(_CONST_strXml_FileName, strFileName),
										new XAttribute(_CONST_strXml_MasterKey, IChKnownHosts.GetFingerprintSHA256(MasterKey.GetPublicKeyBlob()))));
			}
			else if (File.Exists(FILEPATH_LinkList) == false)
				return;

			XmlHelper.SaveXmlToFile(XmlDoc, FILEPATH_LinkList);
		}


		/// <summary>Whether the private key file's passphrase is the one the present master key gives (the link list names both).</summary>
		public static bool IsLinkedPublicKeyFile(string strPrivateKeyFileName)
		{
			if (HasMasterKey() == false || File.Exists(FILEPATH_LinkList) == false)
				return false;

			IChPrivateKeyFile MasterKey = IChPrivateKeyFile.Load(FILEPATH_MasterKey);
			string strMasterKey = (MasterKey != null) ? IChKnownHosts.GetFingerprintSHA256(MasterKey.GetPublicKeyBlob()) : null;
			return LoadLinkList().Root.Elements(_CONST_strXml_LinkedKey).Any(xLink => (string)xLink.Attribute(_CONST_strXml_FileName) == strPrivateKeyFileName
				&& (string)xLink.Attribute(_CONST_strXml_MasterKey) == strMasterKey);
		}


		/// <summary>The private key file strOldFileName (in the keys folder) is now strNewFileName.</summary>
		public static void RenameFile(string strOldFileName, string strNewFileName)
		{
			if (File.Exists(FILEPATH_LinkList) == false)
				return;

			XDocument XmlDoc = LoadLinkList();
			foreach (XElement xLink in XmlDoc.Root.Elements(_CONST_strXml_LinkedKey).Where(xLink => (string)xLink.Attribute(_CONST_strXml_FileName) == strOldFileName))
				xLink.SetAttributeValue(_CONST_strXml_FileName, strNewFileName);

			XmlHelper.SaveXmlToFile(XmlDoc, FILEPATH_LinkList);
		}


		private static XDocument LoadLinkList()
		{
			XDocument XmlDoc = File.Exists(FILEPATH_LinkList) ? XmlHelper.LoadXmlFromFile(FILEPATH_LinkList, true) : new XDocument();
			if (XmlDoc.Root == null)
				XmlDoc.Add(new XElement(_CONST_strXml_Root));
			return XmlDoc;
		}
	}
}
