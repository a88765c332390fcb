using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
    // A private key file in OpenSSH's format, as ssh-keygen reads and writes it: "openssh-key-v1" in base64 between
    // BEGIN/END lines; the private section either plain ("none") or under a passphrase (bcrypt-pbkdf key, aes256-ctr).
    //
    //   "openssh-key-v1\0", string cipher, string kdf, string kdf options (string salt, uint32 rounds), uint32 key count (1),
    //   string public-key blob, string private section:
    //       uint32 check, uint32 check (equal: the passphrase was right), private-key blob, string comment, padding 1, 2, 3...
    public class IChPrivateKeyFile : IDisposable
    {
        private const string _CONST_strBeginLine = "-----BEGIN OPENSSH PRIVATE KEY-----";
        private const string _CONST_strEndLine = "-----END OPENSSH PRIVATE KEY-----";
        private static readonly byte[] _CONST_ARR_btAuthMagic = "openssh-key-v1\0"u8.ToArray();

        private const string _CONST_strNone = "none";
        private const string _CONST_strCipher_AES256_CTR = "aes256-ctr";
        private const string _CONST_strKdf_BCRYPT = "bcrypt";
        private const int _CONST_iKdfSaltSize = 16;
        private const int _CONST_iKdfRounds = 16;
        private const int _CONST_iAesKeySize = 32;
        private const int _CONST_iAesBlockSize = 16;
        private const int _CONST_iPlainBlockSize = 8;
        private const int _CONST_iLineWidth = 70;

        private IChPublicKeyAlgorithm m_KEY;
        private string m_strComment;

        internal IChPublicKeyAlgorithm Algorithm => m_KEY;

        public bool IsValid => (m_KEY != null) && (m_KEY.KeySizeInBits > 0);

        public virtual int KeySizeInBits => m_KEY?.KeySizeInBits ?? 0;

        public virtual string SSHKeyIdent => IsValid ? m_KEY.GetSSHKeyIdent() : string.Empty;

        protected IChPrivateKeyFile(IChPublicKeyAlgorithm KEY, string strComment)
        {
            m_KEY = KEY;
            m_strComment = strComment ?? string.Empty;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            m_KEY?.Dispose();
            m_KEY = null;
        }

        public virtual byte[] GetPublicKeyBlob()
        {
            return m_KEY?.SerializePublicKey();
        }

        // The WebAuthn credential id of a security key (to remove its passkey), else empty.
        public byte[] GetWindowsHelloKeyHandle()
        {
            switch (m_KEY)
            {
                case IChPublicKeyAlgorithm_ECDSA_SK KEY_ecdsa_sk: return KEY_ecdsa_sk.KeyHandle;
                case IChPublicKeyAlgorithm_Ed25519_SK KEY_ed25519_sk: return KEY_ed25519_sk.KeyHandle;
                default: return Array.Empty<byte>();
            }
        }

        // The signature blob in SSH's format, or null when signing failed or was cancelled.
        public virtual Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            return (m_KEY != null) ? m_KEY.SignDataAsync(UIOwnerWindow, ARR_btData, iDataOffset, iDataSize, objArgs) : Task.FromResult<byte[]>(null);
        }

        // A new key of the given kind; IsValid is false if generation failed or was cancelled; null for an unknown kind.
        public static async Task<IChPrivateKeyFile> CreateAsync(Window UIOwnerWindow, IChPublicKeyAlgorithm.EnumType enKeyType, int iKeySizeInBits, object objParams)
        {
            IChPublicKeyAlgorithm KEY = IChPublicKeyAlgorithm.Create(enKeyType);

            if (KEY == null)
            {
                return null;
            }

            await KEY.GeneratePrivateKeyAsync(UIOwnerWindow, iKeySizeInBits, objParams);
            return new IChPrivateKeyFile(KEY, string.Empty);
        }

        // Calls OnPrivateKeyFileName(file name, State) for each file of the folder that has a public key file beside it
        // ("<name>.pub"); stops when it returns false.
        public static void GetPrivateKeyFiles<T>(string strAbsFolderPath, Func<string, T, bool> OnPrivateKeyFileName, T State)
        {
            foreach (string strAbsFilePath in Directory.EnumerateFiles(strAbsFolderPath))
            {
                if (!strAbsFilePath.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) && File.Exists(strAbsFilePath + ".pub"))
                {
                    if (!OnPrivateKeyFileName(Path.GetFileName(strAbsFilePath), State))
                    {
                        break;
                    }
                }
            }
        }

        #region Loading

        public static IChPrivateKeyFile Load(string strAbsFilePath)
        {
            return Load(strAbsFilePath, null);
        }

        public static Task<IChPrivateKeyFile> LoadAsync(string strAbsFilePath, string strPassphrase)
        {
            return Task.Run(() => Load(strAbsFilePath, strPassphrase));
        }

        // Null when the key cannot be unlocked (wrong or missing passphrase) or its contents are damaged;
        // NotSupportedException when the file is not an OpenSSH private key or uses a cipher or KDF not handled here.
        public static IChPrivateKeyFile Load(string strAbsFilePath, string strPassphrase)
        {
            byte[] ARR_btPrivateSection = ReadPrivateSection(strAbsFilePath, strPassphrase, out byte[] ARR_btPublicKeyBlob);

            if (ARR_btPrivateSection == null)
            {
                return null;
            }

            IChPublicKeyAlgorithm KEY = null;
            try
            {
                using MemoryStream STREAM = new MemoryStream(ARR_btPrivateSection);

                if (IChBlobReader.read_UINT32(STREAM) != IChBlobReader.read_UINT32(STREAM))
                {
                    return null; // wrong passphrase
                }

                IChPublicKeyAlgorithm.EnumType? enKeyType = IChPublicKeyAlgorithm.KeyTypeFromSSHKeyIdent(IChBlobReader.peek_STRING_ASCII(STREAM));
                KEY = (enKeyType != null) ? IChPublicKeyAlgorithm.Create(enKeyType.Value) : null;

                if (KEY != null && KEY.Load_OpenSSHv1(STREAM))
                {
                    string strComment = IChBlobReader.read_STRING_UTF8(STREAM);

                    // The padding is 1, 2, 3...; the public key of the private section is the one of the file.
                    for (int i = 1; STREAM.Position < STREAM.Length; i++)
                    {
                        if (STREAM.ReadByte() != i)
                        {
                            throw new InvalidDataException();
                        }
                    }

                    if (ByteUtil.IsEqual(KEY.SerializePublicKey(), ARR_btPublicKeyBlob))
                    {
                        IChPrivateKeyFile PrivateKeyFile = new IChPrivateKeyFile(KEY, strComment);
                        KEY = null;
                        return PrivateKeyFile;
                    }
                }
            }
            catch (Exception)
            {
                // damaged contents
            }
            finally
            {
                KEY?.Dispose();
            }

            return null;
        }

        // The Windows Hello key id of a plain private key file that holds a Windows Hello key, else null.
        internal static string PeekWindowsHelloKeyId(string strAbsFilePath)
        {
            try
            {
                byte[] ARR_btPrivateSection = ReadPrivateSection(strAbsFilePath, null, out _);
                if (ARR_btPrivateSection != null)
                {
                    using MemoryStream STREAM = new MemoryStream(ARR_btPrivateSection, 8, ARR_btPrivateSection.Length - 8);
                    return IChPublicKeyAlgorithm_RSA_WH.DeserializePrivateKeyBlob_OpenSSHv1(STREAM)?.WindowsHelloKeyId;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        // The private section (decrypted), or null if it is encrypted and no passphrase was given or it does not decrypt.
        private static byte[] ReadPrivateSection(string strAbsFilePath, string strPassphrase, out byte[] ARR_btPublicKeyBlob)
        {
            string strText = File.ReadAllText(strAbsFilePath);
            int iBegin = strText.IndexOf(_CONST_strBeginLine, StringComparison.Ordinal);
            int iEnd = (iBegin >= 0) ? strText.IndexOf(_CONST_strEndLine, iBegin, StringComparison.Ordinal) : -1;
            byte[] ARR_btFile;

            try
            {
                ARR_btFile = (iEnd >= 0) ? Convert.FromBase64String(strText[(iBegin + _CONST_strBeginLine.Length)..iEnd]) : null;
            }
            catch (FormatException)
            {
                ARR_btFile = null;
            }

            if (ARR_btFile == null || !ARR_btFile.AsSpan().StartsWith(_CONST_ARR_btAuthMagic))
            {
                throw new NotSupportedException($"'{Path.GetFileName(strAbsFilePath)}' is not a private key file in OpenSSH format.");
            }

            IChBlobReader reader = new IChBlobReader(ARR_btFile);
            reader.Skip(_CONST_ARR_btAuthMagic.Length);

            string strCipher = ByteUtil.ByteArrayToAsciiString(reader.read_STRING());
            string strKdf = ByteUtil.ByteArrayToAsciiString(reader.read_STRING());
            IChBlobReader KdfOptions = new IChBlobReader(reader.read_STRING());
            uint uKeyCount = reader.read_UINT32();

            ARR_btPublicKeyBlob = reader.read_STRING();
            byte[] ARR_btPrivateSection = reader.read_STRING();

            if (uKeyCount != 1)
            {
                throw new NotSupportedException($"'{Path.GetFileName(strAbsFilePath)}' holds {uKeyCount} keys; one key per file is supported.");
            }

            if (strCipher == _CONST_strNone && strKdf == _CONST_strNone)
            {
                return (ARR_btPrivateSection.Length % _CONST_iPlainBlockSize == 0) ? ARR_btPrivateSection : null;
            }

            if (strCipher != _CONST_strCipher_AES256_CTR || strKdf != _CONST_strKdf_BCRYPT)
            {
                throw new NotSupportedException($"'{Path.GetFileName(strAbsFilePath)}' is encrypted with {strCipher} ({strKdf}); only {_CONST_strCipher_AES256_CTR} (bcrypt) is supported.");
            }

            byte[] ARR_btSalt = KdfOptions.read_STRING();
            int iRounds = (int)Math.Min(KdfOptions.read_UINT32(), int.MaxValue);

            if (string.IsNullOrEmpty(strPassphrase) || ARR_btSalt.Length == 0 || iRounds < 1 || ARR_btPrivateSection.Length % _CONST_iAesBlockSize != 0)
            {
                return null;
            }

            Aes256Ctr(IChBcryptPbkdf.DeriveKey(Encoding.UTF8.GetBytes(strPassphrase), ARR_btSalt, iRounds, _CONST_iAesKeySize + _CONST_iAesBlockSize), ARR_btPrivateSection);
            return ARR_btPrivateSection;
        }

        // AES-256 in counter mode, in place: key and initial counter block taken from ARR_btKeyAndIV (32 + 16 bytes).
        private static void Aes256Ctr(byte[] ARR_btKeyAndIV, byte[] ARR_btData)
        {
            using Aes aes = Aes.Create();
            aes.Key = ARR_btKeyAndIV[.._CONST_iAesKeySize];

            byte[] ARR_btCounter = ARR_btKeyAndIV[_CONST_iAesKeySize..(_CONST_iAesKeySize + _CONST_iAesBlockSize)];
            byte[] ARR_btKeyStream = new byte[_CONST_iAesBlockSize];

            for (int iOffset = 0; iOffset < ARR_btData.Length; iOffset += _CONST_iAesBlockSize)
            {
                aes.EncryptEcb(ARR_btCounter, ARR_btKeyStream, PaddingMode.None);
                for (int i = 0; i < _CONST_iAesBlockSize && iOffset + i < ARR_btData.Length; i++)
                {
                    ARR_btData[iOffset + i] ^= ARR_btKeyStream[i];
                }
                for (int i = _CONST_iAesBlockSize - 1; i >= 0 && ++ARR_btCounter[i] == 0; i--)
                {
                }
            }
        }

        #endregion

        #region Saving

        // An empty passphrase saves the key unencrypted. bFailIfExists: an existing file is not replaced (IOException).
        public void SaveToFile_PRIVATE(string strAbsFilePath, string strPassphrase, bool bFailIfExists)
        {
            byte[] ARR_btPublicKeyBlob = GetPublicKeyBlob();
            byte[] ARR_btPrivateKeyBlob = m_KEY?.SerializePrivateKey();

            if (ARR_btPublicKeyBlob == null || ARR_btPrivateKeyBlob == null)
            {
                throw new InvalidOperationException("There is no key to save.");
            }

            bool bEncrypt = !string.IsNullOrEmpty(strPassphrase);
            uint uCheck = CryptoHelper.GetRandomUInt32();

            IChBlobWriter PrivateSection = new IChBlobWriter();
            PrivateSection.write_UINT32(uCheck);
            PrivateSection.write_UINT32(uCheck);
            PrivateSection.write_BYTES(ARR_btPrivateKeyBlob);
            PrivateSection.write_STRING_UTF8(m_strComment);
            PrivateSection.write_ALIGN(bEncrypt ? _CONST_iAesBlockSize : _CONST_iPlainBlockSize, (ARR_btPad, iOffset, iSize) =>
            {
                for (int i = 0; i < iSize; i++)
                {
                    ARR_btPad[iOffset + i] = (byte)(i + 1);
                }
            });
            byte[] ARR_btPrivateSection = PrivateSection.Detach();

            IChBlobWriter KdfOptions = new IChBlobWriter();
            if (bEncrypt)
            {
                byte[] ARR_btSalt = CryptoHelper.GetRandomBytes(_CONST_iKdfSaltSize);
                KdfOptions.write_STRING(ARR_btSalt);
                KdfOptions.write_UINT32(_CONST_iKdfRounds);
                Aes256Ctr(IChBcryptPbkdf.DeriveKey(Encoding.UTF8.GetBytes(strPassphrase), ARR_btSalt, _CONST_iKdfRounds, _CONST_iAesKeySize + _CONST_iAesBlockSize), ARR_btPrivateSection);
            }

            IChBlobWriter writer = new IChBlobWriter();
            writer.write_BYTES(_CONST_ARR_btAuthMagic);
            writer.write_STRING_ASCII(bEncrypt ? _CONST_strCipher_AES256_CTR : _CONST_strNone);
            writer.write_STRING_ASCII(bEncrypt ? _CONST_strKdf_BCRYPT : _CONST_strNone);
            writer.write_STRING(KdfOptions.Detach());
            writer.write_UINT32(1);
            writer.write_STRING(ARR_btPublicKeyBlob);
            writer.write_STRING(ARR_btPrivateSection);

            string strBase64 = Convert.ToBase64String(writer.Detach());
            StringBuilder sbText = new StringBuilder(_CONST_strBeginLine).Append('\n');
            for (int i = 0; i < strBase64.Length; i += _CONST_iLineWidth)
            {
                sbText.Append(strBase64, i, Math.Min(_CONST_iLineWidth, strBase64.Length - i)).Append('\n');
            }
            sbText.Append(_CONST_strEndLine).Append('\n');

            // Readable by its owner only, as ssh-keygen leaves it (OpenSSH refuses private keys others can read).
            FileStreamOptions OPTIONS = new FileStreamOptions() { Mode = bFailIfExists ? FileMode.CreateNew : FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                OPTIONS.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            using (StreamWriter FILE = new StreamWriter(strAbsFilePath, new UTF8Encoding(false), OPTIONS))
            {
                FILE.Write(sbText.ToString());
            }
        }

        public void SaveToFile_PUBLIC(string strAbsFilePath, string strComment)
        {
            IChPublicKeyFile PublicKeyFile = IChPublicKeyFile.Create(GetPublicKeyBlob() ?? Array.Empty<byte>(), strComment) ?? throw new InvalidOperationException("There is no key to save.");
            PublicKeyFile.SaveToFile(strAbsFilePath);
        }

        #endregion
    }
}
