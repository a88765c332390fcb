/*
 * Holds user-facing message text for trial mode, license activation, license-server replies and
 * Store subscription status. Most entries are compile-time constants; the trial limitation list
 * and the version-limit message are properties evaluated on each access.
 */
namespace Drabedex;

public static class LicenseMsgConst
{
	private const string _CONST_strTrialModeLimitations_ITEM_1 = @"You cannot start multiple instances of Drabedex.";
	private const string _CONST_strTrialModeLimitations_ITEM_2 = @"You will not be able to make new connections after Drabedex has been running for 24 hours; Drabedex itself or existing connections will not be forcefully closed.";

	public const string TrialModeLimitations_DESC = @"Drabedex is currently running in trial mode. Please fully evaluate the features of Drabedex before purchasing your license or subscription. In trial mode, Drabedex is fully functional and only has the following limitations.";
	/// <summary>
	/// Returns a new two-item array on every access, so a caller changing it does not affect other
	/// callers.
	/// </summary>
	public static string[] TrialModeLimitations => [_CONST_strTrialModeLimitations_ITEM_1, _CONST_strTrialModeLimitations_ITEM_2];

	public const string NoNewConnection = @"You cannot make new connections after running Drabedex for 24 hours in trial mode.";
	public const string NoMultiInstances = @"You cannot start multiple instances of Drabedex in trial mode.";

	private const string _CONST_FMT_strLicenseKey_ProductVersionTooHigh =
		"Your license key or activation code cannot be applied to Drabedex version {0} or higher. Please consider upgrading your license.";
	private const string _CONST_strRestartAppFmt =
		"Please restart Drabedex to have your new license key take full effect.";

	/// <summary>
	/// The placeholder is filled with the major version taken from the fixed "1.1.0" string by
	/// IChLicenseKey.ExtractMajorVersionNumber; LicenseKeyHelper shows this for server error 11.
	/// </summary>
	public static string LicenseKey_ProductVersionTooHigh => string.Format(_CONST_FMT_strLicenseKey_ProductVersionTooHigh, IChLicenseKey.ExtractMajorVersionNumber("1.1.0"));

	public const string LicenseActivation_InputDataMsg = @"Please enter the following information as shown on the order confirmation email you received after purchasing a license for Drabedex.";

	/// <summary>
	/// Strings written with \n carry line breaks for display; the verbatim strings here have none.
	/// </summary>
	public const string LicenseActivation_DataError = "License activation data error.\nPlease check the information you entered and make sure it's for Drabedex and you've accurately copied or typed in.";

	/// <summary>
	/// Used for every failure while contacting the server or reading its reply, not only lost
	/// connectivity.
	/// </summary>
	public const string LicenseServer_NoInternet = "Failed to download a license key for this device.\nPlease make sure the Internet connection is working properly.";

	/// <summary>
	/// Used for any unparsable server reply and for server error codes other than 10 and 11.
	/// </summary>
	public const string LicenseServer_UnexpectedServerResponse = "Unexpected server response.\nPlease try again later or contact support@vendor.example for assistance.";

	public const string LicenseServer_NoLicenseAvailable = @"You've reached the device limit that is set for your license activation code. If you want to activate Drabedex on this device, please purchase additional licenses.";

	/// <summary>
	/// Thrown by LoadLicenseKey when a stored blob fails verification.
	/// </summary>
	public const string LicenseKey_DataCorrupted = "Stored license key is invalid or corrupted.\nPlease apply your license activation code again.";

	/// <summary>
	/// Both success messages append the restart sentence by constant concatenation at compile time.
	/// </summary>
	public const string LicenseKey_DownloadedSuccessfully = "Your license key was successfully downloaded and stored.\n" + _CONST_strRestartAppFmt;

	public const string LicenseKey_SavedSuccessfully = "Your license key was successfully stored.\n" + _CONST_strRestartAppFmt;

	public const string SubscriptionStatus_StoreError = "This version of Drabedex requires the Internet for connecting to Microsoft Store and verifying your Drabedex subscription status.\n\nPlease try running Drabedex again later when you have a stable Internet connection and make sure you have installed Drabedex via Microsoft Store app.";

	public const string SubscriptionStatus_NoEntitlement = @"You do not seem to have an entitlement to use this app. Please check with your system administrator.";
}
