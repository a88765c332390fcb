using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Cbor;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography;
using ValvoVia.Security;
using ValvoVia.Crypto;

namespace ValvoVia.Security;

public static class WinWebAuthN
{
    public const string DefaultApplicationId_SSH = "ssh:";

    #region : own declarations :

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNGetApiVersionNumber")]
    public static extern uint /*DWORD*/ WebAuthNGetApiVersionNumber();

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable")]
    public static extern HRESULT WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(ref int/*BOOL*/ pbIsUserVerifyingPlatformAuthenticatorAvailable);

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNAuthenticatorMakeCredential")]
    public static extern HRESULT WebAuthNAuthenticatorMakeCredential(
                                                            [In]                            nint /*HWND?*/ hWnd,
                                                            [In]                            ref WEBAUTHN_RP_ENTITY_INFORMATION pRpInformation,
                                                            [In]                            ref WEBAUTHN_USER_ENTITY_INFORMATION pUserInformation,
                                                            [In]                            ref WEBAUTHN_COSE_CREDENTIAL_PARAMETERS pPubKeyCredParams,
                                                            [In]                            ref WEBAUTHN_CLIENT_DATA pWebAuthNClientData,
                                                            [In]                            ref WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS pWebAuthNMakeCredentialOptions,
                                                            out nint /*PWEBAUTHN_CREDENTIAL_ATTESTATION*/ ppWebAuthNCredentialAttestation
                                                        );

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNFreeCredentialAttestation")]
    public static extern void /*void*/ WebAuthNFreeCredentialAttestation([In] nint /*PWEBAUTHN_CREDENTIAL_ATTESTATION*/ pWebAuthNCredentialAttestation);


    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNAuthenticatorGetAssertion")]
    public static extern HRESULT WebAuthNAuthenticatorGetAssertion(
                                                            [In]                            nint /*HWND?*/ hWnd,
                                                            [In][MarshalAs(UnmanagedType.LPWStr)]   string pwszRpId,
                                                            [In]                            ref WEBAUTHN_CLIENT_DATA pWebAuthNClientData,
                                                            [In]                            ref WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS pWebAuthNGetAssertionOptions,
                                                            out nint /*PWEBAUTHN_ASSERTION*/ ppWebAuthNAssertion
                                                        );

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNFreeAssertion")]
    public static extern void /*void*/ WebAuthNFreeAssertion([In] nint /*PWEBAUTHN_ASSERTION*/ pWebAuthNAssertion);

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNGetPlatformCredentialList")]
    public static extern HRESULT WebAuthNGetPlatformCredentialList(
                                                            [In] ref WEBAUTHN_GET_CREDENTIALS_OPTIONS pGetCredentialsOptions,
                                                            out nint /*PWEBAUTHN_CREDENTIAL_DETAILS_LIST* */ ppCredentialDetailsList
                                                       );

    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNFreePlatformCredentialList")]
    public static extern void /*void*/ WebAuthNFreePlatformCredentialList(
                                                                                [In] nint /*PWEBAUTHN_CREDENTIAL_DETAILS_LIST* */ pCredentialDetailsList
                                                                            );


    [DllImport("webauthn.dll", CharSet = CharSet.Unicode, EntryPoint = "WebAuthNDeletePlatformCredential")]
    public static extern HRESULT WebAuthNDeletePlatformCredential(
                                                                        [In]             int cbCredentialId,
                                                                        [In] nint /*BYTE* */ pbCredentialId
                                                                  );


    private const uint _CONST_uMaxTimeoutMsec = 6000000; // 100 min
    #endregion

    #region : WIN32-WEBAUTHN version enumeration :

    public const uint WEBAUTHN_API_VERSION_1 = 1;
    public const uint WEBAUTHN_API_VERSION_2 = 2;
    public const uint WEBAUTHN_API_VERSION_3 = 3;
    public const uint WEBAUTHN_API_VERSION_4 = 4;
    public const uint WEBAUTHN_API_VERSION_5 = 5;
    public const uint WEBAUTHN_API_VERSION_6 = 6;
    public const uint WEBAUTHN_API_VERSION_7 = 7;
    public const uint WEBAUTHN_API_VERSION_8 = 8;
    public const uint WEBAUTHN_API_VERSION_9 = 9;

    #endregion

    #region : WIN32-WEBAUTHN DATA type declarations :

    #region: WIN32-WEBAUTHN data types :
    public const uint WEBAUTHN_RP_ENTITY_INFORMATION_CURRENT_VERSION = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_RP_ENTITY_INFORMATION
    {
        public uint dwVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszId;
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszIcon;
    }


    public const int WEBAUTHN_MAX_USER_ID_LENGTH = 64;
    public const uint WEBAUTHN_USER_ENTITY_INFORMATION_CURRENT_VERSION = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_USER_ENTITY_INFORMATION
    {
        public uint dwVersion;

        public int  cbId;
        public nint /*BYTE* */ pbId;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszIcon;
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszDisplayName;
    }


    public const string WEBAUTHN_HASH_ALGORITHM_SHA_256 = "SHA-256";
    public const string WEBAUTHN_HASH_ALGORITHM_SHA_384 = "SHA-384";
    public const string WEBAUTHN_HASH_ALGORITHM_SHA_512 = "SHA-512";

    public const uint WEBAUTHN_CLIENT_DATA_CURRENT_VERSION = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CLIENT_DATA
    {
        public uint  dwVersion;

        public int  cbClientDataJSON;
        public nint /*PBYTE*/ pbClientDataJSON;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszHashAlgId;
    }


    public const string WEBAUTHN_CREDENTIAL_TYPE_PUBLIC_KEY = "public-key";

    public const int WEBAUTHN_COSE_ALGORITHM_ECDSA_P256_WITH_SHA256       = -7;
    public const int WEBAUTHN_COSE_ALGORITHM_ECDSA_P384_WITH_SHA384       = -35;
    public const int WEBAUTHN_COSE_ALGORITHM_ECDSA_P521_WITH_SHA512       = -36;
    public const int WEBAUTHN_COSE_ALGORITHM_RSASSA_PKCS1_V1_5_WITH_SHA256= -257;
    public const int WEBAUTHN_COSE_ALGORITHM_RSASSA_PKCS1_V1_5_WITH_SHA384= -258;
    public const int WEBAUTHN_COSE_ALGORITHM_RSASSA_PKCS1_V1_5_WITH_SHA512= -259;
    public const int WEBAUTHN_COSE_ALGORITHM_RSA_PSS_WITH_SHA256          = -37;
    public const int WEBAUTHN_COSE_ALGORITHM_RSA_PSS_WITH_SHA384          = -38;
    public const int WEBAUTHN_COSE_ALGORITHM_RSA_PSS_WITH_SHA512          = -39;

