using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
    /// <summary>
    /// Configuration profile properties for terminal fonts
    /// </summary>
    public class IChConfigurationProfileProperties_FONT : IChNotifyPropertyChanged
    {
        private string m_strFontName = "Consolas";
        /// <summary>
        /// Font name to use when drawing characters to the screen
        /// </summary>
        public string FontName
        {
            get => m_strFontName;
            set => SetValue(ref m_strFontName, value);
        }

        /// <summary>
        /// The default comes from TerminalConst.DefaultFontSize, the same constant Reset uses. Keep
        /// both in step so a fresh profile and a reset profile match.
        /// </summary>
        private double m_dFontSize = TerminalConst.DefaultFontSize;
        /// <summary>
        /// Font size (em) to use when drawing characters to the screen
        /// </summary>
        public double FontSize
        {
            get => m_dFontSize;
            // There is no range check here. Zero or negative sizes are stored as given.
            set => SetValue(ref m_dFontSize, value);
        }

        private bool m_bUseBoldFontStyle = true;
        /// <summary>
        /// Whether or not to use font’s bold style
        /// </summary>
        public bool UseBoldFontStyle
        {
            get => m_bUseBoldFontStyle;
            set => SetValue(ref m_bUseBoldFontStyle, value);
        }

        private CodePage m_enCharCodePage = CodePage.utf8;
        /// <summary>
        /// Different encoding to apply to incoming character bytes
        /// </summary>
        public CodePage CharCodePage
        {
            get => m_enCharCodePage;
            set => SetValue(ref m_enCharCodePage, value);
        }

        /// <summary>
        /// Set font configuration profile parameters to the default values
        /// </summary>
        public void Reset()
        {
            // Reset assigns through the setters rather than the fields, so SetValue runs for each
            // value. The literals here must match the field initializers above.
            FontName = "Consolas";
            FontSize = TerminalConst.DefaultFontSize;
            UseBoldFontStyle = true;
            CharCodePage = CodePage.utf8;
        }
    }
}
