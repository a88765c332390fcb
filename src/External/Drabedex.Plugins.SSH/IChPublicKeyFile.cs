using System;
using System.IO;
using System.Numerics;
using System.Text;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
    // A public key file in OpenSSH's one-line format, "<key type> <base64 public-key blob> [comment]", as ssh-keygen
    // reads and writes it. A Windows Hello key's file holds its "ssh-rsa" key; the Windows Hello key id is read from the
    // private key file beside it (same name without ".pub").
    public class IChPublicKeyFile
    {
        private readonly byte[] m_ARR_btKeyBlob;

        public string SSHKeyIdent { get; private set; }

        public IChPublicKeyAlgorithm.EnumType KeyType { get; private set; }

        public int KeySizeInBits { get; private set; }

        public string Comment { get; set; }

        public string WindowsHelloKeyId { get; private set; } = string.Empty;

        public bool IsWindowsHello => KeyType == IChPublicKeyAlgorithm.EnumType.RSA_WH;

        private IChPublicKeyFile(byte[] ARR_btKeyBlob, string strSSHKeyIdent, IChPublicKeyAlgorithm.EnumType enKeyType, int iKeySizeInBits, string strComment)
        {
            m_ARR_btKeyBlob = ARR_btKeyBlob;
            SSHKeyIdent = strSSHKeyIdent;
            KeyType = enKeyType;
            KeySizeInBits = iKeySizeInBits;
            Comment = strComment ?? string.Empty;
        }

        // Null if the blob is not a public key of a known type.
        public static IChPublicKeyFile Create(byte[] ARR_btKeyBlob, string strComment)
        {
            IChBlobReader reader = new IChBlobReader(ARR_btKeyBlob);
            string strSSHKeyIdent = ByteUtil.ByteArrayToAsciiString(reader.read_STRING());
            IChPublicKeyAlgorithm.EnumType? enKeyType = IChPublicKeyAlgorithm.KeyTypeFromSSHKeyIdent(strSSHKeyIdent);
            int iKeySizeInBits = 0;

            switch (enKeyType)
            {
                case IChPublicKeyAlgorithm.EnumType.RSA:
                    reader.read_STRING(); // e
                    iKeySizeInBits = (int)new BigInteger(reader.read_STRING(), isUnsigned: true, isBigEndian: true).GetBitLength();
                    break;
                case IChPublicKeyAlgorithm.EnumType.ECDSA:
                case IChPublicKeyAlgorithm.EnumType.ECDSA_SK:
                    reader.read_STRING(); // curve name
                    iKeySizeInBits = IChECDSA.GetKeySizeInBits(IChECDSA.PublicKeyToCurveNameNid(reader.read_STRING()) ?? 0);
                    break;
                case IChPublicKeyAlgorithm.EnumType.Ed25519:
                case IChPublicKeyAlgorithm.EnumType.Ed25519_SK:
                    iKeySizeInBits = (reader.read_STRING().Length == IChEd25519.PublicKeySize) ? 256 : 0;
                    break;
            }

            if (iKeySizeInBits > 0)
            {
                return new IChPublicKeyFile(ARR_btKeyBlob, strSSHKeyIdent, enKeyType.Value, iKeySizeInBits, strComment);
            }

            return null;
        }

        // The public key file's line (the first line that is neither empty nor a comment), as it stands.
        public static string GetAsRawLine(string strAbsFilePath)
        {
            foreach (string strLine in File.ReadLines(strAbsFilePath))
            {
                if (strLine.Trim().Length > 0 && !strLine.TrimStart().StartsWith('#'))
                {
                    return strLine;
                }
            }

            return string.Empty;
        }

        public static IChPublicKeyFile Load(string strAbsFilePath)
        {
            IChPublicKeyFile PublicKeyFile = Parse(GetAsRawLine(strAbsFilePath)) ?? throw new InvalidDataException($"'{Path.GetFileName(strAbsFilePath)}' is not a public key file in OpenSSH format.");

            string strPrivateKeyPath = strAbsFilePath.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) ? strAbsFilePath[..^4] : null;
            if (PublicKeyFile.KeyType == IChPublicKeyAlgorithm.EnumType.RSA && File.Exists(strPrivateKeyPath))
            {
                string strWinHelloKeyId = IChPrivateKeyFile.PeekWindowsHelloKeyId(strPrivateKeyPath);
                if (strWinHelloKeyId != null)
                {
                    PublicKeyFile.KeyType = IChPublicKeyAlgorithm.EnumType.RSA_WH;
                    PublicKeyFile.WindowsHelloKeyId = strWinHelloKeyId;
                }
            }

            return PublicKeyFile;
        }

        // "<key type> <base64 blob> [comment]"; null if the line is not such a line or its two key types differ.
        private static IChPublicKeyFile Parse(string strLine)
        {
            string[] ARR_strFields = strLine.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);

            if (ARR_strFields.Length >= 2)
            {
                try
                {
                    IChPublicKeyFile PublicKeyFile = Create(Convert.FromBase64String(ARR_strFields[1]), (ARR_strFields.Length > 2) ? ARR_strFields[2].Trim() : string.Empty);
                    if (PublicKeyFile?.SSHKeyIdent == ARR_strFields[0])
                    {
                        return PublicKeyFile;
                    }
                }
                catch (FormatException)
                {
                }
            }

            return null;
        }

        public byte[] GetAsBlob()
        {
            return m_ARR_btKeyBlob;
        }

        private string GetAsLine()
        {
            string strLine = SSHKeyIdent + " " + Convert.ToBase64String(m_ARR_btKeyBlob);
            return string.IsNullOrEmpty(Comment) ? strLine : (strLine + " " + Comment);
        }

        // The line with a line break, as it goes to the clipboard.
        public string GetAsFileContent()
        {
            return GetAsLine() + "\r\n";
        }

        public void SaveToFile(string strAbsFilePath)
        {
            File.WriteAllText(strAbsFilePath, GetAsLine() + "\n", new UTF8Encoding(false));
        }
    }
}
