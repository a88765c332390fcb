/*
 * Loads an SSH private key together with its public key, stored beside it with ".pub" appended. A
 * given passphrase is tried first without prompting; after that a passphrase pane, which shows the
 * public key blob, keeps asking until a load succeeds or the user cancels. Both public entry
 * points delegate to DoLoadKeyAsync_PRIVATE and differ in the passphrase they start with and in
 * whether the first failure is reported.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets.SSH2;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Drabedex
{
    internal class IChPrivateKeyFilePair
    {
        public IChPrivateKeyFile PrivateKey { get; private set; }
        public IChPublicKeyFile PublicKey { get; private set; }

        public IChPrivateKeyFilePair(IChPrivateKeyFile PrivateKey, IChPublicKeyFile PublicKey)
        {
            this.PrivateKey = PrivateKey;
            this.PublicKey = PublicKey;
        }

        /// <summary>
        /// A missing public key file throws FileNotFoundException instead of returning null.
        /// </summary>
        static IChPublicKeyFile LoadKey_PUBLIC(string strAbsFilePath)
        {
            if (File.Exists(strAbsFilePath))
                return IChPublicKeyFile.Load(strAbsFilePath);
            else
                throw new FileNotFoundException(null, strAbsFilePath);
        }

        public static async Task<IChPrivateKeyFilePair> DoLoadKeyAsync_PRIVATE(System.Windows.Controls.Grid gridLayoutRoot, string strAbsFilePath, string strPassphrase, bool bShowPassphraseFirstError)
        {
            string strFileName = SharedUtil.GetLastPathItem(strAbsFilePath);

            // Try to load it WITHOUT user interactive first
            IChPrivateKeyFile KEY_priv = null;
            // The public key is loaded before any private key attempt, so a missing ".pub" file
            // throws before the user is prompted; the pane also needs its blob.
            IChPublicKeyFile KEY_pub = LoadKey_PUBLIC(strAbsFilePath + ".pub");
            // A null passphrase skips the silent attempt and goes straight to the prompt.
            if (strPassphrase != null)
            {
                KEY_priv = await IChPrivateKeyFile.LoadAsync(strAbsFilePath, strPassphrase);
                if (KEY_priv != null)
                    return new IChPrivateKeyFilePair(KEY_priv, KEY_pub);

                if (bShowPassphraseFirstError)
                {
                    await ChInlineMsgBox.ShowAsync(gridLayoutRoot, "Loading the selected private key failed. Please make sure you have entered its passphrase correctly.", strFileName, System.Windows.MessageBoxImage.Information);
                }
            }

            // Start user interactive
            Controls.ChPrivateKeyPassphrasePane DLG_PassphrasePane = new Controls.ChPrivateKeyPassphrasePane(KEY_pub.GetAsBlob());
            while (KEY_priv == null)
            {
                strPassphrase = await DLG_PassphrasePane.ShowAsync(gridLayoutRoot, strFileName);
                // A null passphrase from the pane means the user cancelled, which ends the loop
                // and returns null.
                if (strPassphrase == null)
                    break;

                KEY_priv = await IChPrivateKeyFile.LoadAsync(strAbsFilePath, strPassphrase);
                if (KEY_priv == null)
                {
                    await ChInlineMsgBox.ShowAsync(gridLayoutRoot, "Loading the selected private key failed. Please make sure you have entered its passphrase correctly.", strFileName, System.Windows.MessageBoxImage.Information);
                    continue;
                }
                else
                    return new IChPrivateKeyFilePair(KEY_priv, KEY_pub);
            }

            return null;
        }

        /// <summary>
        /// Reports a failed first attempt to the user and returns only the private key, or null on
        /// cancel.
        /// </summary>
        public static async Task<IChPrivateKeyFile> LoadKeyAsync_PRIVATE(System.Windows.Controls.Grid gridLayoutRoot, string strAbsFilePath, string strPassphrase)
        {
            return (await DoLoadKeyAsync_PRIVATE(gridLayoutRoot, strAbsFilePath, strPassphrase, true))?.PrivateKey;
        }

        /// <summary>
        /// Tries an empty passphrase first without reporting its failure, so a key that loads with
        /// an empty passphrase needs no prompt.
        /// </summary>
        public static Task<IChPrivateKeyFilePair> LoadAsync(System.Windows.Controls.Grid gridLayoutRoot, string strAbsFolderPath, string strPrivateKeyFileName)
        {
            return DoLoadKeyAsync_PRIVATE(gridLayoutRoot, System.IO.Path.Combine(strAbsFolderPath, strPrivateKeyFileName), string.Empty, false);
        }
    }
}
