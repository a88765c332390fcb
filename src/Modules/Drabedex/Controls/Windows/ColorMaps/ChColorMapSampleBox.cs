/*
 * A templated control that previews a terminal color map and font settings on a four-row,
 * view-only TerminalScreen taken from the template part "OutputTerminalScreen". On that screen's
 * first Loaded event, it builds a fresh configuration profile from this control's dependency
 * properties and from any color map queued earlier. It applies the profile and writes
 * ANSI-formatted sample text. After that, OnPropertyChanged pushes each property change straight
 * to the screen. Color items raised by an INotifyPropertyChanged DataContext are applied one at a
 * time. CopyColors calls made before the screen exists are stored in m_SourceColorMap and applied
 * once during initialization.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ValvoVia;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session.ConfigurationProfile;
using ValvoVia.Text;

namespace Drabedex.Controls
{
    public class ChColorMapSampleBox : Control
    {
        /// <summary>
        /// Changing this converts it to pixels and stores the result in FontSize; that in turn
        /// re-enters OnPropertyChanged and reaches the screen.
        /// </summary>
        public static readonly DependencyProperty FontSizeInPointsProperty
            = DependencyProperty.Register("FontSizeInPoints", typeof(double), typeof(ChColorMapSampleBox));

        public double FontSizeInPoints
        {
            get { return (double)GetValue(FontSizeInPointsProperty); }
            set { SetValue(FontSizeInPointsProperty, value); }
        }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static readonly DependencyProperty UseBoldFontStyleProperty 
            = DependencyProperty.Register("UseBoldFontStyle", typeof(bool), typeof(ChColorMapSampleBox)
                , new PropertyMetadata(true));

        public bool UseBoldFontStyle
        {
            get { return (bool)GetValue(UseBoldFontStyleProperty); }
            set { SetValue(UseBoldFontStyleProperty, value); }
        }

        /// <summary>
        /// Percentage from 0 to 100 that scales the alpha of the screen background. Defaults to
        /// 100, which is fully opaque.
        /// </summary>
        public static readonly DependencyProperty BackgroundOpacityProperty
            = DependencyProperty.Register("BackgroundOpacity", typeof(int)
                , typeof(ChColorMapSampleBox) , new PropertyMetadata(100));

        public int BackgroundOpacity
        {
            get { return (int)GetValue(BackgroundOpacityProperty); }
            set { SetValue(BackgroundOpacityProperty, value); }
        }

        public static readonly DependencyProperty CursorColorProperty
            = DependencyProperty.Register("CursorColor", typeof(Color), typeof(ChColorMapSampleBox)
            , new PropertyMetadata(IChColorMap.DefaultCursorColor));

        public Color CursorColor
        {
            get { return (Color)GetValue(CursorColorProperty); }
            set { SetValue(CursorColorProperty, value); }
        }

        public static readonly DependencyProperty SelectionColorProperty
            = DependencyProperty.Register("SelectionColor", typeof(Color), typeof(ChColorMapSampleBox)
            , new PropertyMetadata(IChColorMap.DefaultSelectionColor));

        public Color SelectionColor
        {
            get { return (Color)GetValue(SelectionColorProperty); }
            set { SetValue(SelectionColorProperty, value); }
        }

        /// <summary>
        /// Set in OnApplyTemplate and null before it; CopyColors and the property-change paths test
        /// it to decide between queuing and applying.
        /// </summary>
        TerminalScreen m_CTRL_TerminalScreen;

        /// <summary>
        /// Row count passed to EnableViewOnlyMode, matching the four lines produced by
        /// BuildSampleTextBytes.
        /// </summary>
        const int _CONST_iScreenHeight = 4;


        /// <summary>
        /// Holds a color map from CopyColors that arrived before the screen existed.
        /// InitTerminalScreen applies it and clears it, so it is used at most once.
        /// </summary>
        IChColorMap m_SourceColorMap;

        public ChColorMapSampleBox()
        {
            this.DefaultStyleKey = typeof(ChColorMapSampleBox);
        }

        /// <summary>
        /// A direct cast, so a missing child gives null and a child of the wrong type throws.
        /// </summary>
        public T GetTemplateChildAs<T>(string strChildName) where T : DependencyObject
        {
            return (T)this.GetTemplateChild(strChildName);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Initialization waits for Loaded; the handler unsubscribes itself, so it runs once
            // per applied template.
            m_CTRL_TerminalScreen = this.GetTemplateChildAs<TerminalScreen>("OutputTerminalScreen");
            m_CTRL_TerminalScreen.Loaded += TerminalScreen_Loaded;
        }

        private void TerminalScreen_Loaded(object sender, RoutedEventArgs e)
        {
            m_CTRL_TerminalScreen.Loaded -= TerminalScreen_Loaded;
            InitTerminalScreen();
        }

        /// <summary>
        /// Starts from a new default profile, overwrites its screen colors and font with this
        /// control's values, then applies the profile.
        /// </summary>
        void InitTerminalScreen()
        {
            IChConfigurationProfile profile_sample = new();

            var colors_sample = profile_sample.SCREEN.ColorMap.ScreenColors;

            // Non-solid or null brushes fall back to the IChColorMap default text and background
            // colors.
            colors_sample.Text = (this.Foreground as SolidColorBrush)?.Color
                ?? IChColorMap.DefaultTextColor;
            colors_sample.Background = (this.Background as SolidColorBrush)?.Color
                ?? IChColorMap.DefaultBackgroundColor;
            colors_sample.BackgroundOpacity = this.BackgroundOpacity;
            colors_sample.Cursor = this.CursorColor;
            colors_sample.Selection = this.SelectionColor;

            UpdateTerminalScreenBackground();

            // A queued map is applied after the basic screen colors, so its values take precedence
            // over them.
            if (m_SourceColorMap != null)
            {
                profile_sample.SCREEN.ColorMap.SetColors(m_SourceColorMap);
                m_SourceColorMap = null;
            }

            profile_sample.SCREEN.FONT.FontName = this.FontFamily.ToString();
            profile_sample.SCREEN.FONT.FontSize = this.FontSizeInPoints; // FontSize in pt
            profile_sample.SCREEN.FONT.UseBoldFontStyle = this.UseBoldFontStyle;

            m_CTRL_TerminalScreen.ApplyConfigurationProfile(profile_sample);

            // Terminal options come from the global settings, and the encoding is fixed to UTF-8
            // to match the bytes built by BuildSampleTextBytes.
            m_CTRL_TerminalScreen.TERM.SetOptions(App.GlobalSettings.TERMINAL);
            m_CTRL_TerminalScreen.TERM.SetCharacterEncoding(CharacterEncoding.CodePage.utf8);

            m_CTRL_TerminalScreen.IsLineAutoWrapEnabled = false;
            m_CTRL_TerminalScreen.LineTrimMode = TerminalView.EnumLineTrimMode.None;
            m_CTRL_TerminalScreen.EnableViewOnlyMode(_CONST_iScreenHeight);
            m_CTRL_TerminalScreen.CreateCaret();
            SetSampleText();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            switch (e.Property.Name)
            {
                // Only this case and DataContext run before the screen exists; every other change
                // is ignored until then and picked up by InitTerminalScreen.
                case nameof(FontSizeInPoints):
                    this.FontSize = UIHelper.GetFontPointSizeInPixels((double)e.NewValue);
                    break;
                case nameof(DataContext):
                    {
                        if (e.OldValue is INotifyPropertyChanged oldSource)
                        {
                            oldSource.PropertyChanged -= DataContext_PropertyChanged;
                        }
                        if (e.NewValue is INotifyPropertyChanged newSource)
                        {
                            // Removing the handler before adding it keeps one subscription when
                            // the same source is assigned again.
                            newSource.PropertyChanged -= DataContext_PropertyChanged;
                            newSource.PropertyChanged += DataContext_PropertyChanged;
                        }
                    }
                    break;
                default:
                    if (m_CTRL_TerminalScreen != null)
                    {
                        switch (e.Property.Name)
                        {
                            case nameof(this.Foreground):
                                m_CTRL_TerminalScreen.Foreground = (Brush)e.NewValue;
                                break;
                            case nameof(this.Background):
                            case nameof(this.BackgroundOpacity):
                                {
                                    UpdateTerminalScreenBackground();
                                }
                                break;
                            case nameof(this.CursorColor):
                                m_CTRL_TerminalScreen.CursorColor = (Color)e.NewValue;
                                break;
                            case nameof(this.SelectionColor):
                                m_CTRL_TerminalScreen.SelectionColor = (Color)e.NewValue;
                                break;
                            case nameof(this.FontFamily):
                                m_CTRL_TerminalScreen.FontFamily = (FontFamily)e.NewValue;
                                break;
                            // A new font size changes the screen's full height, so the height cap
                            // is recalculated through UIHelper.DispatchToUI.
                            case nameof(this.FontSize):
                                {
                                    m_CTRL_TerminalScreen.FontSize = this.FontSize;
                                    UIHelper.DispatchToUI(this, UpdateSampleTextBoxHeight);
                                }
                                break;
                            case nameof(this.UseBoldFontStyle):
                                m_CTRL_TerminalScreen.UseBoldFontStyleForTextAttribute = this.UseBoldFontStyle;
                                RedrawTerminalScreen();
                                break;
                        }
                    }
                    break;
            }
        }

        private void UpdateTerminalScreenBackground()
        {
            if (m_CTRL_TerminalScreen != null)
            {
                if (this.Background is SolidColorBrush BKBRUSH_bg)
                {
                    // The opacity percentage becomes an alpha byte and is truncated. For example,
                    // 50 gives (byte)(255 * 50 / 100.0) = (byte)127.5 = 127, and 100 gives 255.
                    // Non-solid backgrounds are ignored.
                    m_CTRL_TerminalScreen.Background = new SolidColorBrush(Color.FromArgb((byte)(255 * this.BackgroundOpacity / 100.0)
                        , BKBRUSH_bg.Color.R, BKBRUSH_bg.Color.G, BKBRUSH_bg.Color.B));
                }
            }
        }

        /// <summary>
        /// Reacts only when the sender is a single color item; other senders are ignored.
        /// </summary>
        private void DataContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is IChColorMap.IChColorItem PropertyChangedSource)
            {
                UpdateColorMap(PropertyChangedSource);
            }
        }

        /// <summary>
        /// Updates one entry of the screen's color map and redraws. Null items are ignored.
        /// </summary>
        public void UpdateColorMap(IChColorMap.IChColorItem SourceColorItem)
        {
            if (SourceColorItem != null)
            {
                m_CTRL_TerminalScreen.ColorMap.SetColor(SourceColorItem);
                RedrawTerminalScreen();
            }
        }

        /// <summary>
        /// Before the screen exists, the 16 colors are wrapped in a new IChColorMap and queued;
        /// otherwise they are applied and redrawn at once.
        /// </summary>
        public void CopyColors(IChColorMap.IChColor16 SourceColor16)
        {
            if (m_CTRL_TerminalScreen == null)
            {
                m_SourceColorMap = new IChColorMap(SourceColor16);
                return;
            }

            m_CTRL_TerminalScreen.ColorMap.SetColors(SourceColor16);
            RedrawTerminalScreen();
        }

        /// <summary>
        /// Same queue-or-apply rule as the IChColor16 overload. The queued object is kept as given,
        /// not copied here.
        /// </summary>
        public void CopyColors(IChColorMap SourceColorMap)
        {
            if (m_CTRL_TerminalScreen == null)
            {
                m_SourceColorMap = SourceColorMap;
                return;
            }

            m_CTRL_TerminalScreen.ColorMap.SetColors(SourceColorMap);
            RedrawTerminalScreen();
        }

        void RedrawTerminalScreen()
        {
            m_CTRL_TerminalScreen?.Redraw();
        }

        /// <summary>
        /// Clears the screen and its scrollback, feeds the sample bytes through the terminal parser
        /// with updates resumed, and parks the caret at home. It then recalculates the height.
        /// </summary>
        void SetSampleText()
        {
            m_CTRL_TerminalScreen.HideCaret();
            m_CTRL_TerminalScreen.ClearScreen(true);
            m_CTRL_TerminalScreen.ClearScrollback(0);

            byte[] ARR_Utf8Bytes = this.BuildSampleTextBytes();
            m_CTRL_TerminalScreen.TERM.PauseScreenUpdate(false);
            m_CTRL_TerminalScreen.TERM.Process(ARR_Utf8Bytes, 0, ARR_Utf8Bytes.Length);
            m_CTRL_TerminalScreen.MoveCaretHome();
            m_CTRL_TerminalScreen.ShowCaret();

            UIHelper.DispatchToUI(this, UpdateSampleTextBoxHeight);
        }

        void UpdateSampleTextBoxHeight()
        {
            System.ArgumentNullException.ThrowIfNull(m_CTRL_TerminalScreen, nameof(m_CTRL_TerminalScreen));

            // Limits the height to MaxHeight; the screen scrolls internally when its content is
            // taller.
            m_CTRL_TerminalScreen.Height = Math.Min(m_CTRL_TerminalScreen.FullHeight, this.MaxHeight);
        }

        /// <summary>
        /// Builds four lines of eight cells each: plain and bold character blocks, then the eight
        /// color names drawn in SGR foreground colors 30–37, plain and bold.
        /// </summary>
        byte[] BuildSampleTextBytes()
        {
            // 0::Normal, 1:Intense
            string[][] ARR_strBlockText = [
                // Normal
                ["ABCDEFG", "HIJKLMN", "OPQRSTU", "VWXYZ!\"", "#$%&'()", "*+,-./:", "<=>?[\\]", "^_`{|}~"],
                // Intense
                ["0123456", "789;abc", "defghij", "klmnopq", "rstuvwx", "yz@!\"#$", "%&'()*+", ",-./:<="]
            ];

            // 0::Normal, 1:Intense
            string[][] ARR_strColorNames = [
                ["Black", "Red", "Green", "Yellow", "Blue", "Purple", "Cyan", "White"],
                ["Black+", "Red+", "Green+", "Yellow+", "Blue+", "Purple+", "Cyan+", "White+"]
            ];

            // Lines are joined with CRLF and there is no trailing newline, so the text fills
            // exactly four rows.
            string strSampleText = string.Empty
                + this.GetTerminalEncodedText(ARR_strBlockText[0], EnumTextAttribute.None) + "\r\n"
                + this.GetTerminalEncodedText(ARR_strBlockText[1], EnumTextAttribute.Bold) + "\r\n"
                + this.GetTerminalEncodedText(ARR_strColorNames[0], EnumTextAttribute.None, true) + "\r\n"
                + this.GetTerminalEncodedText(ARR_strColorNames[1], EnumTextAttribute.Bold, true);

            return strSampleText.GetAsUtf8Bytes();
        }

        /// <summary>
        /// Joins the cells with " │ " and pads each cell to 7 characters. Each styled cell is
        /// wrapped in its SGR codes and ends with a reset.
        /// </summary>
        string GetTerminalEncodedText(string[] ARR_strBlock
            , ValvoVia.Terminal.EnumTextAttribute enTextAttribute, bool bApplyColor = false)
        {
            string strTextAttributeCSI;
            string strResults = string.Empty;

            for (int i = 0; i < ARR_strBlock.Length; i++)
            {
                if (strResults.Length > 0)
                {
                    strResults += " │ ";
                }

                // Recomputed for each cell so the color code added below never builds up across
                // iterations.
                strTextAttributeCSI =
                    (enTextAttribute & EnumTextAttribute.Bold) != 0 ? "\u001B[1m"
                        : string.Empty;

                if (bApplyColor)
                {
                    strTextAttributeCSI += ("\u001B[" + (30 + i) + "m");
                }

                strResults += (strTextAttributeCSI + ARR_strBlock[i].PadRight(7));

                // The reset is added only when some attribute was emitted, so plain cells carry no
                // escape codes.
                if (strTextAttributeCSI.Length > 0)
                {
                    strResults += "\u001B[0m";
                }
            }

            return strResults;
        }
    }
}
