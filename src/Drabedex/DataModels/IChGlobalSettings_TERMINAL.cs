/*
 * Keeps the terminal settings (default profile name, scrollback buffer size, auto-clear flag) on
 * top of the inherited options, and moves them and four inherited terminal flags to and from XML.
 * Every setter goes through the inherited SetValue. LoadFromXml reads the attributes of the
 * reader's current element. SaveToXml writes the same attribute names into a "Terminal" child
 * element.
 */
using ValvoVia;
using static ValvoVia.Terminal.IChTerminal;
using System.Xml;
using System.Xml.Linq;

namespace Drabedex.DataModels
{
    public class IChGlobalSettings_TERMINAL : IChOptions
    {
        private string m_strDefaultConfigurationProfileName = string.Empty;
        /// <summary>
        /// Same constant as in Reset and as the LoadFromXml fallback, so all three paths agree on
        /// the default size.
        /// </summary>
        private int m_iScrollbackBufferSize = ValvoVia.Terminal.TerminalConst.DefaultScrollbackBufferSize;
        private bool m_bAutoClearScrollbackBuffer = true;

        #region Properties: Terminal

        public string DefaultConfigurationProfileName
        {
            get { return m_strDefaultConfigurationProfileName; }
            // The name passed to SetValue is a literal string, so renaming the property means
            // updating it by hand.
            set { SetValue(ref m_strDefaultConfigurationProfileName, value, "DefaultConfigurationProfileName"); }
        }

        public int ScrollbackBufferSize
        {
            get { return m_iScrollbackBufferSize; }
            set { SetValue(ref m_iScrollbackBufferSize, value, "ScrollbackBufferSize"); }
        }

        public bool AutoClearScrollbackBuffer
        {
            get { return m_bAutoClearScrollbackBuffer; }
            set { SetValue(ref m_bAutoClearScrollbackBuffer, value, "AutoClearScrollbackBuffer"); }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Calls the base reset first, then sets the three fields back to the same values as their
        /// initializers.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            DefaultConfigurationProfileName = string.Empty;
            ScrollbackBufferSize = ValvoVia.Terminal.TerminalConst.DefaultScrollbackBufferSize;
            AutoClearScrollbackBuffer = true;
        }
        #endregion

        #region XML Methods
        /// <summary>
        /// Each helper call takes the attribute text plus a fallback value. For this class's own
        /// properties the fallbacks match the field initializers.
        /// </summary>
        public void LoadFromXml(XmlReader XmlSource)
        {
            // Terminal Options.
            UseLeftAltAsUnixMeta = StringToValueHelper.ToBool(XmlSource["UseLeftAltAsUnixMeta"], false);
            AutoCopyToClipboard = StringToValueHelper.ToBool(XmlSource["AutoCopyToClipboard"], false);
            TrimClipboardPaste = StringToValueHelper.ToBool(XmlSource["TrimClipboardPaste"], true);
            EnableRightClickPaste = StringToValueHelper.ToBool(XmlSource["EnableRightClickPaste"], false);

            // Default.
            DefaultConfigurationProfileName = StringUtil.NoNull(XmlSource["DefaultConfigurationProfileName"]);
            ScrollbackBufferSize = StringToValueHelper.ToInt(XmlSource["ScrollbackBufferSize"], ValvoVia.Terminal.TerminalConst.DefaultScrollbackBufferSize);
            AutoClearScrollbackBuffer = StringToValueHelper.ToBool(XmlSource["AutoClearScrollbackBuffer"], true);
        }

        public void SaveToXml(XElement XmlRootItem)
        {
            // The parameter is reassigned to the "Terminal" child. If that lookup gives null,
            // nothing is written.
            XmlRootItem = XmlHelper.GetXmlNode(XmlRootItem, true, "Terminal");
            if (XmlRootItem == null)
            {
                return;
            }
            // RemoveAll drops the old attributes and children, so settings from an earlier save
            // are not carried over.
            XmlRootItem.RemoveAll();

            // Terminal Options.
            XmlRootItem.SetAttributeValue("UseLeftAltAsUnixMeta", StringToValueHelper.ToIntString(UseLeftAltAsUnixMeta));
            XmlRootItem.SetAttributeValue("AutoCopyToClipboard", StringToValueHelper.ToIntString(AutoCopyToClipboard));
            XmlRootItem.SetAttributeValue("TrimClipboardPaste", StringToValueHelper.ToIntString(TrimClipboardPaste));
            XmlRootItem.SetAttributeValue("EnableRightClickPaste", StringToValueHelper.ToIntString(EnableRightClickPaste));

            // Default.
            XmlRootItem.SetAttributeValue("DefaultConfigurationProfileName", DefaultConfigurationProfileName);
            // The size is written with ToString and read back with StringToValueHelper.ToInt.
            XmlRootItem.SetAttributeValue("ScrollbackBufferSize", ScrollbackBufferSize.ToString());
            XmlRootItem.SetAttributeValue("AutoClearScrollbackBuffer", StringToValueHelper.ToIntString(AutoClearScrollbackBuffer));
        }
        #endregion
    }
}
