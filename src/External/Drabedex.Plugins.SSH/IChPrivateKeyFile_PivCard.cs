using System;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Security.SmartCards;
using ValvoVia.Terminal.Session;

namespace ValvoVia.Sockets.SSH2
{
    // A private key that stays on a PIV smart card (key reference 9A or 9E): signing is asked of the card, with a PIN
    // prompt through the given callback.
    public class IChPrivateKeyFile_PivCard : IChPrivateKeyFile
    {
        private readonly byte m_btKeyRefId;
        private readonly Func<object, Task<string>> m_FUNC_GetUserInputAsync;

        public IChPublicKeyFile PublicKeyFile { get; private set; }

        public string ReservedFileName => PivCard.KeyRefId_ToReservedFileName(m_btKeyRefId);

        public override int KeySizeInBits => PublicKeyFile?.KeySizeInBits ?? 0;

        public override string SSHKeyIdent => PublicKeyFile?.SSHKeyIdent ?? string.Empty;

        public IChPrivateKeyFile_PivCard(byte btKeyRefId, IChPublicKeyFile PublicKeyFile, Func<object, Task<string>> GetUserInputAsync)
            : base(null, PublicKeyFile?.Comment)
        {
            m_btKeyRefId = btKeyRefId;
            m_FUNC_GetUserInputAsync = GetUserInputAsync;
            this.PublicKeyFile = PublicKeyFile;
        }

        // The card key whose public key is the given blob, or null when no card holds it.
        public static IChPrivateKeyFile_PivCard Create(byte[] ARR_btPublicKeyBlob, UserInputAsyncCallback UserInputAsyncFunc)
        {
            foreach (byte btKeyRefId in new[] { PivCard.BT_KEYREFID_AUTH, PivCard.BT_KEYREFID_CARDAUTH })
            {
                if (ByteUtil.IsEqual(PivCard.OpenSSH_GetPublicKeyBlobAsync(btKeyRefId).GetAwaiter().GetResult(), ARR_btPublicKeyBlob))
                {
                    // The PIN comes back in the prompt's arguments.
                    return new IChPrivateKeyFile_PivCard(btKeyRefId, IChPublicKeyFile.Create(ARR_btPublicKeyBlob, PivCard.KeyRefId_ToPublicKeyComment(btKeyRefId)), async objArgs =>
                    {
                        await (UserInputAsyncFunc?.Invoke(objArgs) ?? Task.CompletedTask);
                        return (objArgs as PivCard.IChPinPromptArgs)?.Pin;
                    });
                }
            }

            return null;
        }

        public override byte[] GetPublicKeyBlob()
        {
            return PublicKeyFile?.GetAsBlob();
        }

        public override Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            return PivCard.SignDataAsync(m_btKeyRefId, ARR_btData, iDataOffset, iDataSize, m_FUNC_GetUserInputAsync);
        }
    }
}
