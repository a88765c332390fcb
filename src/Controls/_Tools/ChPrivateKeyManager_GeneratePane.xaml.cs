/*
 * Collects options for a new SSH private key, generates the key, and writes it as a private file
 * plus a ".pub" public file in the SSH auth keys folder. The nested parameters class is the pane's
 * DataContext. It keeps the key type, the allowed lengths, the default comment and the derived
 * flags consistent, and it raises the notifications the pane uses to clear or disable the
 * passphrase boxes. Committing with OK or Enter first validates the file name and passphrase on
 * the UI thread. It then runs generation on a thread-pool task, so later UI work inside generation
 * goes through the Dispatcher. Hardware-backed types build enrollment options for a security key
 * or a Windows Hello credential, an optional passphrase master key can supply the passphrase, and
 * the pane closes itself only after a successful generation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets.SSH2;
using Telerik.Windows.Controls;
using Windows.Security.Credentials;

namespace Drabedex.Controls { 
   public partial class ChPrivateKeyManager_GeneratePane : ChDialogUserControl {
      /// <summary>
      /// Together with the wrapper character below, this forms the %timestamp% placeholder that
      /// default comments end with. It is matched case-insensitively and replaced with the
      /// generation time when the public key file is written.
      /// </summary>
      const string _CONST_strCommentValueToken_TIMESTAMP = "timestamp";
      const char _CONST_chCommentValueTokenWrapper = '%';

      /// <summary>
      /// Messages for Windows Hello outcomes. The last three are thrown as exceptions inside
      /// generation and reach the user through the error box in GenerateNewPrivateKeyAfloat.
      /// </summary>
      const string _CONST_strWinHelloMsg_NotSupported = "Windows Hello is not yet set up or your computer does not support it.";
      const string _CONST_strWinHelloMsg_ReplaceOrKeep_DEFAULT = "You already have a default RSA private key for Drabedex in Windows Hello.";
      /// <summary>
      /// {0} receives the trimmed identifier the user entered. The COMMON text is appended to
      /// whichever of the two ReplaceOrKeep messages applies.
      /// </summary>
      const string _CONST_strWinHelloMsg_ReplaceOrKeep_UserKeyIdFmt = "You already have a private key with identifier '{0}' for Drabedex in Windows Hello.";
      const string _CONST_strWinHelloMsg_ReplaceOrKeep_COMMON = "\n\nDo you want to replace it? Replacing it will also change your existing private key files linked to Windows Hello to use the newly replaced private key. If you instead want to generate another separate private key, go back to the options and enter a different identifier. You can of course keep using the existing private key and just create a new wrapper file.";
      const string _CONST_strWinHelloMsg_UnknownError = "Windows Hello is reporting an unknown error.";
      const string _CONST_strWinHelloMsg_SecurityDeviceLocked = "Windows Hello security device is locked.";
      const string _CONST_strWinHelloMsg_UserPrefersPassword = "Windows Hello is not enabled.";

      /// <summary>
      /// Bindable option set for the pane. Settable properties go through SetValue so bindings
      /// update. The derived flags (CanSelectKeyLength, CanEnterPassphrase, IsSecureKey and the
      /// rest) have no setters and refresh only through the notifications UpdateKeyLengthItems
      /// raises after a type change.
      /// </summary>
      protected class IChNewPrivateKeyParams : IChNotifyPropertyChanged {
         public string FileName {
            get { return m_strFileName; }
            set { SetValue(ref m_strFileName, value); }
         }
         public string Passphrase {
            get { return m_strPassphrase; }
            set { SetValue(ref m_strPassphrase, value); }
         }
         public string Comment {
            get { return m_strComment; }
            set { SetValue(ref m_strComment, value); }
         }
         public IChPublicKeyAlgorithm.EnumType KeyType {
            get { return m_enKeyType; }
            set { 
               // The old type is needed after SetValue overwrites the field, to tell whether the
               // comment still holds the old type's default.
               var enOldKeyType = m_enKeyType;

               // Only a real change refreshes the length list and the comment; assigning the
               // current type again does nothing here.
               if (SetValue(ref m_enKeyType, value)) {
                  UpdateKeyLengthItems();
                  // Auto update "Comment" property to point to default value based on KeyType change
                  if (m_strComment.Trim() == GetDefaultComment(enOldKeyType)) {
                     Comment = GetDefaultComment(m_enKeyType);
                  }
               }
            }
         }
         /// <summary>
         /// Fixed list of the six offered key types, in display order, built once in the
         /// constructor.
         /// </summary>
         public IChPublicKeyAlgorithm.EnumType[] KeyTypeItems {
            get { return m_ARR_enKeyTypeItems; }
         }
         public EnumKeyLength KeyLength {
            get { return m_enKeyLength; }
            set { SetValue(ref m_enKeyLength, value); }
         }
         /// <summary>
         /// Points at one of the per-type arrays below; UpdateKeyLengthItems swaps it and raises
         /// its notification.
         /// </summary>
         public EnumKeyLength[] KeyLengthItems {
            get { return m_ARR_enKeyLengthItems; }
         }
         /// <summary>
         /// Used as both the relying party id and its display name when enrolling a security key.
         /// </summary>
         public string FidoAppIdent {
            get { return m_strFidoAppIdent; }
            set { SetValue(ref m_strFidoAppIdent, value); }
         }
         public bool SecureKey_SetPIN {
            get { return m_bSecureKey_SetPIN; }
            set { SetValue(ref m_bSecureKey_SetPIN, value); }
         }
         public bool SecureKey_ResidentKey {
            get { return m_bSecureKey_ResidentKey; }
            set { SetValue(ref m_bSecureKey_ResidentKey, value); }
         }
         /// <summary>
         /// Trimmed and passed to WinHello_GetPrivateKeyParamsAsync; an empty value produces the
         /// DEFAULT replace-or-keep wording.
         /// </summary>
         public string WindowsHelloRsaKeyId {
            get { return m_strWindowsHelloRsaKeyId; }
            set { SetValue(ref m_strWindowsHelloRsaKeyId, value); }
         }
         /// <summary>
         /// When true, generation asks ChPassphraseMasterKey for the passphrase, and the pane
         /// disables and empties the passphrase box.
         /// </summary>
         public bool UsePassphraseMasterKey {
            get { return m_bUsePassphraseMasterKey; }
            set { SetValue(ref m_bUsePassphraseMasterKey, value); }
         }
      
         /// <summary>
         /// False when the current type has a single length, as for Ed25519 or RSA_WH. True for
         /// ECDSA (3 lengths) and RSA (4 lengths).
         /// </summary>
         public bool CanSelectKeyLength {
            get { return m_ARR_enKeyLengthItems.Length > 1; }
         }
         /// <summary>
         /// False for the two security-key types and for RSA_WH. When a type change makes it false,
         /// the pane empties both password boxes, and generation skips the master key path.
         /// </summary>
         public bool CanEnterPassphrase {
            get { return (
               m_enKeyType != IChPublicKeyAlgorithm.EnumType.ECDSA_SK &&
               m_enKeyType != IChPublicKeyAlgorithm.EnumType.Ed25519_SK &&
               m_enKeyType != IChPublicKeyAlgorithm.EnumType.RSA_WH 
               ); }
         }
         public bool IsSecureKey {
            get { return (
               m_enKeyType == IChPublicKeyAlgorithm.EnumType.ECDSA_SK ||
               m_enKeyType == IChPublicKeyAlgorithm.EnumType.Ed25519_SK); 
            }
         }
         public bool IsSecureKey_Ed25519 {
            get { return (
               m_enKeyType == IChPublicKeyAlgorithm.EnumType.Ed25519_SK); 
            }
         }
         public bool IsWindowsHelloRsa {
            get { return (m_enKeyType == IChPublicKeyAlgorithm.EnumType.RSA_WH); }
         }
     
         string m_strFileName = string.Empty;
         string m_strPassphrase = string.Empty;
         string m_strComment = string.Empty;
         /// <summary>
         /// Prefilled prefix for the relying party id.
         /// </summary>
         string m_strFidoAppIdent = "ssh:";
         IChPublicKeyAlgorithm.EnumType m_enKeyType;
         EnumKeyLength m_enKeyLength;
         string m_strWindowsHelloRsaKeyId = string.Empty;
     
         bool m_bSecureKey_SetPIN;
         bool m_bSecureKey_ResidentKey;
         bool m_bUsePassphraseMasterKey;
     
         readonly IChPublicKeyAlgorithm.EnumType[] m_ARR_enKeyTypeItems;
         /// <summary>
         /// The only length array that is reassigned after construction.
         /// </summary>
         EnumKeyLength[] m_ARR_enKeyLengthItems;
         readonly EnumKeyLength[] m_ARR_enKenLengthItems_ECDSA;
         readonly EnumKeyLength[] m_ARR_enKenLengthItems_ECDSA_SK;
         readonly EnumKeyLength[] m_ARR_enKenLengthItems_Ed25519;
         readonly EnumKeyLength[] m_ARR_enKenLengthItems_Ed25519_SK;
         readonly EnumKeyLength[] m_ARR_enKenLengthItems_RSA;
         readonly EnumKeyLength[] m_ARR_enKenLengthItems_RSA_WH;
     
         /// <summary>
         /// Starts as ECDSA with nistp256, the same pair UpdateKeyLengthItems picks for ECDSA, so
         /// no notifications are needed at construction.
         /// </summary>
         public IChNewPrivateKeyParams() {
            m_ARR_enKeyTypeItems = new IChPublicKeyAlgorithm.EnumType[] { 
               IChPublicKeyAlgorithm.EnumType.ECDSA,
               IChPublicKeyAlgorithm.EnumType.ECDSA_SK,
               IChPublicKeyAlgorithm.EnumType.Ed25519,
               IChPublicKeyAlgorithm.EnumType.Ed25519_SK,
               IChPublicKeyAlgorithm.EnumType.RSA,
               IChPublicKeyAlgorithm.EnumType.RSA_WH,
            };
            m_ARR_enKenLengthItems_ECDSA = new EnumKeyLength[] {
               EnumKeyLength.KeyBits_NISTP256,
               EnumKeyLength.KeyBits_NISTP384,
               EnumKeyLength.KeyBits_NISTP521
            };
            m_ARR_enKenLengthItems_ECDSA_SK = new EnumKeyLength[] {
               EnumKeyLength.KeyBits_NISTP256
            };
            m_ARR_enKenLengthItems_RSA = new EnumKeyLength[] {
               EnumKeyLength.KeyBits_1024,
               EnumKeyLength.KeyBits_2048,
               EnumKeyLength.KeyBits_3072,
               EnumKeyLength.KeyBits_4096
            };
            m_ARR_enKenLengthItems_RSA_WH = new EnumKeyLength[] {
               EnumKeyLength.KeyBits_WinHello
            };
            // Chained assignment: both Ed25519 variants share one array instance.
            m_ARR_enKenLengthItems_Ed25519 =
            m_ARR_enKenLengthItems_Ed25519_SK = new EnumKeyLength[] {
               EnumKeyLength.KeyBits_CURVE25519
            };
            // The base name is "New-" plus the local date as yyyyMMdd. It is resolved against the
            // SSH auth keys folder, the same folder ValidatePrivateKeyParamsAsync combines the
            // final name with.
            m_strFileName = SharedUtil.TryGetUniqueFileName(
               App.HomeFolderManager.DIRPATH_SSHAuthKeys, 
               $"{"New"}-{DateTime.Now.ToString("yyyyMMdd")}", 
               string.Empty
               );
            m_enKeyType = IChPublicKeyAlgorithm.EnumType.ECDSA;
            m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_ECDSA;
            m_enKeyLength = EnumKeyLength.KeyBits_NISTP256;
            // Set after m_enKeyType so the comment matches the initial type. The KeyType setter
            // later compares against this exact string.
            m_strComment = GetDefaultComment(m_enKeyType);
         }

         /// <summary>
         /// Builds user@machine, adds " - Windows Hello" for ECDSA_SK, Ed25519_SK and RSA_WH, then
         /// appends the placeholder in parentheses. For example, RSA_WH gives "user@host - Windows
         /// Hello (%timestamp%)".
         /// </summary>
         static string GetDefaultComment(IChPublicKeyAlgorithm.EnumType enKeyType) {
            var strDefaultComment = $"{Environment.UserName}@{Environment.MachineName}";
            switch(enKeyType) {
            default:
               break;
            case IChPublicKeyAlgorithm.EnumType.ECDSA_SK:
            case IChPublicKeyAlgorithm.EnumType.RSA_WH:
            case IChPublicKeyAlgorithm.EnumType.Ed25519_SK:
               strDefaultComment += " - Windows Hello";
               break;
            }
            return (strDefaultComment + $" ({_CONST_chCommentValueTokenWrapper}{_CONST_strCommentValueToken_TIMESTAMP}{_CONST_chCommentValueTokenWrapper})");
         }

         /// <summary>
         /// Picks the default length and the allowed list for the current type; for example, RSA
         /// gets 3072 out of four choices. Because fields are written directly, it raises
         /// notifications itself for the list, the length and every derived flag. Re-raising
         /// UsePassphraseMasterKey makes the pane re-apply the passphrase box state. An unlisted
         /// type returns before any notification.
         /// </summary>
         void UpdateKeyLengthItems() {
            switch (m_enKeyType) {
            case IChPublicKeyAlgorithm.EnumType.ECDSA:
               m_enKeyLength = EnumKeyLength.KeyBits_NISTP256;
               m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_ECDSA;
               break;
            case IChPublicKeyAlgorithm.EnumType.ECDSA_SK:
               m_enKeyLength = EnumKeyLength.KeyBits_NISTP256;
               m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_ECDSA_SK;
               break;
            case IChPublicKeyAlgorithm.EnumType.Ed25519:
               m_enKeyLength = EnumKeyLength.KeyBits_CURVE25519;
               m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_Ed25519;
               break;
            case IChPublicKeyAlgorithm.EnumType.Ed25519_SK:
               m_enKeyLength = EnumKeyLength.KeyBits_CURVE25519;
               m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_Ed25519_SK;
               break;
            case IChPublicKeyAlgorithm.EnumType.RSA:
               m_enKeyLength = EnumKeyLength.KeyBits_3072;
               m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_RSA;
               break;
            case IChPublicKeyAlgorithm.EnumType.RSA_WH:
               m_enKeyLength = EnumKeyLength.KeyBits_WinHello;
               m_ARR_enKeyLengthItems = m_ARR_enKenLengthItems_RSA_WH;
               break;
            default:
               return;
            }
            NotifyPropertyChanged("KeyLengthItems");
            NotifyPropertyChanged("KeyLength");
            NotifyPropertyChanged("CanSelectKeyLength");
            NotifyPropertyChanged("CanEnterPassphrase");
            NotifyPropertyChanged("IsSecureKey");
            NotifyPropertyChanged("IsSecureKey_Ed25519");
            NotifyPropertyChanged("IsWindowsHelloRsa");
            NotifyPropertyChanged("UsePassphraseMasterKey");
         }
      }
   
      /// <summary>
      /// Bound as DataContext and read by generation. Each Show call builds a new pane and
      /// therefore a new instance.
      /// </summary>
      IChNewPrivateKeyParams m_PARAMS = new IChNewPrivateKeyParams();

      /// <summary>
      /// Display choices for key length. UNKNOWN is the zero default and is never offered;
      /// DoGenerateNewPrivateKeyAsync maps the others to bit counts.
      /// </summary>
      protected enum EnumKeyLength {
         UNKNOWN,
         [Description("1024")] KeyBits_1024,
         [Description("2048")] KeyBits_2048,
         [Description("3072")] KeyBits_3072,
         [Description("4096")] KeyBits_4096,
         [Description("256 (ECC)")] KeyBits_CURVE25519,
         [Description("256 (nistp256)")] KeyBits_NISTP256,
         [Description("384 (nistp384)")] KeyBits_NISTP384,
         [Description("521 (nistp521)")] KeyBits_NISTP521,
         [Description("2048 (TBD)")] KeyBits_WinHello,
      }

      /// <summary>
      /// The passphrase itself is read from the password boxes at validation time, not from
      /// m_PARAMS.
      /// </summary>
      public ChPrivateKeyManager_GeneratePane() {
         InitializeComponent();
         DataContext = m_PARAMS;
         m_PARAMS.PropertyChanged += PARAMS_PropertyChanged;
         FileNameTextBox.Loaded += FileNameTextBox_Loaded;
         PassphrasePasswordBox.PasswordChanged += PassphrasePasswordBox_PasswordChanged;
      }

      /// <summary>
      /// Keeps the password boxes in line with the options. A type without passphrase support
      /// empties the passphrase and its confirmation. The master key option does the same and also
      /// disables the first box.
      /// </summary>
      void PARAMS_PropertyChanged(object sender, PropertyChangedEventArgs e) {
         if (e.PropertyName == "KeyType" && !m_PARAMS.CanEnterPassphrase) {
            PassphrasePasswordBox.Password = ConfirmPassphrasePasswordBox.Password = string.Empty;
         }
         if (e.PropertyName == "UsePassphraseMasterKey") {
            PassphrasePasswordBox.IsEnabled = !m_PARAMS.UsePassphraseMasterKey;
            if (m_PARAMS.UsePassphraseMasterKey) {
               PassphrasePasswordBox.Password = ConfirmPassphrasePasswordBox.Password = string.Empty;
            }
         }
      }

      /// <summary>
      /// Enter acts as OK unless an inline message box is showing. The source TextBox's binding is
      /// pushed explicitly so the last typed text reaches m_PARAMS before OnCommit_OK runs. The
      /// commit is dispatched rather than called inline.
      /// </summary>
      protected override void OnKeyDown(KeyEventArgs e) {
         if (e.Key == Key.Enter) {
            if (ChInlineMsgBox.IsShown(LayoutRootGrid)) {
               return; // Will return InlineMsgBox.OnKeyDown because it will have focus now; should already be handled in that OnKeyDown
            }
            this.Focus();
            e.Handled = true;
            if (e.OriginalSource is TextBox tb && (tb.GetBindingExpression(TextBox.TextProperty) is BindingExpression be)) {
               be.UpdateSource();
            }
            UIHelper.DispatchToUI(this, () => OnCommit_OK());
         }
         else {
            base.OnKeyDown(e);
         }
      }

      /// <summary>
      /// Selects the prefilled name on the first load only, then unsubscribes so later loads leave
      /// the selection alone.
      /// </summary>
      void FileNameTextBox_Loaded(object sender, RoutedEventArgs e) {
         FileNameTextBox.Loaded -= FileNameTextBox_Loaded;
         FileNameTextBox.SelectAll();
      }

      /// <summary>
      /// Confirmation stays disabled while the passphrase is empty.
      /// </summary>
      void PassphrasePasswordBox_PasswordChanged(object sender, RoutedEventArgs e) {
         ConfirmPassphrasePasswordBox.IsEnabled = PassphrasePasswordBox.Password.Length > 0;
      }

      /// <summary>
      /// Drives one generation attempt from the UI thread: validation first, then generation on a
      /// thread-pool task behind a progress ring. The owner window is looked up before Task.Run,
      /// while still on the UI thread. Cancellation exceptions are swallowed and others are shown.
      /// A false result leaves the dialog open; only true closes it with Ok.
      /// </summary>
      async void GenerateNewPrivateKeyAfloat() {
         var strAbsFilePath = await ValidatePrivateKeyParamsAsync();
         if (string.IsNullOrEmpty(strAbsFilePath)) {
            return;
         }
         bool bSuccessful = true;
         ShowProgressRing(true);
         try {
            var winUIOwner = UIHelper.GetParentWindow(this);
            bSuccessful = await Task.Run(() => DoGenerateNewPrivateKeyAsync(winUIOwner, strAbsFilePath));
         }
         catch (Exception ex) {
            ShowProgressRing(false);
            if (!(ex is OperationCanceledException)) {
               ShowMsgBoxAfloat_ERROR(ex);
            }
            return;
         }
         ShowProgressRing(false);
         if (bSuccessful) {
            Close(ChCommitButtonsBar.EnumCommit.Ok);
         }
      }

      /// <summary>
      /// Returns the absolute target path, or null after telling the user why not. The trimmed name
      /// is written back to FileName, so DoShow returns the same value.
      /// </summary>
      async Task<string> ValidatePrivateKeyParamsAsync() {         
         m_PARAMS.FileName = m_PARAMS.FileName.Trim();
         var strErrMsg = SharedUtil.CheckFileOrFolderName(m_PARAMS.FileName, "File");
         if (!string.IsNullOrEmpty(strErrMsg)) {
            ShowMsgBoxAfloat_ERROR(strErrMsg);
            return null;
         }
         var strAbsFilePath = Path.Combine(App.HomeFolderManager.DIRPATH_SSHAuthKeys, m_PARAMS.FileName);
         // From here on the flag means "stop": it stays true when the file exists and the answer
         // is anything but Yes.
         bool bConfirmReplace = File.Exists(strAbsFilePath);
         if (bConfirmReplace) {
            var enResult = await ChInlineMsgBox.ShowAsync(LayoutRootGrid, "You already have a private key file with the same name. Do you want to replace it?", null, MessageBoxImage.Warning, MessageBoxButton.YesNo);
            bConfirmReplace = (enResult != MessageBoxResult.Yes);
         }
         if (bConfirmReplace) {
            return null;
         }
         // Mismatched boxes abort. Two empty boxes count as a match and give an empty passphrase.
         if (PassphrasePasswordBox.Password != ConfirmPassphrasePasswordBox.Password) {
            ShowMsgBoxAfloat_ERROR("Passphrases do not match.");
            return null;
         }
         // Generation reads the passphrase from m_PARAMS, not from the box.
         m_PARAMS.Passphrase = PassphrasePasswordBox.Password;
         return strAbsFilePath;
      }

      /// <summary>
      /// Runs on a thread-pool thread. It maps the type and length to a bit count, plus enrollment
      /// options for hardware types, then creates the key and saves the private and .pub files. It
      /// also links a master key if one was used. It returns false when Windows Hello setup ends
      /// without a credential or the created key is not valid, and throws for unsupported
      /// combinations.
      /// </summary>
      async Task<bool> DoGenerateNewPrivateKeyAsync(Window UIOwnerWindow, string strAbsFilePath) {
         string strAutoPassphrase;
         object winWebAuthn_enrollOptions = null;
         // A length outside the listed cases leaves this at 0, and 0 is passed to CreateAsync as
         // is.
         int iKeyLength = 0;
         // One timestamp serves both the security-key user id and the %timestamp% token in the
         // public key comment, so the two match.
         var strTimeStamp = DateTimeOffset.Now.ToString("yyyyMMdd.HHmmss");
         switch (m_PARAMS.KeyType) {
         case IChPublicKeyAlgorithm.EnumType.ECDSA:
            switch (m_PARAMS.KeyLength) {
            case EnumKeyLength.KeyBits_NISTP256:
               iKeyLength = 256;
               break;
            case EnumKeyLength.KeyBits_NISTP384:
               iKeyLength = 384;
               break;
            case EnumKeyLength.KeyBits_NISTP521:
               iKeyLength = 521;
               break;
            }
            break;
         case IChPublicKeyAlgorithm.EnumType.ECDSA_SK:
         case IChPublicKeyAlgorithm.EnumType.Ed25519_SK:
            string strSKPrefix = string.Empty;
            string strWinAuthUserIdIdent = "Drabedex";
            switch (m_PARAMS.KeyType) {
            case IChPublicKeyAlgorithm.EnumType.ECDSA_SK: strSKPrefix = "ECDSA-SK@"; break;
            case IChPublicKeyAlgorithm.EnumType.Ed25519_SK: strSKPrefix = "Ed25519-SK@"; break;
            }
            if (!string.IsNullOrEmpty(strSKPrefix)) {
               // For example, ECDSA_SK gives "Drabedex (ECDSA-SK@" followed by the timestamp and
               // ")".
               strWinAuthUserIdIdent += $" ({strSKPrefix}{strTimeStamp})";
            }
            switch (m_PARAMS.KeyLength) {
            case EnumKeyLength.KeyBits_NISTP256:
            case EnumKeyLength.KeyBits_CURVE25519:
               // Ed25519_SK requests COSE algorithm -8 and ECDSA_SK requests -7. Resident key and
               // PIN come from the two SecureKey options.
               winWebAuthn_enrollOptions = new ValvoVia.Security.WinWebAuthN.IChEnrollOptions(null, null) {
                  RelyingPartyId = m_PARAMS.FidoAppIdent,
                  RelyingPartyDisplayName = m_PARAMS.FidoAppIdent,
                  UserId = strWinAuthUserIdIdent,
                  UserDisplayName = "Drabedex",
                  RequireResidentKey = m_PARAMS.SecureKey_ResidentKey,
                  IsUserVerificationRequired = m_PARAMS.SecureKey_SetPIN,
                  CoseAlgorithmId = (m_PARAMS.KeyType == IChPublicKeyAlgorithm.EnumType.Ed25519_SK) ? -8 : -7,
               };
               iKeyLength = 256; // Generate SK key of this size always
               break;
            default:
               throw new NotSupportedException();
            }
            break;
         case IChPublicKeyAlgorithm.EnumType.Ed25519:
            if (m_PARAMS.KeyLength == EnumKeyLength.KeyBits_CURVE25519) {
               iKeyLength = 256; // Just have this as placeholder; we don't really use this value
            }
            break;
         case IChPublicKeyAlgorithm.EnumType.RSA:
            switch (m_PARAMS.KeyLength) {
            case EnumKeyLength.KeyBits_1024:
               iKeyLength = 1024;
               break;
            case EnumKeyLength.KeyBits_2048:
               iKeyLength = 2048;
               break;
            case EnumKeyLength.KeyBits_3072:
               iKeyLength = 3072;
               break;
            case EnumKeyLength.KeyBits_4096:
               iKeyLength = 4096;
               break;
            }
            break;
         case IChPublicKeyAlgorithm.EnumType.RSA_WH:
            if (m_PARAMS.KeyLength == EnumKeyLength.KeyBits_WinHello) {
               iKeyLength = 2048;
            }
            // Windows Hello either reuses an existing credential or creates a new one. Null ends
            // with false, so the dialog stays open.
            winWebAuthn_enrollOptions = await WinHello_GetPrivateKeyParamsAsync(UIOwnerWindow, m_PARAMS.WindowsHelloRsaKeyId.Trim());
            if (winWebAuthn_enrollOptions == null) {
               return false;
            }
            break;
         default:
            throw new NotSupportedException();
         }
         // A null result becomes NotSupportedException, which GenerateNewPrivateKeyAfloat shows as
         // an error.
         var PrivateKeyFile = await IChPrivateKeyFile.CreateAsync(UIOwnerWindow, m_PARAMS.KeyType, iKeyLength, winWebAuthn_enrollOptions);
         if (PrivateKeyFile == null) {
            throw new NotSupportedException();
         }
         if (PrivateKeyFile.IsValid) {
            IChPrivateKeyFile KeyFile_MASTER = null;
            strAutoPassphrase = null;
            // Only types that accept a passphrase can use the master key. If no master blob comes
            // back, the passphrase set during validation is used.
            if (m_PARAMS.CanEnterPassphrase && m_PARAMS.UsePassphraseMasterKey) {
               ValvoVia.Security.WinWebAuthN.PrfSecretException.ThrowIfNotSupported();
               var Blob_REF = await ChPassphraseMasterKey.LoadMasterKeyAsync(LayoutRootGrid, true, PrivateKeyFile.GetPublicKeyBlob());
               if (Blob_REF != null) {
                  KeyFile_MASTER = Blob_REF.PrivateKeyFile;
                  m_PARAMS.Passphrase = strAutoPassphrase = Blob_REF.Passphrase;
               }
            }
            // The public file is the private path plus .pub, with the comment's tokens filled in.
            PrivateKeyFile.SaveToFile_PRIVATE(strAbsFilePath, m_PARAMS.Passphrase, false);
            PrivateKeyFile.SaveToFile_PUBLIC(strAbsFilePath + ".pub", GetFormattedComment(strTimeStamp));
            // Called even when no master key was loaded, in which case it receives null.
            ChPassphraseMasterKey.UpdateLinkedPublicKeyFile(strAbsFilePath, KeyFile_MASTER);
            if (!string.IsNullOrEmpty(strAutoPassphrase)) {
               // Dispatcher.Invoke hands back the info pane's Task, which is awaited before
               // returning true.
               await Dispatcher.Invoke(() => ChPrivateKeyManager_AutoPassphraseInfoPane.ShowAsync(LayoutRootGrid, m_PARAMS.FileName, strAutoPassphrase));
            }
            return true;
         }
         return false;
      }

      /// <summary>
      /// Replaces %-wrapped tokens in the comment through OnCommentValueTokenFound, passing the
      /// timestamp along.
      /// </summary>
      string GetFormattedComment(string strTimeStamp) {
         return StringUtil.ReplaceValueTokens (m_PARAMS.Comment, _CONST_chCommentValueTokenWrapper, OnCommentValueTokenFound, strTimeStamp);
      }
   
      /// <summary>
      /// Matches case-insensitively, so %Timestamp% also becomes the timestamp. Any other token
      /// name yields an empty string.
      /// </summary>
      string OnCommentValueTokenFound(string strToken, string strTimeStamp) {
         if (strToken.ToLowerInvariant() == _CONST_strCommentValueToken_TIMESTAMP) {
            return strTimeStamp;
         }
         // Didn't find it
         return string.Empty;
      }

      /// <summary>
      /// Starts generation without waiting for it and returns false. GenerateNewPrivateKeyAfloat
      /// closes the pane only on success.
      /// </summary>
      protected override bool OnCommit_OK() {
         GenerateNewPrivateKeyAfloat();
         return false;
      }

      protected override bool OnCommit_CANCEL() {
         m_PARAMS.FileName = string.Empty; // Keep Ok button disabled on RadWindow
         return base.OnCommit_CANCEL();
      }

      /// <summary>
      /// Sets the minimum size and the chrome buttons before the base class handles the window.
      /// </summary>
      protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl) {
         RootWindow.MinWidth = 400;
         RootWindow.MinHeight = 300;
         SetWindowChromeButtons(OPT_ShowCancelButton: false, OPT_ShowExpandButton: true, OPT_ShowCloseButton: true);
         base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
      }

      /// <summary>
      /// Returns the trimmed file name only when ShowInWindow returns true and the result is Ok;
      /// otherwise returns null.
      /// </summary>
      string DoShow(FrameworkElement PositionRefControl) {
         if (ShowInWindow(PositionRefControl, InlineDialogPane, 480, 450) == true) {
            if (Result == ChCommitButtonsBar.EnumCommit.Ok) {
               return m_PARAMS.FileName;
            }
         }
         return null;
      }

      /// <summary>
      /// Each call uses a fresh pane, so options never carry over between shows.
      /// </summary>
      public static string Show(FrameworkElement PositionRefControl) {
         return (new ChPrivateKeyManager_GeneratePane()).DoShow(PositionRefControl);
      }

      // Windows Hello Related //
      async Task<IChPublicKeyAlgorithm_RSA_WH.PrivateKeyParams> WinHello_GetPrivateKeyParamsAsync(Window UIOwnerWindow, string strWinHelloKeyIdent) {
         // Runs on the generation thread, so UI work is marshaled with Dispatcher.Invoke. It
         // checks support, then looks for an existing credential under the formatted id and lets
         // the user Replace, Keep or cancel. Otherwise it requests a new credential that replaces
         // any existing one.
         if (await KeyCredentialManager.IsSupportedAsync() == false) {
            Dispatcher.Invoke(() => ShowMsgBoxAfloat_ERROR(_CONST_strWinHelloMsg_NotSupported));
            return null;
         }
         string strKeyId = IChPublicKeyAlgorithm_RSA_WH.FormatWindowsHelloKeyId(strWinHelloKeyIdent);
         var openRet = await KeyCredentialManager.OpenAsync(strKeyId);
         if (openRet.Status == KeyCredentialStatus.Success) {
            var enResult = await Dispatcher.Invoke(() => WinHello_ConfirmReplaceOrKeepAsync(strWinHelloKeyIdent));
            // Yes and No correspond to the Replace and Keep labels set in
            // WinHello_OnConfirmMsgBoxInit. Any other answer cancels.
            switch (enResult) {
            case MessageBoxResult.Yes: // REPLACE
               break;
            case MessageBoxResult.No: // KEEP
               return WinHello_RetrievePrivateKeyParams(strKeyId, openRet.Credential);
            default:
               return null;
            }
         }
         string strErrMsg = null;
         ValvoVia.Win32Helper.EnsurePreviousNormalWindowAfloat(UIOwnerWindow, 150, false);
         var ret = await KeyCredentialManager.RequestCreateAsync(strKeyId, KeyCredentialCreationOption.ReplaceExisting);
         // Three statuses become exceptions caught in GenerateNewPrivateKeyAfloat. UserCanceled
         // and any unlisted status return null without a message.
         switch (ret.Status) {
         case KeyCredentialStatus.Success:
            return WinHello_RetrievePrivateKeyParams(strKeyId, ret.Credential);
         case KeyCredentialStatus.UnknownError:
            strErrMsg = _CONST_strWinHelloMsg_UnknownError;
            break;
         case KeyCredentialStatus.SecurityDeviceLocked:
            strErrMsg = _CONST_strWinHelloMsg_SecurityDeviceLocked;
            break;
         case KeyCredentialStatus.UserPrefersPassword:
            strErrMsg = _CONST_strWinHelloMsg_UserPrefersPassword;
            break;
         case KeyCredentialStatus.UserCanceled:
            return null;
         }
         if (!string.IsNullOrEmpty(strErrMsg)) {
            throw new Exception(strErrMsg); // this will get handled by main catch and shown on control
         }
         return null;
      }

      Task<MessageBoxResult> WinHello_ConfirmReplaceOrKeepAsync(string strWinHelloKeyIdBase) {
         // An empty identifier selects the DEFAULT wording; otherwise the identifier is inserted
         // into the format.
         var strMsg = (string.IsNullOrEmpty(strWinHelloKeyIdBase)) ? _CONST_strWinHelloMsg_ReplaceOrKeep_DEFAULT : string.Format(_CONST_strWinHelloMsg_ReplaceOrKeep_UserKeyIdFmt, strWinHelloKeyIdBase);
         return ChInlineMsgBox.ShowAsync(LayoutRootGrid, strMsg + _CONST_strWinHelloMsg_ReplaceOrKeep_COMMON, null, MessageBoxImage.Warning, MessageBoxButton.YesNoCancel, WinHello_OnConfirmMsgBoxInit);
      }

      void WinHello_OnConfirmMsgBoxInit(ChInlineMsgBox InlineMsgBox) {
         InlineMsgBox.SetButtonText("Replace", "Keep", null);
      }

      /// <summary>
      /// Reads the modulus n and exponent e from the credential's PKCS#1 RSA public key. It returns
      /// null if decoding fails, which makes generation return false.
      /// </summary>
      IChPublicKeyAlgorithm_RSA_WH.PrivateKeyParams WinHello_RetrievePrivateKeyParams(string strWinHelloKeyId, KeyCredential keyCredential) {
         if (IChPublicKeyAlgorithm_RSA_WH.DecodePkcs1RsaPublicKeyBlob(keyCredential, out byte[] n, out byte[] e)) {
            return new IChPublicKeyAlgorithm_RSA_WH.PrivateKeyParams() {
               n = n,
               e = e,
               WindowsHelloKeyId = strWinHelloKeyId
            };
         }
         return null;
      }
   }
}