    public const int WEBAUTHN_COSE_CREDENTIAL_PARAMETER_CURRENT_VERSION = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_COSE_CREDENTIAL_PARAMETER
    {
        public uint dwVersion;
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszCredentialType;
        public /*LONG*/ int lAlg;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_COSE_CREDENTIAL_PARAMETERS
    {
        public int                cCredentialParameters;
        public nint /*WEBAUTHN_COSE_CREDENTIAL_PARAMETER**/ pCredentialParameters;
    }

    public const uint WEBAUTHN_CTAP_TRANSPORT_USB        = 0x00000001;
    public const uint WEBAUTHN_CTAP_TRANSPORT_NFC        = 0x00000002;
    public const uint WEBAUTHN_CTAP_TRANSPORT_BLE        = 0x00000004;
    public const uint WEBAUTHN_CTAP_TRANSPORT_TEST       = 0x00000008;
    public const uint WEBAUTHN_CTAP_TRANSPORT_INTERNAL   = 0x00000010;
    public const uint WEBAUTHN_CTAP_TRANSPORT_HYBRID     = 0x00000020;
    public const uint WEBAUTHN_CTAP_TRANSPORT_FLAGS_MASK = 0x0000003F;

    public const int  WEBAUTHN_COSE_ALGORITHM_EDDSA = -8;

    [StructLayout(LayoutKind.Sequential)]
    public struct CTAPCBOR_HYBRID_STORAGE_LINKED_DATA
    {
        public        uint   dwVersion;
        public        int    cbContactId;
        public        nint   /* PBYTE */ pbContactId;
        public        int    cbLinkId;
        public        nint   /* PBYTE */ pbLinkId;
        public        int    cbLinkSecret;
        public        nint   /* PBYTE */ pbLinkSecret;
        public        int    cbPublicKey;
        public        nint   /* PBYTE */ pbPublicKey;
        [MarshalAs(UnmanagedType.LPWStr)]
        public        string pwszAuthenticatorName;
        public        ushort wEncodedTunnelServerDomain;
    }

    public const uint CTAPCBOR_HYBRID_STORAGE_LINKED_DATA_VERSION_1 = 1;

    public const uint WEBAUTHN_CREDENTIAL_CURRENT_VERSION = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIAL
    {
        public uint dwVersion;

        public int    cbId;
        public nint /*BYTE* */ pbId;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszCredentialType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIALS
    {
        public int cCredentials;
        public nint /*PWEBAUTHN_CREDENTIAL*/ pCredentials;
    }


    public const uint WEBAUTHN_CREDENTIAL_DETAILS_VERSION_1 = 1;
    public const uint WEBAUTHN_CREDENTIAL_DETAILS_VERSION_2 = 2;
    public const uint WEBAUTHN_CREDENTIAL_DETAILS_VERSION_3 = 3;
    public const uint WEBAUTHN_CREDENTIAL_DETAILS_VERSION_4 = 4;
    public const uint WEBAUTHN_CREDENTIAL_DETAILS_CURRENT_VERSION = WEBAUTHN_CREDENTIAL_DETAILS_VERSION_4;


    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIAL_DETAILS
    {
        public uint dwVersion;

        public int    cbCredentialID;
        public nint /*BYTE* */ pbCredentialID;

        public nint/*const WEBAUTHN_RP_ENTITY_INFORMATION**/ pRpInformation;
        public nint/*const WEBAUTHN_USER_ENTITY_INFORMATION**/ pUserInformation;

        public int bRemovable;

        // Following are only supported in WEBAUTHN_CREDENTIAL_DETAILS_VERSION_2 and above
        public int bBackedUp;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszAuthenticatorName;
        public uint cbAuthenticatorLogo;
        public nint/*PBYTE*/ pbAuthenticatorLogo;

        // Following are only supported in WEBAUTHN_CREDENTIAL_DETAILS_VERSION_4 and above
        public int bThirdPartyPayment;
        public /*DWORD*/ uint dwTransports;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIAL_DETAILS_LIST
    {
        public int    cCredentialDetails;
        public nint /*PWEBAUTHN_CREDENTIAL_DETAILS**/    ppCredentialDetails;
    }


    public const uint WEBAUTHN_GET_CREDENTIALS_OPTIONS_VERSION_1 = 1;
    public const uint WEBAUTHN_GET_CREDENTIALS_OPTIONS_CURRENT_VERSION = WEBAUTHN_GET_CREDENTIALS_OPTIONS_VERSION_1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_GET_CREDENTIALS_OPTIONS
    {
        public uint dwVersion;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszRpId;
        public int bBrowserInPrivateMode;
    }



    public const int              WEBAUTHN_CTAP_ONE_HMAC_SECRET_LENGTH = 32;
    public const string WEBAUTHN_EXTENSIONS_IDENTIFIER_HMAC_SECRET = "hmac-secret";

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_EXTENSION
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pwszExtensionIdentifier;
        public int cbExtension;
        public nint/*PVOID*/ pvExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_EXTENSIONS
    {
        // pointer to first member and array size, in this type yet
        public int cExtensions;
        public nint/*PWEBAUTHN_EXTENSION*/ pExtensions;
    }


    public const uint WEBAUTHN_AUTHENTICATOR_ATTACHMENT_ANY = 0;
    public const uint WEBAUTHN_AUTHENTICATOR_ATTACHMENT_PLATFORM = 1;
    public const uint WEBAUTHN_AUTHENTICATOR_ATTACHMENT_CROSS_PLATFORM = 2;
    public const uint WEBAUTHN_AUTHENTICATOR_ATTACHMENT_CROSS_PLATFORM_U2F_V2 = 3;

    public const uint WEBAUTHN_USER_VERIFICATION_REQUIREMENT_ANY = 0;
    public const uint WEBAUTHN_USER_VERIFICATION_REQUIREMENT_REQUIRED = 1;
    public const uint WEBAUTHN_USER_VERIFICATION_REQUIREMENT_PREFERRED = 2;
    public const uint WEBAUTHN_USER_VERIFICATION_REQUIREMENT_DISCOURAGED = 3;

    public const uint WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_ANY      = 0;
    public const uint WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_NONE     = 1;
    public const uint WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_INDIRECT = 2;
    public const uint WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_DIRECT   = 3;

    public const uint WEBAUTHN_ENTERPRISE_ATTESTATION_NONE                = 0;
    public const uint WEBAUTHN_ENTERPRISE_ATTESTATION_VENDOR_FACILITATED  = 1;
    public const uint WEBAUTHN_ENTERPRISE_ATTESTATION_PLATFORM_MANAGED    = 2;

    public const uint WEBAUTHN_LARGE_BLOB_SUPPORT_NONE                    = 0;
    public const uint WEBAUTHN_LARGE_BLOB_SUPPORT_REQUIRED                = 1;
    public const uint WEBAUTHN_LARGE_BLOB_SUPPORT_PREFERRED               = 2;

    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_1 = 1;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_2 = 2;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_3 = 3;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_4 = 4;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_5 = 5;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_6 = 6;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_7 = 7;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_8 = 8;
    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_9 = 9;

    public const uint WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_CURRENT_VERSION = WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_9;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS
    {
        public uint dwVersion;

        public uint dwTimeoutMilliseconds;
        public WEBAUTHN_CREDENTIALS CredentialList;
        public WEBAUTHN_EXTENSIONS Extensions;

        public /*DWORD*/ uint dwAuthenticatorAttachment;
        public int bRequireResidentKey;
        public /*DWORD*/ uint dwUserVerificationRequirement;
        public /*DWORD*/ uint dwAttestationConveyancePreference;
        public /*DWORD*/ uint dwFlags;

        public nint /*GUID* */   pCancellationId;
        public nint /*CredentialList* */ pExcludeCredentialList;
        public /*DWORD*/ uint dwEnterpriseAttestation;
        public /*DWORD*/ uint dwLargeBlobSupport;
        public int bPreferResidentKey;

        public int bBrowserInPrivateMode;

        public int bEnablePrf;

        public nint/*LinkedDevice*/ pLinkedDevice;

        public int cbJsonExt;
        public nint /*PBYTE*/ pbJsonExt;

        public nint /*HMAC_SECRET_SALT_VALUES*/ pPRFGlobalEval;

        public int cCredentialHints;
        public nint /*PZPCWSTR*/ ppwszCredentialHints;

        public int bThirdPartyPayment;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszRemoteWebOrigin;

        public int cbPublicKeyCredentialCreationOptionsJSON;
        public nint/*PBYTE*/ pbPublicKeyCredentialCreationOptionsJSON;

        public int cbAuthenticatorId;
        public nint/*PBYTE*/ pbAuthenticatorId;
    }

    public const uint WEBAUTHN_ATTESTATION_DECODE_NONE   = 0;
    public const uint WEBAUTHN_ATTESTATION_DECODE_COMMON = 1;

    public const string WEBAUTHN_ATTESTATION_VER_TPM_2_0 = "2.0";

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_X5C
    {
        public int cbData;
        public nint /*const PBYTE*/ pbData;
    }

    public const uint WEBAUTHN_COMMON_ATTESTATION_CURRENT_VERSION = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_COMMON_ATTESTATION
    {
        public uint dwVersion;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszAlg;
        public int lAlg;

        public int cbSignature;
        public nint /*PBYTE*/ pbSignature;

        public int cX5c;
        public nint /*WEBAUTHN_X5C**/ pX5c;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszVer;

        public int cbCertInfo;
        public nint /*PBYTE*/ pbCertInfo;

        public int cbPubArea;
        public nint /*PBYTE*/ pbPubArea;
    }

    public const string WEBAUTHN_ATTESTATION_TYPE_PACKED = "packed";
    public const string WEBAUTHN_ATTESTATION_TYPE_U2F = "fido-u2f";
    public const string WEBAUTHN_ATTESTATION_TYPE_TPM = "tpm";
    public const string WEBAUTHN_ATTESTATION_TYPE_NONE = "none";

    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_1 = 1;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_2 = 2;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_3 = 3;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_4 = 4;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_5 = 5;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_6 = 6;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_7 = 7;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_8 = 8;
    public const uint WEBAUTHN_CREDENTIAL_ATTESTATION_CURRENT_VERSION = WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_8;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIAL_ATTESTATION
    {
        public uint dwVersion;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszFormatType;

        public int cbAuthenticatorData;
        public nint /*PBYTE*/ pbAuthenticatorData;

        public int cbAttestation;
        public nint /*PBYTE*/ pbAttestation;

        public uint dwAttestationDecodeType;
        public nint /*PVOID*/ pvAttestationDecode;

        public int cbAttestationObject;
        public nint /*PBYTE*/ pbAttestationObject;

        public int cbCredentialId;
        public nint /*PBYTE*/ pbCredentialId;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_2

        public WEBAUTHN_EXTENSIONS Extensions;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_3
        public uint dwUsedTransport;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_4
        public int bEpAtt;
        public int bLargeBlobSupported;
        public int bResidentKey;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_5
        public int bPrfEnabled;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_6
        public int cbUnsignedExtensionOutputs;
        public nint /*PBYTE*/ pbUnsignedExtensionOutputs;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_7
        public nint /*HMAC_SECRET_SALT**/ pHmacSecret;

        // Available from WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_8
        public int bThirdPartyPayment;
        public int dwTransports;
        public int cbClientDataJSON;
        public nint /*PBYTE*/ pbClientDataJSON;
        public int cbRegistrationResponseJSON;
        public nint /*PBYTE*/ pbRegistrationResponseJSON;

    }


    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIAL_EX
    {
        public uint dwVersion;

        public int cbId;
        public nint /*PBYTE*/ pbId;

        [MarshalAs(UnmanagedType.LPWStr)] public string pwszCredentialType;

        public uint dwTransports;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CREDENTIAL_LIST
    {
        public uint cCredentials;
        public nint/*PWEBAUTHN_CREDENTIAL_EX**/ ppCredentials;
    }

    public const uint WEBAUTHN_CRED_LARGE_BLOB_OPERATION_NONE   = 0;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_OPERATION_GET    = 1;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_OPERATION_SET    = 2;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_OPERATION_DELETE = 3;

    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_NONE                  = 0;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_SUCCESS               = 1;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_NOT_SUPPORTED         = 2;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_INVALID_DATA          = 3;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_INVALID_PARAMETER     = 4;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_NOT_FOUND             = 5;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_MULTIPLE_CREDENTIALS  = 6;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_LACK_OF_SPACE         = 7;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_PLATFORM_ERROR        = 8;
    public const uint WEBAUTHN_CRED_LARGE_BLOB_STATUS_AUTHENTICATOR_ERROR   = 9;

    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_1 = 1;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_2 = 2;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_3 = 3;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_4 = 4;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_5 = 5;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_6 = 6;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_7 = 7;
    public const uint WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_CURRENT_VERSION = WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_7;

    public const uint WEBAUTHN_AUTHENTICATOR_HMAC_SECRET_VALUES_FLAG = 0x00100000;

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_HMAC_SECRET_SALT
    {
        public int cbFirst;
        public nint /*[size_is(cbFirst)] PBYTE*/ pbFirst;

        public int cbSecond;
        public nint /*[size_is(cbSecond)] PBYTE*/ pbSecond;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_CRED_WITH_HMAC_SECRET_SALT
    {
        public int    cbCredID;
        public nint /*[size_is(cbCredID)] const PBYTE*/   pbCredID;
        public nint /*[unique] const WEBAUTHN_HMAC_SECRET_SALT* */ pHmacSecretSalt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_HMAC_SECRET_SALT_VALUES
    {
        public nint /*[unique] const WEBAUTHN_HMAC_SECRET_SALT**/ pGlobalHmacSalt;
        public uint cCredWithHmacSecretSaltList;
        public nint /*[unique, size_is(cCredWithHmacSecretSaltList)] const WEBAUTHN_CRED_WITH_HMAC_SECRET_SALT* */ pCredWithHmacSecretSaltList;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS
    {
        public uint dwVersion;

        public uint dwTimeoutMilliseconds;
        public WEBAUTHN_CREDENTIALS CredentialList;
        public WEBAUTHN_EXTENSIONS Extensions;

        public uint dwAuthenticatorAttachment;
        public uint dwUserVerificationRequirement;
        public uint dwFlags;

        public nint/*PWSTR*/ pwszU2fAppId;
        public nint /*BOOL* */ pbU2fAppId;

        public nint /*GUID* */               pCancellationId;
        public nint /*CredentialList* */   pAllowCredentialList;

        public uint dwCredLargeBlobOperation;
        public int   cbCredLargeBlob;
        public nint  /*PBYTE*/ pbCredLargeBlob;

        public nint /*HMAC_SECRET_SALT_VALUES**/ pHmacSecretSaltValues;

        public int bBrowserInPrivateMode;

        public nint /*LinkedDevice**/ pLinkedDevice;

        public int bAutoFill;

        public int cbJsonExt;
        public nint /*PBYTE*/ pbJsonExt;
    }


    [StructLayout(LayoutKind.Sequential)]
    public struct WEBAUTHN_ASSERTION
    {
        public uint dwVersion;

        public int cbAuthenticatorData;
        public nint /*PBYTE*/ pbAuthenticatorData;

        public int cbSignature;
        public nint /*PBYTE*/ pbSignature;

        public WEBAUTHN_CREDENTIAL Credential;

        public int cbUserId;
        public nint /*PBYTE*/ pbUserId;

        public WEBAUTHN_EXTENSIONS Extensions;

        public int cbCredLargeBlob;
        public nint /*PBYTE*/ pbCredLargeBlob;
        public uint dwCredLargeBlobStatus;

        public nint/*const HMAC_SECRET_SALT*/ pHmacSecret;

        public uint dwUsedTransport;

        public int cbUnsignedExtensionOutputs;
        public nint /*PBYTE*/ pbUnsignedExtensionOutputs;
    }

    public const uint WEBAUTHN_ASSERTION_VERSION_1 = 1;
    public const uint WEBAUTHN_ASSERTION_VERSION_2 = 2;
    public const uint WEBAUTHN_ASSERTION_VERSION_3 = 3;
    public const uint WEBAUTHN_ASSERTION_VERSION_4 = 4;
    public const uint WEBAUTHN_ASSERTION_VERSION_5 = 5;
    public const uint WEBAUTHN_ASSERTION_CURRENT_VERSION = WEBAUTHN_ASSERTION_VERSION_5;

    public enum HRESULT : long
    {
        S_FALSE = 1L,                         // 0x00000001
        S_OK    = 0L,                         // 0x00000000

        E_CANCELLED        = 0x800704C7,         // 0x800704C7 , 2147943623
        E_INVALIDARG       = 0x80070057,         // 0x80070057 , 2147942487
        E_OUTOFMEMORY      = 0x8007000E,         // 0x8007000E , 2147942414
        NTE_USER_CANCELLED = (long)0x80090036,   // 0x80090036 , 2148073526
    }

    private const string _CONST_strErrorMsg_UnexpectedResponseDataFormat = "Unexpected security key response data format.";

    #endregion

    #endregion

    public class IChPublicKeyParams_ECDSA : IChPublicKeyParams
    {
        public required int    CoseCurveId { get; init; }

        public required byte[] x { get; init; }
        public required byte[] y { get; init; }
    }

    public class IChPublicKeyParams_RSA : IChPublicKeyParams
    {
        public required byte[] n { get; init; }
        public required byte[] e { get; init; }
    }

    public class IChPublicKeyParams_EDDSA : IChPublicKeyParams
    {
        public required int    CoseCurveId { get; init; }

        public required byte[] x { get; init; }
    }

    private class IChCosePublicKey
    {
        public int AlgorithmId
        {
            get { return m_iAlgorithmId; }
        }

        public void AddParam(int iKeyLabel, object objParam)
        {
            m_DIC_Params.Add(iKeyLabel, objParam);
        }

        private Dictionary<int, object> m_DIC_Params = new Dictionary<int, object>();

        private bool ExtractParam(CborReader cbor)
        {
            int iKeyLabel;
            switch (cbor.PeekState())
            {
                case CborReaderState.UnsignedInteger: // The next value is an unsigned integer.
                    switch(cbor.ReadUInt32())
                    {
                        case 1:
                            if (cbor.PeekState() == CborReaderState.UnsignedInteger && m_iKeyType == 0)
                            {
                                m_iKeyType = (int)cbor.ReadUInt32();
                                return true;
                            }

                            break;
                        case 3:
                            if (cbor.PeekState() == CborReaderState.NegativeInteger && m_iAlgorithmId == 0)
                            {
                                m_iAlgorithmId = cbor.ReadInt32();
                                return true;
                            }

                            break;

                    }
                    break;

                case CborReaderState.NegativeInteger: // The next value is a negative integer.
                    iKeyLabel = cbor.ReadInt32();
                    switch(cbor.PeekState())
                    {
                        case CborReaderState.UnsignedInteger:
                            m_DIC_Params.Add(iKeyLabel, cbor.ReadUInt32());
                            return true;

                        case CborReaderState.NegativeInteger:
                            m_DIC_Params.Add(iKeyLabel, cbor.ReadInt32());
                            return true;

                        case CborReaderState.ByteString: 
                            m_DIC_Params.Add(iKeyLabel, cbor.ReadByteString());
                            return true;
                            
                    }

                    // Unexpected format ...
                    m_DIC_Params.Add(iKeyLabel, null);
                    return true;

            }

            return false;
        }

        public int? GetParamAsInt(int iKeyLabel)
        {
            if (m_DIC_Params.TryGetValue(iKeyLabel, out var objParam))
            {
                if (objParam is int iValue)
                {
                    return iValue;
                }
                else if (objParam is uint uiValue)
                {
                    return (int)uiValue;
                }
            }

            return null;
        }

        public byte[]? GetParamAsByteArray(int iKeyLabel)
        {
            if (m_DIC_Params.TryGetValue(iKeyLabel, out var objParam))
            {
                if (objParam is byte[] ARR_BTValue)
                {
                    return ARR_BTValue;
                }
            }

            return null;
        }

        private bool VerifyParams()
        {
            if (m_iAlgorithmId == 0 || m_iKeyType == 0)
            {
                return false;
            }

            switch (m_iAlgorithmId)
            {
                case WEBAUTHN_COSE_ALGORITHM_ECDSA_P384_WITH_SHA384:
                    if (m_iKeyType != 2 || GetParamAsInt(-1) != 2)
                    {
                        return false;
                    }
                    break;

                case WEBAUTHN_COSE_ALGORITHM_ECDSA_P256_WITH_SHA256:
                    if (m_iKeyType != 2 || GetParamAsInt(-1) != 1)
                    {
                        return false;
                    }
                    break;

                case WEBAUTHN_COSE_ALGORITHM_RSASSA_PKCS1_V1_5_WITH_SHA256:
                    if (m_iKeyType != 3)
                    {
                        return false;
                    }
                    break;

                case WEBAUTHN_COSE_ALGORITHM_EDDSA:
                    if (m_iKeyType != 1 || GetParamAsInt(-1) != 6)
                    {
                        return false;
                    }
                    break;

            }

            return true;
        }

        private IChPublicKeyParams? PackPublicKey_ECDSA()
        {
            var iKeyCurveId = GetParamAsInt(-1);
            var x = GetParamAsByteArray(-2);
            var y = GetParamAsByteArray(-3);

            if (!iKeyCurveId.HasValue || x == null || y == null)
            {
                return null;
            }

            return new IChPublicKeyParams_ECDSA()
            {
                CoseAlgorithmId = m_iAlgorithmId,
                CoseCurveId = iKeyCurveId.Value,
                x = x,
                y = y
            };
        }

        private IChPublicKeyParams? PackPublicKey_RSA()
        {
            var n = GetParamAsByteArray(-1);
            var e = GetParamAsByteArray(-2);

            if (n == null || e == null)
            {
                return null;
            }

            return new IChPublicKeyParams_RSA()
            {
                CoseAlgorithmId = m_iAlgorithmId,
                n = n,
                e = e
            };
        }

        private IChPublicKeyParams? PackPublicKey_EDDSA()
        {
            var iKeyCurveId = GetParamAsInt(-1);
            var x = GetParamAsByteArray(-2);

            if (!iKeyCurveId.HasValue || x == null)
            {
                return null;
            }

            return new IChPublicKeyParams_EDDSA()
            {
                CoseAlgorithmId = m_iAlgorithmId,
                CoseCurveId = iKeyCurveId.Value,
                x = x
            };
        }

        private IChPublicKeyParams? PackPublicKeyParams()
        {
            if (VerifyParams())
            {
                switch (m_iAlgorithmId)
                {
                    case WEBAUTHN_COSE_ALGORITHM_ECDSA_P384_WITH_SHA384:
                    case WEBAUTHN_COSE_ALGORITHM_ECDSA_P256_WITH_SHA256:
                        return PackPublicKey_ECDSA();

                    case WEBAUTHN_COSE_ALGORITHM_RSASSA_PKCS1_V1_5_WITH_SHA256:
                        return PackPublicKey_RSA();

                    case WEBAUTHN_COSE_ALGORITHM_EDDSA:
                        return PackPublicKey_EDDSA();


                }
            }

            return null;
        }

        private int m_iKeyType = 0;
        private int m_iAlgorithmId = 0;

        public static IChPublicKeyParams? Decode(ReadOnlyMemory<byte>  ARR_btCosePublicKey)
        {
            /*
            Set of header parameters with the following key parameters used all COSE key types:
            ·  kty (1) identifies the key type,
            ·  alg (3) identifies the intended algorithm for which the key is to be used.
            */

            var cosePublicKey = new IChCosePublicKey();

            var cbor = new CborReader(ARR_btCosePublicKey);
            if (cbor.PeekState() == CborReaderState.StartMap)
            {
                int cElements = cbor.ReadStartMap().GetValueOrDefault();

                while (cElements > 0)
                {
                    var bExtractParam = cosePublicKey.ExtractParam(cbor);
                    if (!bExtractParam)
                    {
                        cbor.SkipValue();
                    }
                    cElements--;
                }

                // Read End of Map
                cbor.ReadEndMap();
            }

            return cosePublicKey.PackPublicKeyParams();
        }
    }

    #region : WebAuthN EnrollAPI declarations :

    public class IChEnrollResponse
    {
        public required uint                       CredentialAttestationVersion { get; init; }

        public required string                     RelyingPartyId               { get; init; }
        public required byte[]                     CredentialId                 { get; init; }

        public IChAuthenticatorData  AuthData    { get; private set; }
        public IChPrfSecret PrfSecret   { get; private set; }

        private void DecodeAttestationObject(byte[] ARR_btAttestationObjectInCbor)
        {
            var cbor = new CborReader(ARR_btAttestationObjectInCbor);
            int cAttestationObjectFields = cbor.ReadStartMap().GetValueOrDefault();
            while (cAttestationObjectFields-- > 0)
            {
                var strFieldName = cbor.ReadTextString();
                switch(strFieldName)
                {
                    case "fmt":
                        {
                            string strAttestationStatementFormat = cbor.ReadTextString();
                            switch(strAttestationStatementFormat)
                            {
                                case WEBAUTHN_ATTESTATION_TYPE_NONE:
                                case WEBAUTHN_ATTESTATION_TYPE_PACKED:
                                    continue;
                            }
                            throw new NotSupportedException($"Unsupported attestation object (fmt:{strAttestationStatementFormat})");
                        }

                    case "attStmt":
                        {
                            var cAttestationStatementFields = cbor.ReadStartMap().GetValueOrDefault();
                            while (cAttestationStatementFields-- > 0)
                            {
                                strFieldName = cbor.ReadTextString();

                                cbor.SkipValue();
                            }
                            cbor.ReadEndMap();
                        }
                        continue;

                    case "authData":
                        {
                            AuthData = IChAuthenticatorData.Decode(cbor.ReadByteString());
                        }
                        continue;
                }
            }
        }

        public static IChEnrollResponse? DecodeRawResponse(string strRelyingPartyId, nint ptrWebAuthNCredentialAttestation)
        {
            if (Marshal.PtrToStructure(ptrWebAuthNCredentialAttestation, typeof(WEBAUTHN_CREDENTIAL_ATTESTATION)) is not WEBAUTHN_CREDENTIAL_ATTESTATION webAuthNCredentialAttestation
                    ||
                webAuthNCredentialAttestation.cbAuthenticatorData <= 0
                    ||
                webAuthNCredentialAttestation.cbCredentialId <= 0
               )
            {
                return null;
            }

            try
            {
                var response = new IChEnrollResponse()
                {
                    CredentialAttestationVersion = webAuthNCredentialAttestation.dwVersion,
                    RelyingPartyId = strRelyingPartyId,
                    CredentialId = IChAllocHGlobal.Copy(webAuthNCredentialAttestation.pbCredentialId, webAuthNCredentialAttestation.cbCredentialId)
                };

                if (webAuthNCredentialAttestation.dwVersion >= WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_7
                                                            &&
                    webAuthNCredentialAttestation.pHmacSecret != nint.Zero
                    && Marshal.PtrToStructure(webAuthNCredentialAttestation.pHmacSecret, typeof(WEBAUTHN_HMAC_SECRET_SALT)) is WEBAUTHN_HMAC_SECRET_SALT hmacSecretSalt)
                {
                    response.PrfSecret = new IChPrfSecret(hmacSecretSalt);
                }

                response.DecodeAttestationObject(IChAllocHGlobal.Copy(webAuthNCredentialAttestation.pbAttestationObject, webAuthNCredentialAttestation.cbAttestationObject));

                if (response.AuthData != null)
                {
                    return response;
                }

            }
            catch(Exception ex)
            {
                if (ex is NotSupportedException) 
                {
                    throw;
                }

                throw new NotSupportedException(_CONST_strErrorMsg_UnexpectedResponseDataFormat);
            }

            return null;
        }
    }


    public class IChAttestedCredentialData
    {
        public required byte[] AAGUID { get; init; }
        public required byte[] CredentialId { get; init; }
        public required IChPublicKeyParams PublicKeyParams { get; init; }
    }

    public class IChAuthenticatorData
    {
        public byte Flags { get; private set; }
        public uint SignatureCounter { get; private set; }

        public IChAttestedCredentialData? AttestedCredentialData { get; private set; }

        public static IChAuthenticatorData Decode(byte[] ARR_btAuthData)
        {
            var authenticatorData = new IChAuthenticatorData();

            var reader = new IChBlobReader(ARR_btAuthData);
            reader.read_BYTES(32); // RP ID hash
            authenticatorData.Flags = reader.read_BYTE();
            authenticatorData.SignatureCounter = reader.read_UINT32();

            if ((authenticatorData.Flags & 0x40) != 0)
            {
                var ARR_btAAGUID = reader.read_BYTES(16);
                var wCredentialIdLength = reader.read_UINT16();
                var ARR_btCredentialId = reader.read_BYTES(wCredentialIdLength);
                var publicKeyParams = IChCosePublicKey.Decode(ARR_btAuthData.AsMemory(reader.ReadOffset));

                authenticatorData.AttestedCredentialData = new IChAttestedCredentialData()
                {
                    AAGUID = ARR_btAAGUID,
                    CredentialId = ARR_btCredentialId,
                    PublicKeyParams = publicKeyParams
                };
            }

            return authenticatorData;
        }
    }

    public class IChPublicKeyParams
    {
        public required int    CoseAlgorithmId { get; init; }
    }

    public class IChPrfSecret
    {
        public byte[] First  { get; private set; }
        public byte[] Second { get; private set; }

        public IChPrfSecret(byte[] ARR_btFirst, byte[]? ARR_btSecond = null)
        {
            First = ARR_btFirst;
            Second = ARR_btSecond ?? Array.Empty<byte>();
        }

        public IChPrfSecret(WEBAUTHN_HMAC_SECRET_SALT HmacSecretSalt)
        {
            First = (HmacSecretSalt.cbFirst > 0 ? IChAllocHGlobal.Copy(HmacSecretSalt.pbFirst, HmacSecretSalt.cbFirst) : Array.Empty<byte>());
            Second = (HmacSecretSalt.cbSecond > 0 ? IChAllocHGlobal.Copy(HmacSecretSalt.pbSecond, HmacSecretSalt.cbSecond) : Array.Empty<byte>());
        }
    }

    public class IChEnrollOptions
    {
        public required string RelyingPartyId { get; init; }
        public required string RelyingPartyDisplayName { get; init; }

        public required string UserId  { get; init; }
        public byte[] 			    UserRawId  { get; init; }
        public required string UserDisplayName { get; init; }

        public bool             RequireResidentKey { get; init; }
        public bool?            IsUserVerificationRequired { get; set; }

        public required int     CoseAlgorithmId { get; init; }

        public IChPrfSecret? PrfSecretSalt { get; private set; }

        public IChEnrollOptions(byte[]? ARR_btPrfSecretSaltFirst = null, byte[]? ARR_btPrfSecretSaltSecond = null)
        {
            if (ARR_btPrfSecretSaltFirst != null && ARR_btPrfSecretSaltFirst.Length > 0)
            {
                PrfSecretSalt = new IChPrfSecret(ARR_btPrfSecretSaltFirst, ARR_btPrfSecretSaltSecond);
            }
        }
    }

    public class PrfSecretException : NotSupportedException
    {
        public static readonly string NotSupportedMessage = "Windows Hello failed to generate a secure symmetric key required for this feature. You should be using Windows 11 25H2 or later, and if you are using an external security device to store your passphrase master key, make sure it supports WebAuthn PRF/HMAC-SECRET extension.";

        public override string Message
        {
            get
            { 
                return NotSupportedMessage;
            }
        }

        public static void ThrowIfNotSupported()
        {
            if (WebAuthNGetApiVersionNumber() < WEBAUTHN_API_VERSION_8)
            {
                throw new PrfSecretException();
            }
        }

        public static void ThrowIfNotSupported(IChPrfSecret prfSecretSalt)
        {
            if (WebAuthNGetApiVersionNumber() < (prfSecretSalt != null ? WEBAUTHN_API_VERSION_8 : WEBAUTHN_API_VERSION_1))
            {
                throw new PrfSecretException();
            }
        }

        public static void ThrowIfNull([System.Diagnostics.CodeAnalysis.NotNull] object objCheck)
        {
            if (objCheck == null)
            {
                throw new PrfSecretException();
            }
        }
    }

    private static IChEnrollResponse? DoEnroll(nint ptrParentWnd, IChEnrollOptions opts)
    {
        WEBAUTHN_RP_ENTITY_INFORMATION rp = new()
        {
            dwVersion = WEBAUTHN_RP_ENTITY_INFORMATION_CURRENT_VERSION,
            pwszId = opts.RelyingPartyId,
            pwszName = opts.RelyingPartyDisplayName
        };

        HRESULT hr;
        nint ptrWebAuthNCredentialAttestation;

        using (var allocHGlobal = new IChAllocHGlobal())
        {
            WEBAUTHN_USER_ENTITY_INFORMATION user = new()
            {
                dwVersion = WEBAUTHN_USER_ENTITY_INFORMATION_CURRENT_VERSION,
                pwszName = opts.UserId,
                pwszDisplayName = opts.UserDisplayName
            };

            // Random user.id if not specified
            if (opts.UserRawId == null || opts.UserRawId.Length <= 0)
            {
                user.cbId = WEBAUTHN_CTAP_ONE_HMAC_SECRET_LENGTH;
                user.pbId = allocHGlobal.RandomBytes(WEBAUTHN_CTAP_ONE_HMAC_SECRET_LENGTH);
            }
            else
            {
                user.cbId = opts.UserRawId.Length;
                user.pbId = allocHGlobal.Copy(opts.UserRawId);
            }

            WEBAUTHN_COSE_CREDENTIAL_PARAMETER[] ARR_WEBAUTHN_COSE_CREDENTIAL_PARAMETER =
            [
                new WEBAUTHN_COSE_CREDENTIAL_PARAMETER()
                {
                    dwVersion = WEBAUTHN_COSE_CREDENTIAL_PARAMETER_CURRENT_VERSION,
                    pwszCredentialType = WEBAUTHN_CREDENTIAL_TYPE_PUBLIC_KEY,
                    lAlg = opts.CoseAlgorithmId
                }
            ];

            WEBAUTHN_COSE_CREDENTIAL_PARAMETERS WEBAUTHN_COSE_CREDENTIAL_PARAMETERS = new()
            {
                cCredentialParameters = ARR_WEBAUTHN_COSE_CREDENTIAL_PARAMETER.Length,
                pCredentialParameters = allocHGlobal.StructureArrayToPtr(ARR_WEBAUTHN_COSE_CREDENTIAL_PARAMETER)
            };


            WEBAUTHN_CLIENT_DATA clientData = new()
            {
                dwVersion = WEBAUTHN_CLIENT_DATA_CURRENT_VERSION,
                cbClientDataJSON = WEBAUTHN_CTAP_ONE_HMAC_SECRET_LENGTH,
                pbClientDataJSON = allocHGlobal.RandomBytes(WEBAUTHN_CTAP_ONE_HMAC_SECRET_LENGTH),
                pwszHashAlgId = WEBAUTHN_HASH_ALGORITHM_SHA_256
            };

            WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS makeCredentialOptions = new()
            {
                dwVersion = WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_VERSION_8,
                dwTimeoutMilliseconds = _CONST_uMaxTimeoutMsec,
                CredentialList = new()
                {
                    cCredentials = 0,
                    pCredentials = 0
                },
                Extensions = new()
                {
                    cExtensions = 0,
                    pExtensions = 0
                },
                dwAuthenticatorAttachment = WEBAUTHN_AUTHENTICATOR_ATTACHMENT_ANY,
                bRequireResidentKey = opts.RequireResidentKey.ToWinBool(),
                dwAttestationConveyancePreference = WEBAUTHN_ATTESTATION_CONVEYANCE_PREFERENCE_ANY
            };

            if (opts.IsUserVerificationRequired != null)
            {
                if (opts.IsUserVerificationRequired == true)
                {
                    makeCredentialOptions.dwUserVerificationRequirement = WEBAUTHN_USER_VERIFICATION_REQUIREMENT_REQUIRED;
                }
                else
                {
                    makeCredentialOptions.dwUserVerificationRequirement = WEBAUTHN_USER_VERIFICATION_REQUIREMENT_DISCOURAGED;
                }
            }
            else
            {
                makeCredentialOptions.dwUserVerificationRequirement = WEBAUTHN_USER_VERIFICATION_REQUIREMENT_ANY;
            }

            if (opts.PrfSecretSalt != null)
            {
                var hmacSecretSalt = new WEBAUTHN_HMAC_SECRET_SALT()
                {
                    cbFirst = opts.PrfSecretSalt.First.Length,
                    pbFirst = allocHGlobal.Copy(opts.PrfSecretSalt.First),
                    cbSecond = opts.PrfSecretSalt.Second.Length,
                    pbSecond = (opts.PrfSecretSalt.Second.Length != 0 ? allocHGlobal.Copy(opts.PrfSecretSalt.Second) : 0)
                };
                makeCredentialOptions.pPRFGlobalEval = allocHGlobal.StructureToPtr(hmacSecretSalt);
                makeCredentialOptions.bEnablePrf = true.ToWinBool();
            }

            hr = WebAuthNAuthenticatorMakeCredential(ptrParentWnd,
                                                     ref   rp,
                                                     ref   user,
                                                     ref   WEBAUTHN_COSE_CREDENTIAL_PARAMETERS,
                                                     ref   clientData,
                                                     ref   makeCredentialOptions,
                                                     out   ptrWebAuthNCredentialAttestation);
        }

        if (hr == HRESULT.S_OK)
        {
            var enrollResponse = IChEnrollResponse.DecodeRawResponse(opts.RelyingPartyId, ptrWebAuthNCredentialAttestation);
            WebAuthNFreeCredentialAttestation(ptrWebAuthNCredentialAttestation);
            return enrollResponse;
        }

        if (hr != HRESULT.E_CANCELLED && hr != HRESULT.NTE_USER_CANCELLED)
        {
            throw new ArgumentException() { HResult = (int)hr };
        }

        return null;
    }


    public static Task<IChEnrollResponse?> EnrollAsync(Window winParent, IChEnrollOptions opts)
    {
        PrfSecretException.ThrowIfNotSupported(opts.PrfSecretSalt);

        var ptrParentWnd = winParent.Dispatcher.Invoke(() =>
        {
            return GetHWND(winParent);
        });

        return Task.Run(() =>
        {
            return DoEnroll(ptrParentWnd, opts);
        });
    }
    #endregion

    public static bool IsPrfSupported()
    {
        return (WebAuthNGetApiVersionNumber() >= WEBAUTHN_API_VERSION_8);
    }


    #region : WebAuthN SignAPI declarations :
    public class IChSignOptions
    {
        public required string RelyingPartyId { get; init; }
        public required byte[] SecureKeyHandle { get; init; }
        public required byte   KeyFlags { get; init; }

        public IChPrfSecret? PrfSecretSalt { get; private set; }

        public IChSignOptions(byte[]? ARR_btPrfSecretSaltFirst = null, byte[]? ARR_btPrfSecretSaltSecond = null)
        {
            if (ARR_btPrfSecretSaltFirst != null && ARR_btPrfSecretSaltFirst.Length > 0)
            {
                PrfSecretSalt = new IChPrfSecret(ARR_btPrfSecretSaltFirst, ARR_btPrfSecretSaltSecond);
            }
        }
    }

    public class IChSignResponse
    {
        public required uint                       AssertionVersion { get; init; }
        public required IChAuthenticatorData       AuthData         { get; init; }
        public required byte[]                     Signature        { get; init; }
        public required IChPrfSecret PrfSecret        { get; init; }
    }


    public static IChSignResponse? DoSign(nint ptrParentWnd, byte[] ARR_btCLientData, int iCLientDataOffset, int iCLientDataLength, IChSignOptions opts)
    {
        HRESULT hr;
        nint ptrWebAuthNAssertion;
        using (var allocHGlobal = new IChAllocHGlobal())
        {
            WEBAUTHN_CLIENT_DATA clientData = new()
            {
                dwVersion = WEBAUTHN_CLIENT_DATA_CURRENT_VERSION,
                cbClientDataJSON = iCLientDataLength,
                pbClientDataJSON = allocHGlobal.Copy(ARR_btCLientData, iCLientDataOffset, iCLientDataLength),
                pwszHashAlgId = WEBAUTHN_HASH_ALGORITHM_SHA_256
            };

            WEBAUTHN_CREDENTIAL[] ARR_WEBAUTHN_CREDENTIAL =
            [
                new WEBAUTHN_CREDENTIAL()
                {
                    dwVersion = WEBAUTHN_CREDENTIAL_CURRENT_VERSION,
                    cbId = opts.SecureKeyHandle.Length,
                    pbId = allocHGlobal.Copy(opts.SecureKeyHandle),
                    pwszCredentialType = WEBAUTHN_CREDENTIAL_TYPE_PUBLIC_KEY
                }
            ];

            WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS getAssertionOptions = new()
            {
                dwVersion = WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_VERSION_6,
                dwTimeoutMilliseconds = _CONST_uMaxTimeoutMsec,
                CredentialList = new()
                {
                    cCredentials = ARR_WEBAUTHN_CREDENTIAL.Length,
                    pCredentials = allocHGlobal.StructureArrayToPtr(ARR_WEBAUTHN_CREDENTIAL)
                },
                Extensions = new()
                {
                    cExtensions = 0,
                    pExtensions = 0
                },
                dwUserVerificationRequirement = WEBAUTHN_USER_VERIFICATION_REQUIREMENT_DISCOURAGED
            };

            if ((opts.KeyFlags & 0x04) != 0) // We want to have an User Interaction at least.
            {
                getAssertionOptions.dwUserVerificationRequirement = WEBAUTHN_USER_VERIFICATION_REQUIREMENT_REQUIRED;
            }

            if (opts.PrfSecretSalt != null)
            {
                var hmacSecretSalt = new WEBAUTHN_HMAC_SECRET_SALT()
                {
                    cbFirst = opts.PrfSecretSalt.First.Length,
                    pbFirst = allocHGlobal.Copy(opts.PrfSecretSalt.First),
                    cbSecond = opts.PrfSecretSalt.Second.Length,
                    pbSecond = (opts.PrfSecretSalt.Second.Length != 0 ? allocHGlobal.Copy(opts.PrfSecretSalt.Second) : 0)
                };

                var hmacSecretSaltValues = new WEBAUTHN_HMAC_SECRET_SALT_VALUES()
                {
                    pGlobalHmacSalt = allocHGlobal.StructureToPtr(hmacSecretSalt)
                };
                getAssertionOptions.pHmacSecretSaltValues = allocHGlobal.StructureToPtr(hmacSecretSaltValues);
            }
            

            hr = WebAuthNAuthenticatorGetAssertion(ptrParentWnd, opts.RelyingPartyId, ref clientData, ref getAssertionOptions, out ptrWebAuthNAssertion);
        }

        if (hr == HRESULT.S_OK)
        {
            uint       uiAssertionVersion = 0;
            byte[]? ARR_btAuthData = null;
            byte[]? ARR_btSignature = null;
            IChPrfSecret? hmacSecret = null;

            if (Marshal.PtrToStructure(ptrWebAuthNAssertion, typeof(WEBAUTHN_ASSERTION)) is WEBAUTHN_ASSERTION webAuthNAssertion)
            {
                uiAssertionVersion = webAuthNAssertion.dwVersion;

                if (webAuthNAssertion.cbAuthenticatorData > 0 && webAuthNAssertion.cbSignature > 0)
                {
                    ARR_btAuthData = IChAllocHGlobal.Copy(webAuthNAssertion.pbAuthenticatorData, webAuthNAssertion.cbAuthenticatorData);
                    ARR_btSignature = IChAllocHGlobal.Copy(webAuthNAssertion.pbSignature, webAuthNAssertion.cbSignature);
                }

                if (webAuthNAssertion.dwVersion >= WEBAUTHN_ASSERTION_VERSION_3
                                                        &&
                    webAuthNAssertion.pHmacSecret != nint.Zero
                    && Marshal.PtrToStructure(webAuthNAssertion.pHmacSecret, typeof(WEBAUTHN_HMAC_SECRET_SALT)) is WEBAUTHN_HMAC_SECRET_SALT hmacSecretSalt)
                {
                    hmacSecret = new IChPrfSecret(hmacSecretSalt);
                }
            }

            WebAuthNFreeAssertion(ptrWebAuthNAssertion);

            if (ARR_btAuthData != null && ARR_btSignature != null)
            {
                return new IChSignResponse()
                {
                    AssertionVersion = uiAssertionVersion,
                    AuthData = IChAuthenticatorData.Decode(ARR_btAuthData),
                    Signature = ARR_btSignature,
                    PrfSecret = hmacSecret
                };
            }
        }
        else if (hr != HRESULT.E_CANCELLED && hr != HRESULT.NTE_USER_CANCELLED)
        {
            throw new ArgumentException() { HResult = (int)hr };
        }

        return null;
    }



    public static Task<IChSignResponse?> SignAsync(Window? winParent, byte[] ARR_btData, int iDataOffset, int iDataSize, IChSignOptions opts)
    {
        PrfSecretException.ThrowIfNotSupported(opts.PrfSecretSalt);

        var ptrParentWnd = (winParent == null ? Win32Helper.GetForegroundWindow() : winParent.Dispatcher.Invoke(() =>
        {
            return GetHWND(winParent);
        }));

        return Task.Run(() =>
        {
            return DoSign(ptrParentWnd, ARR_btData, iDataOffset, iDataSize, opts);
        });
    }
    #endregion

    private static nint GetHWND(Window? winBase)
    {
        return new WindowInteropHelper(winBase).Handle;
    }


    public static byte[]? GetRandomBytes(int iReqSize)
    {
        return CryptographicBuffer.GenerateRandom((uint)iReqSize).ToArray();
    }

    public static bool DeleteFromWindowsSettings(byte[] ARR_btKeyHandle)
    {
        try
        {
            if (ARR_btKeyHandle?.Length > 0)
            {
                using (var allocHGlobal = new IChAllocHGlobal())
                {
                    return WebAuthNDeletePlatformCredential(ARR_btKeyHandle.Length, allocHGlobal.Copy(ARR_btKeyHandle)) == HRESULT.S_OK;
                }
            }
        }
        catch { }

        return false;
    }

    #region : Building signing blob :

    [Conditional("DEBUG")]
    private static void DumpBytes(string strCaption, byte[] ARR_btDump)
    {
#if DEBUG
        if ((ARR_btDump?.Length ?? 0) > 0)
        {
            Debug.WriteLine(strCaption + "::" + BitConverter.ToString(ARR_btDump, 0, ARR_btDump.Length));
        }
#endif
    }

    public static IChBlobWriter BuildSigningBlob(string strApplicationId, byte btSigFlags, UInt32 uSigCounter, byte[] ARR_btData, int iDataOffset, int iDataSize)
    {
        return BuildSigningBlob(ByteUtil.StringToAsciiByteArray(strApplicationId), btSigFlags, uSigCounter, ARR_btData, iDataOffset, iDataSize);
    }

    public static IChBlobWriter BuildSigningBlob(byte[] ARR_btApplicationId, byte btSigFlags, UInt32 uSigCounter, byte[] ARR_btData)
    {
        return BuildSigningBlob(ARR_btApplicationId, btSigFlags, uSigCounter, ARR_btData, 0, ARR_btData.Length);
    }

    public static IChBlobWriter BuildSigningBlob(byte[] ARR_btApplicationId, byte btSigFlags, UInt32 uSigCounter, byte[] ARR_btData, int iDataOffset, int iDataSize)
    {
        return BuildSigningBlob(ARR_btApplicationId, btSigFlags, uSigCounter, null, CryptoHelper.CalcHash_SHA256(ARR_btData, iDataOffset, iDataSize));
    }

    public static IChBlobWriter BuildSigningBlob(byte[] ARR_btApplicationId, byte btSigFlags, UInt32 uSigCounter, byte[]? ARR_btExtensions, byte[] ARR_btDataHashSha256)
    {
        var writer = new IChBlobWriter();
        writer.write_BYTES(CryptoHelper.CalcHash_SHA256(ARR_btApplicationId));
        writer.write_BYTE (btSigFlags);
        writer.write_UINT32(uSigCounter);
        if (ARR_btExtensions != null)
        {
            writer.write_BYTES(ARR_btExtensions);
        }
        writer.write_BYTES(ARR_btDataHashSha256);
        return writer;
    }
    #endregion

}
