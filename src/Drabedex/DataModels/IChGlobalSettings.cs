/*
 * Holds the program's global settings in nested groups and reads and writes them as one XML file
 * in the home folder. The root subscribes to each group's PropertyChanged, relays the change under
 * the group's name and sets IsModified; the general group relays its background group in the same
 * way. LoadFromHomeFolder resets to defaults, lets XmlHelper feed each element to OnReadXmlElement
 * by path, then clears IsModified. SaveToFile writes the values into the existing file's elements
 * and clears IsModified once the file is written.
 */
using ValvoVia;
using ValvoVia.Terminal;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Drabedex.DataModels
{
    /// <summary>
    /// Background image choices, stored as the attributes of the General/Background element.
    /// </summary>
    public class IChGlobalBaseSettings_BACKGROUND : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Description gives each mode's shown text, while the file stores the member name, so
        /// renaming a member changes what is saved.
        /// </summary>
        public enum EnumMode
        {
            [Description("None")] None,
            [Description("Selected image")] SelectedImage,
            [Description("Random image")] RandomImage
        }

        private EnumMode m_enMode = EnumMode.None;
        private string m_strImageFolderPath = string.Empty;
        private string m_strImageFileName = string.Empty;
        private bool m_bSearchSubfolders;
        private bool m_bAlwaysOpaque;
        /// <summary>
        /// Defaults to true, the same default that Reset and LoadFromXml use.
        /// </summary>
        private bool m_bTintedTitleBarBackground = true;

        public EnumMode Mode
        {
            get => m_enMode;
            set
            {
                // The derived flag is raised only when SetValue reports a change, so bindings on
                // IsImageBackgroundModeSelected refresh together with Mode.
                if (SetValue(ref m_enMode, value))
                    NotifyPropertyChanged(nameof(IsImageBackgroundModeSelected));
            }
        }

        public bool IsImageBackgroundModeSelected => m_enMode != EnumMode.None;

        public string ImageFolderPath { get => m_strImageFolderPath; set => SetValue(ref m_strImageFolderPath, value ?? string.Empty); }
        public string ImageFileName { get => m_strImageFileName; set => SetValue(ref m_strImageFileName, value ?? string.Empty); }
        public bool SearchSubfolders { get => m_bSearchSubfolders; set => SetValue(ref m_bSearchSubfolders, value); }
        public bool AlwaysOpaque { get => m_bAlwaysOpaque; set => SetValue(ref m_bAlwaysOpaque, value); }
        public bool TintedTitleBarBackground { get => m_bTintedTitleBarBackground; set => SetValue(ref m_bTintedTitleBarBackground, value); }

        public void Reset()
        {
            Mode = EnumMode.None;
            // The chained assignment gives both properties the empty string.
            ImageFolderPath = ImageFileName = string.Empty;
            SearchSubfolders = AlwaysOpaque = false;
            TintedTitleBarBackground = true;
        }

        /// <summary>
        /// Reads the attributes of the element XmlSource is on, passing each parser the same
        /// default that Reset sets.
        /// </summary>
        public void LoadFromXml(XmlReader XmlSource)
        {
            Mode = SharedUtil.GetEnumFromName(XmlSource["Mode"], EnumMode.None);
            ImageFolderPath = StringUtil.NoNull(XmlSource["ImageFolderPath"]);
            ImageFileName = StringUtil.NoNull(XmlSource["ImageFileName"]);
            SearchSubfolders = StringToValueHelper.ToBool(XmlSource["SearchSubfolders"], false);
            AlwaysOpaque = StringToValueHelper.ToBool(XmlSource["AlwaysOpaque"], false);
            TintedTitleBarBackground = StringToValueHelper.ToBool(XmlSource["TintedTitleBarBackground"], true);
        }

        public void SaveToXml(XElement XmlNode)
        {
            XmlNode.SetAttributeValue("Mode", Mode.ToString());
            XmlNode.SetAttributeValue("ImageFolderPath", ImageFolderPath);
            XmlNode.SetAttributeValue("ImageFileName", ImageFileName);
            // Booleans are written through ToIntString and read back through ToBool.
            XmlNode.SetAttributeValue("SearchSubfolders", StringToValueHelper.ToIntString(SearchSubfolders));
            XmlNode.SetAttributeValue("AlwaysOpaque", StringToValueHelper.ToIntString(AlwaysOpaque));
            XmlNode.SetAttributeValue("TintedTitleBarBackground", StringToValueHelper.ToIntString(TintedTitleBarBackground));
        }
    }

    public class IChGlobalSettings_GENERAL : IChNotifyPropertyChanged
    {
        public enum EnumColorTheme
        {
            [Description("Dark")] Dark,
            [Description("Light")] Light,
            [Description("System")] System
        }

        private EnumColorTheme m_enColorTheme = EnumColorTheme.System;

        public EnumColorTheme ColorTheme { get => m_enColorTheme; set => SetValue(ref m_enColorTheme, value); }

        public IChGlobalBaseSettings_BACKGROUND BACKGROUND { get; } = new();

        public IChGlobalSettings_GENERAL()
        {
            // Background changes are raised again on GENERAL's own PropertyChanged, so they reach
            // the root's handler and mark the settings modified.
            BACKGROUND.PropertyChanged += (sender, e) => NotifyPropertyChanged(sender, [BACKGROUND], [nameof(BACKGROUND)], e.PropertyName);
        }
    }

    public class IChGlobalSettings_FILE_TRANSFER : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Used as the initial value, by Reset, and when the FileTransfer element has no
        /// FileSystemSafeCharMap attribute.
        /// </summary>
        public const string DefaultFileSystemSafeCharMap = "＼／：★？＂＜＞｜";

        private string m_strFileSystemSafeCharMap = DefaultFileSystemSafeCharMap;

        // The replacements, in order, for \ / : * ? " < > | in downloaded file names.
        public string FileSystemSafeCharMap { get => m_strFileSystemSafeCharMap; set => SetValue(ref m_strFileSystemSafeCharMap, value ?? string.Empty); }
    }

    /// <summary>
    /// These values are only stored here; nothing in this class acts on them.
    /// </summary>
    public class IChGlobalSettings_LOGIN_AGENT : IChNotifyPropertyChanged
    {
        private bool m_bCacheSSHLoginData;
        private bool m_bSSHAgentForwarding;

        public bool CacheSSHLoginData { get => m_bCacheSSHLoginData; set => SetValue(ref m_bCacheSSHLoginData, value); }
        public bool SSHAgentForwarding { get => m_bSSHAgentForwarding; set => SetValue(ref m_bSSHAgentForwarding, value); }
    }

    /// <summary>
    /// The program's global settings, saved in the home folder.
    /// </summary>
    public class IChGlobalSettings : IChNotifyPropertyChanged
    {
        private const string _CONST_strXmlNodeName_ROOT = "DrabedexGlobalSettings";

        private bool m_bIsModified;
        /// <summary>
        /// This flag is not loaded, saved or reset by this class.
        /// </summary>
        private bool m_bHasPassphraseMasterKey;

        public IChGlobalSettings_GENERAL GENERAL { get; } = new();
        public IChGlobalSettings_TERMINAL TERMINAL { get; } = new();
        public IChGlobalSettings_FILE_TRANSFER FILE_TRANSFER { get; } = new();
        public IChGlobalSettings_LOGIN_AGENT LOGIN_AGENT { get; } = new();
        public IChLocalPrint.IChSettings PRINT { get; } = new();

        /// <summary>
        /// Empty until LoadFromHomeFolder sets it; SaveToFile() without a path resolves the file
        /// from this folder.
        /// </summary>
        public string HomeFolder { get; private set; } = string.Empty;

        public bool HasPassphraseMasterKey { get => m_bHasPassphraseMasterKey; set => SetValue(ref m_bHasPassphraseMasterKey, value); }

        public bool IsModified { get => m_bIsModified; set => SetValue(ref m_bIsModified, value); }

        public IChGlobalSettings()
        {
            // The groups are get-only and never replaced, so these subscriptions, made once, stay
            // valid for the object's whole life.
            GENERAL.PropertyChanged += MemberPropertyChanged;
            TERMINAL.PropertyChanged += MemberPropertyChanged;
            FILE_TRANSFER.PropertyChanged += MemberPropertyChanged;
            LOGIN_AGENT.PropertyChanged += MemberPropertyChanged;
            PRINT.PropertyChanged += MemberPropertyChanged;
        }

        private void MemberPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(sender,
                [GENERAL, TERMINAL, FILE_TRANSFER, LOGIN_AGENT, PRINT],
                [nameof(GENERAL), nameof(TERMINAL), nameof(FILE_TRANSFER), nameof(LOGIN_AGENT), nameof(PRINT)],
                e.PropertyName);
            // Every nested change marks the settings modified, including changes made by Reset and
            // while loading.
            IsModified = true;
        }

        /// <summary>
        /// Restores each group's defaults without clearing IsModified; HomeFolder and
        /// HasPassphraseMasterKey keep their values.
        /// </summary>
        public void Reset()
        {
            GENERAL.ColorTheme = IChGlobalSettings_GENERAL.EnumColorTheme.System;
            GENERAL.BACKGROUND.Reset();
            TERMINAL.Reset();
            FILE_TRANSFER.FileSystemSafeCharMap = IChGlobalSettings_FILE_TRANSFER.DefaultFileSystemSafeCharMap;
            LOGIN_AGENT.CacheSSHLoginData = LOGIN_AGENT.SSHAgentForwarding = false;
            PRINT.Reset();
        }

        /// <summary>Reads the settings saved in the given home folder (the defaults where none are saved).</summary>
        public virtual void LoadFromHomeFolder(string strAbsHomeFolderPath)
        {
            HomeFolder = strAbsHomeFolderPath ?? string.Empty;
            // Resetting first means any element or attribute the file lacks keeps its default
            // rather than a value from an earlier load.
            Reset();

            string strAbsFilePath = IChAppHomeFolderManager.GetAbsFilePath_GlobalSettings(HomeFolder);
            // Without a file, the values stay at the defaults that Reset set.
            if (File.Exists(strAbsFilePath))
                XmlHelper.ReadXmlFromFile(strAbsFilePath, _CONST_strXmlNodeName_ROOT, OnReadXmlElement);

            // Cleared last, because Reset and the reads above set members and so mark the settings
            // modified.
            IsModified = false;
        }

        /// <summary>
        /// Element paths are relative to the root; for example, General/Background is the
        /// Background element inside General. Paths not listed are ignored, and every call returns
        /// true.
        /// </summary>
        private bool OnReadXmlElement(string strCurrentElementPath, XmlReader XmlSource, object objReadArgs)
        {
            switch (strCurrentElementPath)
            {
                case "General":
                    GENERAL.ColorTheme = SharedUtil.GetEnumFromName(XmlSource["ColorTheme"], IChGlobalSettings_GENERAL.EnumColorTheme.System);
                    break;
                case "General/Background":
                    GENERAL.BACKGROUND.LoadFromXml(XmlSource);
                    break;
                case "Terminal":
                    TERMINAL.LoadFromXml(XmlSource);
                    break;
                case "FileTransfer":
                    // Only a missing attribute gives the default; an empty one is kept as an empty
                    // map.
                    FILE_TRANSFER.FileSystemSafeCharMap = XmlSource["FileSystemSafeCharMap"] ?? IChGlobalSettings_FILE_TRANSFER.DefaultFileSystemSafeCharMap;
                    break;
                case "LoginAgent":
                    LOGIN_AGENT.CacheSSHLoginData = StringToValueHelper.ToBool(XmlSource["CacheSSHLoginData"], false);
                    LOGIN_AGENT.SSHAgentForwarding = StringToValueHelper.ToBool(XmlSource["SSHAgentForwarding"], false);
                    break;
                case "Print":
                    // Print is read here attribute by attribute, using the same names that
                    // SaveToFile writes.
                    PRINT.Mode = SharedUtil.GetEnumFromName(XmlSource["Mode"], IChLocalPrint.EnumMode.None);
                    PRINT.FontName = XmlSource["FontName"] ?? IChLocalPrint.DefaultFontName;
                    PRINT.FontSize = StringToValueHelper.ToDouble(XmlSource["FontSize"], IChLocalPrint.DefaultFontSize);
                    PRINT.PaperMarginLeft = StringToValueHelper.ToDouble(XmlSource["PaperMarginLeft"], IChLocalPrint.DefaultPaperMargin);
                    PRINT.PaperMarginTop = StringToValueHelper.ToDouble(XmlSource["PaperMarginTop"], IChLocalPrint.DefaultPaperMargin);
                    PRINT.PaperMarginRight = StringToValueHelper.ToDouble(XmlSource["PaperMarginRight"], IChLocalPrint.DefaultPaperMargin);
                    PRINT.PaperMarginBottom = StringToValueHelper.ToDouble(XmlSource["PaperMarginBottom"], IChLocalPrint.DefaultPaperMargin);
                    PRINT.PrinterAddress = StringUtil.NoNull(XmlSource["PrinterAddress"]);
                    PRINT.PrinterPort = StringToValueHelper.ToInt(XmlSource["PrinterPort"], IChLocalPrint.DefaultRawNetworkPrinterPort);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Saves to the settings file path derived from HomeFolder.
        /// </summary>
        public void SaveToFile() => SaveToFile(IChAppHomeFolderManager.GetAbsFilePath_GlobalSettings(HomeFolder));

        public void SaveToFile(string strAbsFilePath)
        {
            // Makes sure the settings file's folder exists before the file is read or written.
            Directory.CreateDirectory(Path.GetDirectoryName(strAbsFilePath));
            // Values are written into the loaded document's elements rather than into a new
            // document, so content not set below is saved back as it was.
            XDocument xmlDoc = XmlHelper.LoadXmlFromFile(strAbsFilePath, true);
            XElement xmlRoot = xmlDoc.GetXmlNode(true, _CONST_strXmlNodeName_ROOT);

            XElement xmlGeneral = xmlRoot.GetXmlNode(true, "General");
            // XElement.RemoveAll drops General's attributes and child elements, so the Background
            // element is rebuilt from scratch.
            xmlGeneral.RemoveAll();
            xmlGeneral.SetAttributeValue("ColorTheme", GENERAL.ColorTheme.ToString());
            GENERAL.BACKGROUND.SaveToXml(xmlGeneral.GetXmlNode(true, "Background"));

            // The terminal group is handed the root and writes its own part there.
            TERMINAL.SaveToXml(xmlRoot);

            // Only this attribute is set, so any other attributes already on FileTransfer remain.
            xmlRoot.GetXmlNode(true, "FileTransfer").SetAttributeValue("FileSystemSafeCharMap", FILE_TRANSFER.FileSystemSafeCharMap);

            XElement xmlLoginAgent = xmlRoot.GetXmlNode(true, "LoginAgent");
            xmlLoginAgent.SetAttributeValue("CacheSSHLoginData", StringToValueHelper.ToIntString(LOGIN_AGENT.CacheSSHLoginData));
            xmlLoginAgent.SetAttributeValue("SSHAgentForwarding", StringToValueHelper.ToIntString(LOGIN_AGENT.SSHAgentForwarding));

            XElement xmlPrint = xmlRoot.GetXmlNode(true, "Print");
            xmlPrint.SetAttributeValue("Mode", PRINT.Mode.ToString());
            xmlPrint.SetAttributeValue("FontName", PRINT.FontName);
            // Invariant culture keeps a dot as the decimal separator whatever the user's locale.
            xmlPrint.SetAttributeValue("FontSize", PRINT.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlPrint.SetAttributeValue("PaperMarginLeft", PRINT.PaperMarginLeft.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlPrint.SetAttributeValue("PaperMarginTop", PRINT.PaperMarginTop.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlPrint.SetAttributeValue("PaperMarginRight", PRINT.PaperMarginRight.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlPrint.SetAttributeValue("PaperMarginBottom", PRINT.PaperMarginBottom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlPrint.SetAttributeValue("PrinterAddress", PRINT.PrinterAddress);
            xmlPrint.SetAttributeValue("PrinterPort", PRINT.PrinterPort.ToString());

            XmlHelper.SaveXmlToFile(xmlDoc, strAbsFilePath);
            // Cleared only after the write returns; if the write throws, IsModified stays true.
            IsModified = false;
        }
    }
}
