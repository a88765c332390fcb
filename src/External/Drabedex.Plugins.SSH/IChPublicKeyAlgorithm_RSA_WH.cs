/*
 * Pairs an RSA public key held in memory with the id of a Windows Hello key credential, so that
 * signing is done by Windows Hello and the key blob stores only public values. Key generation and
 * OpenSSH v1 loading both go through ImportPrivateKey, which sets the RSA key, the Hello id and
 * KeySizeInBits together. SerializePrivateKey writes the same three fields in the order
 * DeserializePrivateKeyBlob_OpenSSHv1 reads them back. SignDataAsync opens the credential by its
 * stored id and uses ConfirmPublicKey and DecodePkcs1RsaPublicKeyBlob to check that the
 * credential's public key equals the stored one. Only then does it ask Windows Hello to sign, and
 * it wraps the result as an rsa-sha2-256 signature.
 */
using System;
using System.Formats.Asn1;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using ValvoVia.Crypto;
using Windows.Security.Credentials;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace ValvoVia.Sockets.SSH2
{
    public class IChPublicKeyAlgorithm_RSA_WH : IChPublicKeyAlgorithm
    {
        /// <summary>
        /// Written first into the blob by SerializePrivateKey; a blob that starts with any other
        /// ident deserializes to null.
        /// </summary>
        public const string SSHKeyIdent = "ssh-rsa-wh@telsaza.net";

        #region Windows Hello

        /// <summary>
        /// Passed unchanged to KeyCredentialManager.OpenAsync, so it holds the formatted id, not
        /// the base id.
        /// </summary>
        private string m_strWinHelloKeyId = string.Empty;

        #endregion

        #region RSA

        /// <summary>
        /// Holds only the public RSA key. Null means no key is loaded, and GetSSHKeyIdent,
        /// SerializePrivateKey and SignDataAsync each treat null that way.
        /// </summary>
        private IChRSA m_KEY_rsa = null;

        #endregion

        public IChPublicKeyAlgorithm_RSA_WH()
        {
            
        }

        public override IChPublicKeyAlgorithm.EnumType GetKeyType()
        {
            return IChPublicKeyAlgorithm.EnumType.RSA_WH;
        }

        public override string GetSSHKeyIdent()
        {
            // Throws when no key is loaded, even though no argument was passed.
            if (m_KEY_rsa == null)
            {
                throw new ArgumentNullException();
            }

            // The advertised ident is the standard RSA one; SSHKeyIdent appears only inside the
            // serialized private blob.
            return "ssh-rsa";
        }

        #region Windows Hello

        public string GetWindowsHelloKeyId(bool bBaseKeyIdOnly = false)
        {
            // With bBaseKeyIdOnly the stored id is stripped by UnformatWindowsHelloKeyId, so the
            // default id comes back as an empty string.
            return (bBaseKeyIdOnly ? UnformatWindowsHelloKeyId(m_strWinHelloKeyId) : m_strWinHelloKeyId);
        }

        public static string FormatWindowsHelloKeyId(string strKeyIdBase)
        {
            // An empty or null base maps to the default id; any other base gets the suffix
            // appended. UnformatWindowsHelloKeyId reverses both cases.
            return string.IsNullOrEmpty(strKeyIdBase)
                ? IChLoginAgent.WinHello_DefaultKeyId
                : strKeyIdBase + IChLoginAgent.WinHello_KeyIdSuffix;
        }

        public static string UnformatWindowsHelloKeyId(string strFormattedKeyId)
        {
            if (!string.IsNullOrEmpty(strFormattedKeyId))
            {
                // The comparison ignores case, so the default id in any casing maps back to an
                // empty base, matching what FormatWindowsHelloKeyId produces for an empty base.
                if (string.Compare(strFormattedKeyId, IChLoginAgent.WinHello_DefaultKeyId, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return string.Empty;
                }

                if (strFormattedKeyId.EndsWith(IChLoginAgent.WinHello_KeyIdSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    return strFormattedKeyId.Substring(0, strFormattedKeyId.Length - IChLoginAgent.WinHello_KeyIdSuffix.Length);
                }

                // An id without the suffix is returned unchanged rather than rejected.
                return strFormattedKeyId;
            }

            return string.Empty;
        }

        public class PublicKeyParams : IChRSA.PublicKeyParams
        {
        }

        public class PrivateKeyParams : PublicKeyParams
        {
            public string WindowsHelloKeyId { get; set; } = string.Empty;
        }

        #endregion

        #region Key Generation

        /// <summary>
        /// Nothing is created here: the caller's PrivateKeyParams are imported as they are. The
        /// task reports whether a key is now held, and it is false when objParams has another type.
        /// </summary>
        public override Task<bool> GeneratePrivateKeyAsync(Window UIOwnerWindow, int iKeySizeInBits, object objParams)
        {
            if (!(objParams is PrivateKeyParams PARAMS))
            {
                return Task.FromResult(false);
            }

            ImportPrivateKey(PARAMS);

            return Task.FromResult(m_KEY_rsa != null);
        }

        public override bool Load_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            // Returns null on an ident mismatch; ImportPrivateKey then clears the key, so the
            // method returns false.
            PrivateKeyParams _PARAMS = DeserializePrivateKeyBlob_OpenSSHv1(STREAM_KeyBlob);

            ImportPrivateKey(_PARAMS);

            return m_KEY_rsa != null;
        }

        private void ImportPrivateKey(PrivateKeyParams SourceParams)
        {
            // A null source clears the key and sets the size to zero, but m_strWinHelloKeyId keeps
            // its previous value.
            if (SourceParams != null)
            {
                // Import RSA public key
                m_KEY_rsa = IChRSA.ImportPublicKey(CryptoConst.EnumHashTypeNid.SHA512, SourceParams.n, SourceParams.e);

                // Save Windows Hello key ID (assume key already exists in the system hosting our program)
                m_strWinHelloKeyId = SourceParams.WindowsHelloKeyId;

                // The size comes from the imported modulus, not from the caller's parameters.
                KeySizeInBits = m_KEY_rsa.KeySizeInBits;
            }
            else
            {
                m_KEY_rsa = null;
                KeySizeInBits = 0;
            }
        }

        public static PrivateKeyParams DeserializePrivateKeyBlob_OpenSSHv1(System.IO.Stream STREAM_KeyBlob)
        {
            if (IChBlobReader.read_STRING_ASCII(STREAM_KeyBlob) != SSHKeyIdent)
            {
                return null;
            }

            // The field order n, e, id must stay in step with SerializePrivateKey.
            return new PrivateKeyParams
            {
                n = IChBlobReader.read_BIGNUM(STREAM_KeyBlob), // modulus (m_btNumRSA_n)
                e = IChBlobReader.read_BIGNUM(STREAM_KeyBlob), // public key (m_btNumRSA_e)
                WindowsHelloKeyId = IChBlobReader.read_STRING_UTF8(STREAM_KeyBlob)
            };
        }

        public override byte[] SerializePrivateKey()
        {
            // The private blob contains no private exponent, only n, e and the Hello id.
            IChRSA.PublicKeyParams _PARAMS = m_KEY_rsa?.ExportPublicKey();

            if (_PARAMS == null)
            {
                return null;
            }

            IChBlobWriter writer = new IChBlobWriter();

            // Store key ident
            writer.write_STRING_ASCII(SSHKeyIdent);

            // Write RSA public key
            writer.write_BIGNUM(_PARAMS.n);
            writer.write_BIGNUM(_PARAMS.e);

            // Write Windows Hello key ID
            writer.write_STRING_UTF8(m_strWinHelloKeyId);

            return writer.Detach();
        }

        public override byte[] SerializePublicKey()
        {
            // Uses the same public key encoding as the plain RSA algorithm, so the public blob
            // looks like an ordinary RSA key.
            return IChPublicKeyAlgorithm_RSA.SerializePublicKey_OpenSSHv1(m_KEY_rsa);
        }

        #endregion

        private bool ConfirmPublicKey(KeyCredential keyCredential)
        {
            IChRSA.PublicKeyParams InputPublicKey = m_KEY_rsa?.ExportPublicKey();

            if (InputPublicKey == null || !DecodePkcs1RsaPublicKeyBlob(keyCredential, out byte[] ARR_btBigNum_n, out byte[] ARR_btBigNum_e))
            {
                return false;
            }

            // Both the modulus and the exponent must match; any mismatch makes SignDataAsync
            // return an empty array.
            bool bModulusIsEqual = IChBigInteger.IsEqual(InputPublicKey.n, ARR_btBigNum_n, true);
            bool bPublicKeyIsEqual = IChBigInteger.IsEqual(InputPublicKey.e, ARR_btBigNum_e, true);

            return bPublicKeyIsEqual && bModulusIsEqual;
        }

        public static bool DecodePkcs1RsaPublicKeyBlob(KeyCredential keyCredential, out byte[] ARR_btBigNum_n, out byte[] ARR_btBigNum_e)
        {
            try
            {
                // Get key as PKCS#1 RSA public key
                byte[] publicKeyBlob = keyCredential.RetrievePublicKey(CryptographicPublicKeyBlobType.Pkcs1RsaPublicKey).ToArray();

                // Decode public key
                AsnDecoder.ReadSequence(publicKeyBlob, AsnEncodingRules.DER, out int offset, out int length, out int bytesConsumed);
                // A PKCS#1 RSAPublicKey is a SEQUENCE of modulus then exponent. ReadSequence gives
                // the offset and length of its contents, and each ReadIntegerBytes reads one
                // INTEGER, after which the window is advanced past the consumed bytes.
                ARR_btBigNum_n = AsnDecoder.ReadIntegerBytes(publicKeyBlob.AsSpan(offset, length), AsnEncodingRules.DER, out bytesConsumed).ToArray();
                offset += bytesConsumed;
                length -= bytesConsumed;
                ARR_btBigNum_e = AsnDecoder.ReadIntegerBytes(publicKeyBlob.AsSpan(offset, length), AsnEncodingRules.DER, out bytesConsumed).ToArray();

                return true;
            }
            catch
            {
                // Any failure, whether retrieval or malformed DER, gives empty arrays and false.
                ARR_btBigNum_n = ARR_btBigNum_e = Array.Empty<byte>();
            }

            return false;
        }

        /// <summary>
        /// Returns null when there is no key, the hash is not SHA256, the user cancels, an
        /// exception occurs or signing fails. Returns an empty array when the credential cannot be
        /// opened for another reason or its key does not match. Otherwise it returns the wrapped
        /// signature.
        /// </summary>
        public override async Task<byte[]> SignDataAsync(Window UIOwnerWindow, byte[] ARR_btData, int iDataOffset, int iDataSize, object objArgs)
        {
            // Test if we have a key
            if (m_KEY_rsa == null || !(objArgs is CryptoConst.EnumHashTypeNid DIGEST_NID) || DIGEST_NID != CryptoConst.EnumHashTypeNid.SHA256)
            {
                return null;
            }

            // Get Windows Hello key from system containing our public key
            KeyCredentialRetrievalResult _Result = await KeyCredentialManager.OpenAsync(m_strWinHelloKeyId);

            // Test result
            if (_Result.Status != KeyCredentialStatus.Success)
            {
                // A user cancel gives null and other open failures give an empty array, so callers
                // can tell the two apart.
                return (_Result.Status == KeyCredentialStatus.UserCanceled ? null : Array.Empty<byte>());
            }
            else if (!ConfirmPublicKey(_Result.Credential))
            {
                // Key doesn't match
                return Array.Empty<byte>();
            }

            // Now sign data asynchronously using Windows Hello key (UI thread might be re-entered after this)
            try
            {
                // Block input on the owner window while the Windows Hello prompt is shown
                if (UIOwnerWindow != null)
                {
                    // Goes through the Dispatcher because this code may be running on a thread
                    // other than the window's after the earlier await.
                    UIOwnerWindow.Dispatcher.Invoke(() => UIOwnerWindow.IsHitTestVisible = false);
                    Win32Helper.EnsurePreviousNormalWindowAfloat(UIOwnerWindow, 150, false);
                }

                // The buffer covers only the slice from iDataOffset of length iDataSize; the
                // Windows Hello prompt appears during this call.
                KeyCredentialOperationResult _OperR = await _Result.Credential.RequestSignAsync(ARR_btData.AsBuffer(iDataOffset, iDataSize));

                // Restore window to prevent window activation issues when user switches between tab windows
                if (UIOwnerWindow != null)
                {
                    var hWnd = Win32Helper.GetHWND(UIOwnerWindow);
                    // Input is re-enabled whether or not signing succeeded. The handle is fetched
                    // first so that foreground can be restored afterwards.
                    UIOwnerWindow.Dispatcher.Invoke(() => UIOwnerWindow.IsHitTestVisible = true);

                    // Restore foreground
                    if (hWnd != IntPtr.Zero)
                    {
                        Win32Helper.SetForegroundWindow(hWnd);
                    }
                }

                // Success
                if (_OperR.Status == KeyCredentialStatus.Success)
                {
                    // Wraps the raw signature under the rsa-sha2-256 name, which matches the only
                    // hash this method accepts.
                    return WrapRawSignature("rsa-sha2-256", _OperR.Result.ToArray());
                }
            }
            catch
            {
                // Something went wrong
                if (UIOwnerWindow != null)
                {
                    // Re-enables input so an exception does not leave the window unresponsive; the
                    // caller then gets null, the same result as a cancel.
                    UIOwnerWindow.Dispatcher.Invoke(() => UIOwnerWindow.IsHitTestVisible = true);
                }
                return null;
            }

            // Signing was unsuccessful
            return null;
        }

        /// <summary>
        /// Calls to this method are dropped unless DEBUG is defined. It checks the signature
        /// against the credential's own PKCS#1 public key using RSA PKCS#1 v1.5 with SHA-256.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void DEBUG_VerifySignature(KeyCredential credKey, IBuffer bufSig, byte[] ARR_btData, int iDataOffset, int iDataSize)
        {
            // Import public key blob of external secret key credential
            CryptographicKey cgkPublicKey = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.RsaSignPkcs1Sha256).
                                            ImportPublicKey(credKey.RetrievePublicKey(CryptographicPublicKeyBlobType.Pkcs1RsaPublicKey), CryptographicPublicKeyBlobType.Pkcs1RsaPublicKey);

            // Quick test whether signature is valid
            CryptographicEngine.VerifySignature(cgkPublicKey, ARR_btData.AsBuffer(iDataOffset, iDataSize), bufSig);
        }
    }
}
