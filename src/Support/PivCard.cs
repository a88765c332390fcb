// Stand-in for the PIV smart-card interface (card readers through WinSCard, the card's keys at references 9A and 9E):
// no card reader can be reached here, so every question is answered "no card present" (no public key found, nothing
// signed). The key-reference names are real.
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace ValvoVia.Security.SmartCards;

public static class PivCard
{
    public const byte BT_KEYREFID_AUTH = 0x9A;      // PIV Authentication
    public const byte BT_KEYREFID_CARDAUTH = 0x9E;  // Card Authentication

    private const string _CONST_strReservedFileNameFmt = "<PIV {0:X2}>";

    // A PIN prompt: the key it is for, and the PIN entered (null: none).
    public class IChPinPromptArgs
    {
        public byte KeyRefId { get; init; }
        public string Pin { get; set; }
    }

    private static string KeyRefId_ToName(byte btKeyRefId)
    {
        switch (btKeyRefId)
        {
            case BT_KEYREFID_AUTH: return "Authentication";
            case BT_KEYREFID_CARDAUTH: return "Card Authentication";
            default: return null;
        }
    }

    // The name that stands for a card key where a private key file name goes (login agent, session settings).
    public static string KeyRefId_ToReservedFileName(byte btKeyRefId)
    {
        return string.Format(_CONST_strReservedFileNameFmt, btKeyRefId);
    }

    public static bool KeyRefId_FromReservedFileName(string strFileName, out byte btKeyRefId)
    {
        foreach (byte btCheck in new[] { BT_KEYREFID_AUTH, BT_KEYREFID_CARDAUTH })
        {
            if (strFileName == KeyRefId_ToReservedFileName(btCheck))
            {
                btKeyRefId = btCheck;
                return true;
            }
        }

        btKeyRefId = 0;
        return false;
    }

    public static string KeyRefId_ToPublicKeyComment(byte btKeyRefId)
    {
        return $"PIV {btKeyRefId:X2} ({KeyRefId_ToName(btKeyRefId) ?? "unknown"})";
    }

    // The public-key blob of the card key; empty: no card (or no key there).
    public static Task<byte[]> OpenSSH_GetPublicKeyBlobAsync(byte btKeyRefId)
    {
        return Task.FromResult(Array.Empty<byte>());
    }

    // The public key as an OpenSSH public key line; empty: no card (or no key there).
    public static async Task<string> OpenSSH_GetPublicKeyTextAsync(byte btKeyRefId)
    {
        byte[] ARR_btPublicKeyBlob = await OpenSSH_GetPublicKeyBlobAsync(btKeyRefId);
        return Sockets.SSH2.IChPublicKeyFile.Create(ARR_btPublicKeyBlob, KeyRefId_ToPublicKeyComment(btKeyRefId))?.GetAsFileContent().TrimEnd() ?? string.Empty;
    }

    // The card's signature blob (SSH format); null: no card, or the PIN was not given.
    public static Task<byte[]> SignDataAsync(byte btKeyRefId, byte[] ARR_btData, int iDataOffset, int iDataSize, Func<object, Task<string>> GetPinAsync)
    {
        return Task.FromResult<byte[]>(null);
    }
}

// The card questions with a pane to show prompts in (insert the card, enter the PIN).
public static class PivCardHelper
{
    public static Task<byte[]> OpenSSH_GetPublicKeyBlobAsync(Grid LayoutRootGrid, byte btKeyRefId)
    {
        return PivCard.OpenSSH_GetPublicKeyBlobAsync(btKeyRefId);
    }

    public static Task<string> OpenSSH_GetPublicKeyTextAsync(Grid LayoutRootGrid, byte btKeyRefId)
    {
        return PivCard.OpenSSH_GetPublicKeyTextAsync(btKeyRefId);
    }

    // The PIN, or null: no card to ask one for.
    public static Task<string> GetPinOrWaitAsync(Grid LayoutRootGrid, PivCard.IChPinPromptArgs PinPromptArgs)
    {
        return Task.FromResult<string>(null);
    }
}
