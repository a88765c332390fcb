using System.ComponentModel;
using System.Windows.Media;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
    /// <summary>
    /// Configuration profile properties for terminal screen appearance
    /// </summary>
    public class IChConfigurationProfileProperties_SCREEN : IChNotifyPropertyChanged
    {
        private string m_strColorMapFileName = string.Empty;
        /// <summary>
        /// Color schemes defined in the specified color map file override the predefined colors
        /// </summary>
        public string ColorMapFileName
        {
            get => m_strColorMapFileName;
            set => SetValue(ref m_strColorMapFileName, value);
        }

        private IChColorMap m_ColorMap = new IChColorMap();
        /// <summary>
        /// The loaded color map instance
        /// </summary>
        public IChColorMap ColorMap
        {
            get => m_ColorMap;
        }

        private bool m_bOverrideColorScheme = false;
        /// <summary>
        /// Whether or not to use alternative color schemes
        /// </summary>
        public bool OverrideColorScheme
        {
            get => m_bOverrideColorScheme;
            set
            {
                if (SetValue(ref m_bOverrideColorScheme, value) && !m_bOverrideColorScheme)
                {
                    // Reset alternative color schemes to the default values
                    ResetAltScreenColors();
                }
            }
        }

        private IChColorMap.IChScreenColors m_AltScreenColors = new IChColorMap.IChScreenColors();
        /// <summary>
        /// Alternative color schemes to replace the pre-defined colors
        /// </summary>
        public IChColorMap.IChScreenColors AltScreenColors
        {
            get => m_AltScreenColors;
        }

        /// <summary>
        /// Resulting foreground text colors
        /// </summary>
        public Color TextColor
        {
            get => m_bOverrideColorScheme ? m_AltScreenColors.Text : m_ColorMap.ScreenColors.Text;
        }

        /// <summary>
        /// Resulting background colors
        /// </summary>
        public Color BackgroundColor
        {
            get => m_bOverrideColorScheme ? m_AltScreenColors.Background : m_ColorMap.ScreenColors.Background;
        }

        /// <summary>
        /// Resulting background opacity percentages
        /// </summary>
        public int BackgroundOpacity
        {
            get => m_bOverrideColorScheme ? m_AltScreenColors.BackgroundOpacity : m_ColorMap.ScreenColors.BackgroundOpacity;
        }

        /// <summary>
        /// Resulting cursor color
        /// </summary>
        public Color CursorColor
        {
            get => m_bOverrideColorScheme ? m_AltScreenColors.Cursor : m_ColorMap.ScreenColors.Cursor;
        }

        /// <summary>
        /// Resulting selection background color
        /// </summary>
        public Color SelectionColor
        {
            get => m_bOverrideColorScheme ? m_AltScreenColors.Selection : m_ColorMap.ScreenColors.Selection;
        }

        private string? m_strBackgroundFileName;
        /// <summary>
        /// File name of the image to be used as background visuals. Overriding the color scheme settings if specified
        /// </summary>
        public string? BackgroundFileName
        {
            get => m_strBackgroundFileName;
            set => SetValue(ref m_strBackgroundFileName, value);
        }

        private Color? m_clAccentColor;
        /// <summary>
        /// Accent color to use instead of the standard exclamation red
        /// </summary>
        public Color? AccentColor
        {
            get => m_clAccentColor;
            set => SetValue(ref m_clAccentColor, value);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public IChConfigurationProfileProperties_SCREEN()
        {
            ResetAltScreenColors();

            m_ColorMap.ScreenColors.PropertyChanged += ScreenColors_PropertyChanged;
            m_AltScreenColors.PropertyChanged += AltScreenColors_PropertyChanged;
        }
        private void ScreenColors_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged($"ScreenColors.{e.PropertyName}");
        }
        private void AltScreenColors_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged($"{nameof(AltScreenColors)}.{e.PropertyName}");
        }

        /// <summary>
        /// Set terminal screen appearance parameters to the default values
        /// </summary>
        public void Reset()
        {
            ColorMapFileName = string.Empty;
            OverrideColorScheme = false;
            ResetColorMap();
            BackgroundFileName = null;
            AccentColor = null;
        }

        /// <summary>
        /// Resets alternative color schemes to the current values of the loaded color map
        /// </summary>
        private void ResetAltScreenColors()
        {
            m_AltScreenColors.CopyFrom(m_ColorMap.ScreenColors);
        }

        /// <summary>
        /// Load color schemes
        /// </summary>
        /// <param name="HomeFolderManager">Home folder path manager</param>
        public void LoadColorMap(IChHomeFolderManager HomeFolderManager)
        {
            try
            {
                if (!string.IsNullOrEmpty(ColorMapFileName))
                {
                    m_ColorMap.LoadFromFile(HomeFolderManager.GetAbsFilePath(
                        IChHomeFolderManager.EnumHomeFolder.ColorMap, ColorMapFileName));
                    if (!OverrideColorScheme)
                    {
                        // Reset alternative color schemes to the default values
                        ResetAltScreenColors();
                    }
                    return;
                }
            }
            catch { }

            ResetColorMap();
        }

        /// <summary>
        /// Reset all color schemes
        /// </summary>
        private void ResetColorMap()
        {
            m_ColorMap.Reset();
            if (!OverrideColorScheme)
            {
                // Reset alternative color schemes to the default values
                ResetAltScreenColors();
            }
        }

        /// <summary>
        /// Returns a sRGB color instance corresponding to one of the 16 colors
        /// </summary>
        /// <param name="enColor">The specified color</param>
        /// <param name="bIsBright">Whether to use brighten version</param>
        /// <returns>The resulting color instance</returns>
        public Color MapToColor16(EnumColor enColor, bool bIsBright)
        {
            return m_ColorMap.GetAsColor16(enColor, bIsBright);
        }

        /// <summary>
        /// Returns a sRGB color instance corresponding to one of the 256 lookup table indices
        /// </summary>
        /// <param name="btColorIndex">The specified color index</param>
        /// <returns>The resulting color instance</returns>
        public Color MapToColor256(byte btColorIndex)
        {
            return m_ColorMap.GetAsColor256(btColorIndex);
        }
    }
}
