/*
 * Holds a terminal's color palette and reads and writes it as XML. The palette has three parts: a
 * 16-slot map of normal and bright colors, a fixed 240-entry table that serves 256-color indices
 * 16 to 255, and screen-level colors (text, background, background opacity, cursor and selection).
 * Renderers resolve a color through the GetColor overloads, GetAsColor16 or GetAsColor256, where
 * the Bold and Dim attributes either move between the two halves of the 16-slot map or scale
 * lightness. LoadFromFile resets everything and then applies the attributes it finds. SaveToFile
 * writes the same attribute names from an IChScreenColors and an IChColor16, so a saved file loads
 * back into the same slots. The nested IChColor16 is an editable, change-notifying copy of the 16
 * colors, moved to and from the map with SetColors, CopyFrom and ToColor16Array.
 */
using System;
using System.Xml;
using System.Windows.Media;
using System.Xml.Linq;

namespace ValvoVia.Terminal
{
#pragma warning disable CA1416
    /// <summary>
    /// Owns one 16-slot color map and one IChScreenColors instance; the 256-color extension table
    /// is static and shared by all instances.
    /// </summary>
    public class IChColorMap
    {
        // 배경색 투명도
        public const int MinOpacity = 0;
        /// <summary>
        /// LoadFromFile clamps a loaded BackgroundOpacity into MinOpacity..MaxOpacity, and the
        /// parameterless IChScreenColors.Reset starts opacity at MaxOpacity.
        /// </summary>
        public const int MaxOpacity = 100;

        /// <summary>
        /// These four defaults seed IChScreenColors.Reset and are also passed as the fallback
        /// argument when LoadFromFile parses the matching attribute.
        /// </summary>
        public static readonly System.Windows.Media.Color DefaultTextColor             = System.Windows.Media.Colors.White;
        public static readonly System.Windows.Media.Color DefaultBackgroundColor       = System.Windows.Media.Colors.Black;
        public static readonly System.Windows.Media.Color DefaultCursorColor           = System.Windows.Media.Color.FromArgb(255, 50, 205, 50);
        public static readonly System.Windows.Media.Color DefaultSelectionColor        = System.Windows.Media.Color.FromArgb(255, 51, 153, 255);

        public const  byte  TextColorAlpha_FULL                 = 255;
        public const  byte  TextColorAlpha_ZERO                 = 0;
        public const  byte  TextColorAlpha_BlinkOn              = 254;
        public const  byte  TextColorAlpha_BlinkOff             = 51;

        public const string DefaultItemDisplayName              = "*Default";
        /// <summary>
        /// Offset between a normal slot and its bright twin in the 16-slot map, so slot 1 pairs
        /// with slot 9 and slot 7 with slot 15.
        /// </summary>
        private const int   _CONST_iBrightColorStartIndex       = 8;

        /// <summary>
        /// LoadFromFile and SaveToFile share these names, so a name changed here no longer matches
        /// files written before the change.
        /// </summary>
        private const string _CONST_strXmlNodeName_ROOT         = "DrabedexColorMap";
        private const string _CONST_strXmlNodeName_ColorMap16   = "ColorMap16";
        private const string _CONST_strXmlAttrName_TextColor    ="TextColor";
        private const string _CONST_strXmlAttrName_BackgroundColor="BackgroundColor";
        private const string _CONST_strXmlAttrName_BackgroundOpacity="BackgroundOpacity";
        private const string _CONST_strXmlAttrName_CursorColor  ="CursorColor";
        private const string _CONST_strXmlAttrName_SelectionColor="SelectionColor";
        /// <summary>
        /// Prefix of the per-slot attributes in the ColorMap16 element; the slot number follows
        /// directly, as in color0 through color15.
        /// </summary>
        private const string _CONST_strXmlAttrName_ColorStart   = "color";

        /// <summary>
        /// Get-only, so the IChScreenColors object itself never changes; callers and LoadFromFile
        /// change its properties in place.
        /// </summary>
        public IChScreenColors ScreenColors
        {
            get => m_ScreenColors;
        }
        private IChScreenColors m_ScreenColors= new IChScreenColors();

        /// <summary>
        /// Slots 0 to 7 hold the normal colors and 8 to 15 their bold or bright counterparts, in
        /// the order set by GetAsColor16Index.
        /// </summary>
        private System.Windows.Media.Color[] m_ARR_clMap    = new System.Windows.Media.Color[16];

        public System.Windows.Media.Color BaseForeground   { get; set; } = System.Windows.Media.Colors.Black;
        public System.Windows.Media.Color BaseBackground   { get; set; } = System.Windows.Media.Colors.Transparent;

        /// <summary>
        /// Fills the map with built-in defaults. ScreenColors keeps the IChScreenColors constructor
        /// defaults (white text, black background, opacity 100), which are not the values Reset
        /// applies.
        /// </summary>
        public IChColorMap()
        {
            InitColorMap16_DEFAULT(m_ARR_clMap);
        }

        /// <summary>
        /// Copies only the 16-slot map; ScreenColors, BaseForeground and BaseBackground stay at
        /// their own defaults and are not taken from the source.
        /// </summary>
        public IChColorMap(IChColorMap             SourceColorMap)
        {
            SetColors(SourceColorMap);
        }

        /// <summary>
        /// Every slot is overwritten from the eight items, so the freshly allocated array needs no
        /// default fill first.
        /// </summary>
        public IChColorMap(IChColor16               SourceColor16)
        {
            SetColors(SourceColor16);
        }


        /// <summary>
        /// Color is a struct, so Array.Copy copies values and later edits to the source map do not
        /// show up here.
        /// </summary>
        public void SetColors(IChColorMap        SourceColorMap)
        {
            Array.Copy(SourceColorMap.m_ARR_clMap, m_ARR_clMap, m_ARR_clMap.Length);
        }

        /// <summary>
        /// Writes the item's Normal color to the low slot for its ColorId and its Bold color to the
        /// high slot; for example, Olive writes slots 3 and 11.
        /// </summary>
        public void SetColor(IChColorItem       SourceColor)
        {
            m_ARR_clMap[GetAsColor16Index(SourceColor.ColorId, false)] = SourceColor.Normal;
            m_ARR_clMap[GetAsColor16Index(SourceColor.ColorId, true) ] = SourceColor.Bold;
        }

        /// <summary>
        /// Eight items times two colors each covers all 16 slots, so no earlier value survives this
        /// call.
        /// </summary>
        public void SetColors(IChColor16        SourceColor16)
        {
            SetColor(SourceColor16.Black);
            SetColor(SourceColor16.Maroon);
            SetColor(SourceColor16.Green);
            SetColor(SourceColor16.Olive);
            SetColor(SourceColor16.Navy);
            SetColor(SourceColor16.Purple);
            SetColor(SourceColor16.Teal);
            SetColor(SourceColor16.Gray);
        }

        /// <summary>
        /// Static, and it writes into whatever array it is given; both the constructor and
        /// LoadFromFile use it to restore all 16 default slots.
        /// </summary>
        private static void InitColorMap16_DEFAULT(System.Windows.Media.Color[] ARR_clMap)
        {
            ARR_clMap[GetAsColor16Index(EnumColor.Black,    false)]= System.Windows.Media.Color.FromRgb(12, 12, 12);
            ARR_clMap[GetAsColor16Index(EnumColor.Maroon,   false)]= System.Windows.Media.Color.FromRgb(197,15,31 );
            ARR_clMap[GetAsColor16Index(EnumColor.Green,    false)]= System.Windows.Media.Color.FromRgb(19,161, 14);
            ARR_clMap[GetAsColor16Index(EnumColor.Olive,    false)]= System.Windows.Media.Color.FromRgb(193,156,0  );
            ARR_clMap[GetAsColor16Index(EnumColor.Navy,     false)]= System.Windows.Media.Color.FromRgb(0,  55,218 );
            ARR_clMap[GetAsColor16Index(EnumColor.Purple,   false)]= System.Windows.Media.Color.FromRgb(136, 23, 152);
            ARR_clMap[GetAsColor16Index(EnumColor.Teal,     false)]= System.Windows.Media.Color.FromRgb(58, 150, 221);
            ARR_clMap[GetAsColor16Index(EnumColor.Gray,     false)]= System.Windows.Media.Color.FromRgb(204,204,   204);

            ARR_clMap[GetAsColor16Index(EnumColor.Black,    true )]= System.Windows.Media.Color.FromRgb(118,118,118);
            ARR_clMap[GetAsColor16Index(EnumColor.Maroon,   true )]= System.Windows.Media.Color.FromRgb(231, 72, 86);
            ARR_clMap[GetAsColor16Index(EnumColor.Green,    true )]= System.Windows.Media.Color.FromRgb(22,198,12);
            ARR_clMap[GetAsColor16Index(EnumColor.Olive,    true )]= System.Windows.Media.Color.FromRgb(249,241,165);
            ARR_clMap[GetAsColor16Index(EnumColor.Navy,     true )]= System.Windows.Media.Color.FromRgb(59, 120,255);
            ARR_clMap[GetAsColor16Index(EnumColor.Purple,   true )]= System.Windows.Media.Color.FromRgb(180,0,158);
            ARR_clMap[GetAsColor16Index(EnumColor.Teal,     true )]= System.Windows.Media.Color.FromRgb( 97,214,214);
            ARR_clMap[GetAsColor16Index(EnumColor.Gray,     true )]= System.Windows.Media.Color.FromRgb(242,242,242);
        }

        /// <summary>
        /// Screen colors become text (204,204,204), an opaque black background and opacity 80;
        /// IChScreenColors.Reset restores cursor and selection to their defaults; the 16-slot map
        /// goes back to the built-in palette.
        /// </summary>
        public void Reset()
        {
            m_ScreenColors.Reset(System.Windows.Media.Color.FromArgb(255, 204, 204, 204), 
                                 System.Windows.Media.Color.FromArgb(255, 0, 0, 0), 
                                 80);
            InitColorMap16_DEFAULT(m_ARR_clMap);
        }
        
        /// <summary>
        /// Picks a slot from the 16-slot map by the enum's numeric value, not through
        /// GetAsColor16Index, and then moves between the normal and bright halves by attribute.
        /// </summary>
        public System.Windows.Media.Color GetColor(EnumColor          enColor, 
                                                   EnumTextAttribute  enAttr)
        {
            var   iColorIndex = (byte) enColor;
            // Bold without Dim raises a normal index into the bright half: index 1 becomes 9. An
            // index that is already bright stays where it is.
            if((enAttr.HasFlag(EnumTextAttribute.Bold)) && (!enAttr.HasFlag(EnumTextAttribute.Dim))  && (iColorIndex<_CONST_iBrightColorStartIndex))
            {
                iColorIndex += _CONST_iBrightColorStartIndex;
            }

            // Dim without Bold lowers a bright index into the normal half: index 9 becomes 1. When
            // Bold and Dim are both set, neither branch runs and the index is used as given.
            if((iColorIndex>=_CONST_iBrightColorStartIndex) && (enAttr.HasFlag(EnumTextAttribute.Dim)) && (!enAttr.HasFlag(EnumTextAttribute.Bold)))
            {
                iColorIndex  -= _CONST_iBrightColorStartIndex;
            }

            return m_ARR_clMap[iColorIndex];
        }

        /// <summary>
        /// Used when a color comes as an explicit value, not as a palette slot. Bold brightens it
        /// by lightness factor 1.7, Dim darkens it by 0.5, and both or neither return it unchanged.
        /// </summary>
        public System.Windows.Media.Color GetColor(System.Windows.Media.Color  clOriginal, 
                                                   EnumTextAttribute           enAttr)
        {
            if(enAttr.HasFlag(EnumTextAttribute.Bold) && (!enAttr.HasFlag(EnumTextAttribute.Dim)))
            {
                return ColorUtil.AdjustLightness(clOriginal, 1.7);
            }

            if(enAttr.HasFlag(EnumTextAttribute.Dim) && (!enAttr.HasFlag(EnumTextAttribute.Bold)))
            {
                return ColorUtil.AdjustLightness(clOriginal, 0.5);
            }
            return clOriginal;
        }

        /// <summary>
        /// Normal colors map to 0 to 7 and bold ones to 8 to 15. DefaultFOREGROUND,
        /// DefaultBACKGROUND and any other value give -1, which callers must handle.
        /// </summary>
        public static int GetAsColor16Index(EnumColor enColor, bool bIsBold)
        {
            return enColor switch {
                                   EnumColor.Black   => bIsBold ? 8  : 0,
                                   EnumColor.Maroon  => bIsBold ? 9  : 1,
                                   EnumColor.Green   => bIsBold ? 10 : 2,
                                   EnumColor.Olive   => bIsBold ? 11 : 3,
                                   EnumColor.Navy    => bIsBold ? 12 : 4,
                                   EnumColor.Purple  => bIsBold ? 13 : 5,
                                   EnumColor.Teal    => bIsBold ? 14 : 6,
                                   EnumColor.Gray    => bIsBold ? 15 : 7,

                                   EnumColor.DefaultFOREGROUND => -1,
                                   EnumColor.DefaultBACKGROUND => -1,

                                    _       => -1
                                  };
        }

        /// <summary>
        /// Clamps the index into the map's bounds, so a -1 from the default-color ids returns slot
        /// 0 and never throws.
        /// </summary>
        public System.Windows.Media.Color GetAsColor16(EnumColor enColor, bool bIsBold)
        {
            int     iColorIndex = GetAsColor16Index(enColor, bIsBold);   
            if(iColorIndex<0)  { iColorIndex = 0; }
            if(iColorIndex>=m_ARR_clMap.Length) { iColorIndex=m_ARR_clMap.Length -1; }
            return m_ARR_clMap[iColorIndex];
        }

        /// <summary>
        /// Serves 256-color indices 16 to 255 as table positions 0 to 239. The first 216 entries
        /// form a 6x6x6 cube with channel levels 0, 95, 135, 175, 215 and 255, where red changes
        /// slowest and blue fastest. The last 24 are grays running from 8 to 238 in steps of 10.
        /// </summary>
        private static readonly System.Windows.Media.Color[] m_ARR_cl256ColorTable = new System.Windows.Media.Color[]
            {
                // https://trac.wxwidgets.org/attachment/ticket/14094/256colours.txt
                System.Windows.Media.Color.FromRgb(  0,  0,  0),System.Windows.Media.Color.FromRgb(  0,  0, 95),System.Windows.Media.Color.FromRgb(  0,  0,135),System.Windows.Media.Color.FromRgb(  0,  0,175),System.Windows.Media.Color.FromRgb(  0,  0,215),System.Windows.Media.Color.FromRgb(  0,  0,255),
                System.Windows.Media.Color.FromRgb(  0, 95,  0),System.Windows.Media.Color.FromRgb(  0, 95, 95),System.Windows.Media.Color.FromRgb(  0, 95,135),System.Windows.Media.Color.FromRgb(  0, 95,175),System.Windows.Media.Color.FromRgb(  0, 95,215),System.Windows.Media.Color.FromRgb(  0, 95,255),
                System.Windows.Media.Color.FromRgb(  0,135,  0),System.Windows.Media.Color.FromRgb(  0,135, 95),System.Windows.Media.Color.FromRgb(  0,135,135),System.Windows.Media.Color.FromRgb(  0,135,175),System.Windows.Media.Color.FromRgb(  0,135,215),System.Windows.Media.Color.FromRgb(  0,135,255),
                System.Windows.Media.Color.FromRgb(  0,175,  0),System.Windows.Media.Color.FromRgb(  0,175, 95),System.Windows.Media.Color.FromRgb(  0,175,135),System.Windows.Media.Color.FromRgb(  0,175,175),System.Windows.Media.Color.FromRgb(  0,175,215),System.Windows.Media.Color.FromRgb(  0,175,255),
                System.Windows.Media.Color.FromRgb(  0,215,  0),System.Windows.Media.Color.FromRgb(  0,215, 95),System.Windows.Media.Color.FromRgb(  0,215,135),System.Windows.Media.Color.FromRgb(  0,215,175),System.Windows.Media.Color.FromRgb(  0,215,215),System.Windows.Media.Color.FromRgb(  0,215,255),
                System.Windows.Media.Color.FromRgb(  0,255,  0),System.Windows.Media.Color.FromRgb(  0,255, 95),System.Windows.Media.Color.FromRgb(  0,255,135),System.Windows.Media.Color.FromRgb(  0,255,175),System.Windows.Media.Color.FromRgb(  0,255,215),System.Windows.Media.Color.FromRgb(  0,255,255),

                System.Windows.Media.Color.FromRgb( 95,  0,  0),System.Windows.Media.Color.FromRgb( 95,  0, 95),System.Windows.Media.Color.FromRgb( 95,  0,135),System.Windows.Media.Color.FromRgb( 95,  0,175),System.Windows.Media.Color.FromRgb( 95,  0,215),System.Windows.Media.Color.FromRgb( 95,  0,255),
                System.Windows.Media.Color.FromRgb( 95, 95,  0),System.Windows.Media.Color.FromRgb( 95, 95, 95),System.Windows.Media.Color.FromRgb( 95, 95,135),System.Windows.Media.Color.FromRgb( 95, 95,175),System.Windows.Media.Color.FromRgb( 95, 95,215),System.Windows.Media.Color.FromRgb( 95, 95,255),
                System.Windows.Media.Color.FromRgb( 95,135,  0),System.Windows.Media.Color.FromRgb( 95,135, 95),System.Windows.Media.Color.FromRgb( 95,135,135),System.Windows.Media.Color.FromRgb( 95,135,175),System.Windows.Media.Color.FromRgb( 95,135,215),System.Windows.Media.Color.FromRgb( 95,135,255),
                System.Windows.Media.Color.FromRgb( 95,175,  0),System.Windows.Media.Color.FromRgb( 95,175, 95),System.Windows.Media.Color.FromRgb( 95,175,135),System.Windows.Media.Color.FromRgb( 95,175,175),System.Windows.Media.Color.FromRgb( 95,175,215),System.Windows.Media.Color.FromRgb( 95,175,255),
                System.Windows.Media.Color.FromRgb( 95,215,  0),System.Windows.Media.Color.FromRgb( 95,215, 95),System.Windows.Media.Color.FromRgb( 95,215,135),System.Windows.Media.Color.FromRgb( 95,215,175),System.Windows.Media.Color.FromRgb( 95,215,215),System.Windows.Media.Color.FromRgb( 95,215,255),
                System.Windows.Media.Color.FromRgb( 95,255,  0),System.Windows.Media.Color.FromRgb( 95,255, 95),System.Windows.Media.Color.FromRgb( 95,255,135),System.Windows.Media.Color.FromRgb( 95,255,175),System.Windows.Media.Color.FromRgb( 95,255,215),System.Windows.Media.Color.FromRgb( 95,255,255),

                System.Windows.Media.Color.FromRgb(135,  0,  0),System.Windows.Media.Color.FromRgb(135,  0, 95),System.Windows.Media.Color.FromRgb(135,  0,135),System.Windows.Media.Color.FromRgb(135,  0,175),System.Windows.Media.Color.FromRgb(135,  0,215),System.Windows.Media.Color.FromRgb(135,  0,255),
                System.Windows.Media.Color.FromRgb(135, 95,  0),System.Windows.Media.Color.FromRgb(135, 95, 95),System.Windows.Media.Color.FromRgb(135, 95,135),System.Windows.Media.Color.FromRgb(135, 95,175),System.Windows.Media.Color.FromRgb(135, 95,215),System.Windows.Media.Color.FromRgb(135, 95,255),
                System.Windows.Media.Color.FromRgb(135,135,  0),System.Windows.Media.Color.FromRgb(135,135, 95),System.Windows.Media.Color.FromRgb(135,135,135),System.Windows.Media.Color.FromRgb(135,135,175),System.Windows.Media.Color.FromRgb(135,135,215),System.Windows.Media.Color.FromRgb(135,135,255),
                System.Windows.Media.Color.FromRgb(135,175,  0),System.Windows.Media.Color.FromRgb(135,175, 95),System.Windows.Media.Color.FromRgb(135,175,135),System.Windows.Media.Color.FromRgb(135,175,175),System.Windows.Media.Color.FromRgb(135,175,215),System.Windows.Media.Color.FromRgb(135,175,255),
                System.Windows.Media.Color.FromRgb(135,215,  0),System.Windows.Media.Color.FromRgb(135,215, 95),System.Windows.Media.Color.FromRgb(135,215,135),System.Windows.Media.Color.FromRgb(135,215,175),System.Windows.Media.Color.FromRgb(135,215,215),System.Windows.Media.Color.FromRgb(135,215,255),
                System.Windows.Media.Color.FromRgb(135,255,  0),System.Windows.Media.Color.FromRgb(135,255, 95),System.Windows.Media.Color.FromRgb(135,255,135),System.Windows.Media.Color.FromRgb(135,255,175),System.Windows.Media.Color.FromRgb(135,255,215),System.Windows.Media.Color.FromRgb(135,255,255),

                System.Windows.Media.Color.FromRgb(175,  0,  0),System.Windows.Media.Color.FromRgb(175,  0, 95),System.Windows.Media.Color.FromRgb(175,  0,135),System.Windows.Media.Color.FromRgb(175,  0,175),System.Windows.Media.Color.FromRgb(175,  0,215),System.Windows.Media.Color.FromRgb(175,  0,255),
                System.Windows.Media.Color.FromRgb(175, 95,  0),System.Windows.Media.Color.FromRgb(175, 95, 95),System.Windows.Media.Color.FromRgb(175, 95,135),System.Windows.Media.Color.FromRgb(175, 95,175),System.Windows.Media.Color.FromRgb(175, 95,215),System.Windows.Media.Color.FromRgb(175, 95,255),
                System.Windows.Media.Color.FromRgb(175,135,  0),System.Windows.Media.Color.FromRgb(175,135, 95),System.Windows.Media.Color.FromRgb(175,135,135),System.Windows.Media.Color.FromRgb(175,135,175),System.Windows.Media.Color.FromRgb(175,135,215),System.Windows.Media.Color.FromRgb(175,135,255),
                System.Windows.Media.Color.FromRgb(175,175,  0),System.Windows.Media.Color.FromRgb(175,175, 95),System.Windows.Media.Color.FromRgb(175,175,135),System.Windows.Media.Color.FromRgb(175,175,175),System.Windows.Media.Color.FromRgb(175,175,215),System.Windows.Media.Color.FromRgb(175,175,255),
                System.Windows.Media.Color.FromRgb(175,215,  0),System.Windows.Media.Color.FromRgb(175,215, 95),System.Windows.Media.Color.FromRgb(175,215,135),System.Windows.Media.Color.FromRgb(175,215,175),System.Windows.Media.Color.FromRgb(175,215,215),System.Windows.Media.Color.FromRgb(175,215,255),
                System.Windows.Media.Color.FromRgb(175,255,  0),System.Windows.Media.Color.FromRgb(175,255, 95),System.Windows.Media.Color.FromRgb(175,255,135),System.Windows.Media.Color.FromRgb(175,255,175),System.Windows.Media.Color.FromRgb(175,255,215),System.Windows.Media.Color.FromRgb(175,255,255),

                System.Windows.Media.Color.FromRgb(215,  0,  0),System.Windows.Media.Color.FromRgb(215,  0, 95),System.Windows.Media.Color.FromRgb(215,  0,135),System.Windows.Media.Color.FromRgb(215,  0,175),System.Windows.Media.Color.FromRgb(215,  0,215),System.Windows.Media.Color.FromRgb(215,  0,255),
                System.Windows.Media.Color.FromRgb(215, 95,  0),System.Windows.Media.Color.FromRgb(215, 95, 95),System.Windows.Media.Color.FromRgb(215, 95,135),System.Windows.Media.Color.FromRgb(215, 95,175),System.Windows.Media.Color.FromRgb(215, 95,215),System.Windows.Media.Color.FromRgb(215, 95,255),
                System.Windows.Media.Color.FromRgb(215,135,  0),System.Windows.Media.Color.FromRgb(215,135, 95),System.Windows.Media.Color.FromRgb(215,135,135),System.Windows.Media.Color.FromRgb(215,135,175),System.Windows.Media.Color.FromRgb(215,135,215),System.Windows.Media.Color.FromRgb(215,135,255),
                System.Windows.Media.Color.FromRgb(215,175,  0),System.Windows.Media.Color.FromRgb(215,175, 95),System.Windows.Media.Color.FromRgb(215,175,135),System.Windows.Media.Color.FromRgb(215,175,175),System.Windows.Media.Color.FromRgb(215,175,215),System.Windows.Media.Color.FromRgb(215,175,255),
                System.Windows.Media.Color.FromRgb(215,215,  0),System.Windows.Media.Color.FromRgb(215,215, 95),System.Windows.Media.Color.FromRgb(215,215,135),System.Windows.Media.Color.FromRgb(215,215,175),System.Windows.Media.Color.FromRgb(215,215,215),System.Windows.Media.Color.FromRgb(215,215,255),
                System.Windows.Media.Color.FromRgb(215,255,  0),System.Windows.Media.Color.FromRgb(215,255, 95),System.Windows.Media.Color.FromRgb(215,255,135),System.Windows.Media.Color.FromRgb(215,255,175),System.Windows.Media.Color.FromRgb(215,255,215),System.Windows.Media.Color.FromRgb(215,255,255),

                System.Windows.Media.Color.FromRgb(255,  0,  0),System.Windows.Media.Color.FromRgb(255,  0, 95),System.Windows.Media.Color.FromRgb(255,  0,135),System.Windows.Media.Color.FromRgb(255,  0,175),System.Windows.Media.Color.FromRgb(255,  0,215),System.Windows.Media.Color.FromRgb(255,  0,255),
                System.Windows.Media.Color.FromRgb(255, 95,  0),System.Windows.Media.Color.FromRgb(255, 95, 95),System.Windows.Media.Color.FromRgb(255, 95,135),System.Windows.Media.Color.FromRgb(255, 95,175),System.Windows.Media.Color.FromRgb(255, 95,215),System.Windows.Media.Color.FromRgb(255, 95,255),
                System.Windows.Media.Color.FromRgb(255,135,  0),System.Windows.Media.Color.FromRgb(255,135, 95),System.Windows.Media.Color.FromRgb(255,135,135),System.Windows.Media.Color.FromRgb(255,135,175),System.Windows.Media.Color.FromRgb(255,135,215),System.Windows.Media.Color.FromRgb(255,135,255),
                System.Windows.Media.Color.FromRgb(255,175,  0),System.Windows.Media.Color.FromRgb(255,175, 95),System.Windows.Media.Color.FromRgb(255,175,135),System.Windows.Media.Color.FromRgb(255,175,175),System.Windows.Media.Color.FromRgb(255,175,215),System.Windows.Media.Color.FromRgb(255,175,255),
                System.Windows.Media.Color.FromRgb(255,215,  0),System.Windows.Media.Color.FromRgb(255,215, 95),System.Windows.Media.Color.FromRgb(255,215,135),System.Windows.Media.Color.FromRgb(255,215,175),System.Windows.Media.Color.FromRgb(255,215,215),System.Windows.Media.Color.FromRgb(255,215,255),
                System.Windows.Media.Color.FromRgb(255,255,  0),System.Windows.Media.Color.FromRgb(255,255, 95),System.Windows.Media.Color.FromRgb(255,255,135),System.Windows.Media.Color.FromRgb(255,255,175),System.Windows.Media.Color.FromRgb(255,255,215),System.Windows.Media.Color.FromRgb(255,255,255),

                System.Windows.Media.Color.FromRgb(  8,  8,  8),System.Windows.Media.Color.FromRgb( 18, 18, 18),System.Windows.Media.Color.FromRgb( 28, 28, 28),System.Windows.Media.Color.FromRgb( 38, 38, 38),System.Windows.Media.Color.FromRgb( 48, 48, 48),System.Windows.Media.Color.FromRgb( 58, 58, 58),
                System.Windows.Media.Color.FromRgb( 68, 68, 68),System.Windows.Media.Color.FromRgb( 78, 78, 78),System.Windows.Media.Color.FromRgb( 88, 88, 88),System.Windows.Media.Color.FromRgb( 98, 98, 98),System.Windows.Media.Color.FromRgb(108,108,108),System.Windows.Media.Color.FromRgb(118,118,118),
                System.Windows.Media.Color.FromRgb(128,128,128),System.Windows.Media.Color.FromRgb(138,138,138),System.Windows.Media.Color.FromRgb(148,148,148),System.Windows.Media.Color.FromRgb(158,158,158),System.Windows.Media.Color.FromRgb(168,168,168),System.Windows.Media.Color.FromRgb(178,178,178),
                System.Windows.Media.Color.FromRgb(188,188,188),System.Windows.Media.Color.FromRgb(198,198,198),System.Windows.Media.Color.FromRgb(208,208,208),System.Windows.Media.Color.FromRgb(218,218,218),System.Windows.Media.Color.FromRgb(228,228,228),System.Windows.Media.Color.FromRgb(238,238,238),
            };

        /// <summary>
        /// Indices 0 to 15 read the live 16-slot map, so palette edits apply to them, and 16 to 255
        /// read the fixed table. For example, 196 reads table[180], which is (255,0,0), and 232
        /// reads table[216], which is (8,8,8).
        /// </summary>
        public System.Windows.Media.Color GetAsColor256(byte btColorIndex)
        {
            if(btColorIndex>15)
            {
                return m_ARR_cl256ColorTable[btColorIndex -16 ];
            }    

            return m_ARR_clMap[btColorIndex];
        }

        /// <summary>
        /// Starts from Reset and then applies whatever the file provides, so anything the file
        /// leaves out keeps its reset value and nothing carries over from an earlier load.
        /// </summary>
        public void LoadFromFile(string strAbsFilePath)
        {
            try
            {
                Reset();
                // An empty file is not an error: the object keeps its reset state and no exception
                // is raised.
                if(SharedUtil.IsFileEmpty(strAbsFilePath)) { return; }

                using(System.IO.FileStream fileStream = System.IO.File.OpenRead(strAbsFilePath))
                {
                    // Checks the length again on the open stream, so XmlReader is never created
                    // over zero bytes.
                    if(fileStream.Length>0)
                    {
                        using(System.Xml.XmlReader reader = System.Xml.XmlReader.Create(fileStream)  )
                        {
                            // Move to the root node (DrabedexColorMap)
                            if (reader.ReadToDescendant(_CONST_strXmlNodeName_ROOT))
                            {
                                // Walks the attributes of the root element. Names not listed in
                                // the switch are ignored, and each recognized one overwrites its
                                // reset value.
                                while(reader.MoveToNextAttribute())
                                {
                                    switch(reader.Name)
                                    {
                                        case _CONST_strXmlAttrName_TextColor:       m_ScreenColors.Text               = ColorUtil.ToColorFromRGBString(reader.Value, DefaultTextColor      ); break;
                                        case _CONST_strXmlAttrName_BackgroundColor: m_ScreenColors.Background         = ColorUtil.ToColorFromRGBString(reader.Value, DefaultBackgroundColor); break;
                                        case _CONST_strXmlAttrName_BackgroundOpacity:
                                                                                    // An out-of-range value is pulled into bounds, so
                                                                                    // 150 becomes 100 and -5 becomes 0; MaxOpacity is
                                                                                    // passed to ToInt as the fallback.
                                                                                    m_ScreenColors.BackgroundOpacity  = Math.Clamp(StringToValueHelper.ToInt(reader.Value, MaxOpacity), MinOpacity, MaxOpacity); break;
                                        case _CONST_strXmlAttrName_CursorColor:     m_ScreenColors.Cursor             = ColorUtil.ToColorFromRGBString(reader.Value, DefaultCursorColor   ); break;
                                        case _CONST_strXmlAttrName_SelectionColor:  m_ScreenColors.Selection          = ColorUtil.ToColorFromRGBString(reader.Value, DefaultSelectionColor); break;
                                    }
                                }

                                // Reads on through the rest of the document, so a ColorMap16
                                // element is found anywhere after the root's start tag. Its
                                // element name is matched case-insensitively.
                                while(reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.Element &&
                                        !string.IsNullOrEmpty(reader.Name)     && 
                                        string.Compare(reader.Name, _CONST_strXmlNodeName_ColorMap16, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // Each ColorMap16 element first restores all 16 defaults,
                                        // so slots it omits get default colors, and when several
                                        // elements occur only the last one's attributes remain.
                                        InitColorMap16_DEFAULT(m_ARR_clMap);

                                        while(reader.MoveToNextAttribute())
                                        {
                                            if (reader.Name.StartsWith( _CONST_strXmlAttrName_ColorStart))
                                            {
                                                // The text after the prefix is parsed as the slot
                                                // number, so "color12" gives 12; -1 is the fallback
                                                // passed to ToInt.
                                                int iColorIndex = StringToValueHelper.ToInt(reader.Name.Substring(_CONST_strXmlAttrName_ColorStart.Length), -1);
                                                // Numbers outside 0 to 15, such as color16, are
                                                // skipped without error.
                                                if ((iColorIndex >= 0) && (iColorIndex < m_ARR_clMap.Length))
                                                {
                                                    // The slot's current value, which is the default
                                                    // just restored, is passed as the fallback for the
                                                    // parse.
                                                    m_ARR_clMap[iColorIndex] = ColorUtil.ToColorFromRGBString(reader.Value, m_ARR_clMap[iColorIndex]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // A failed load leaves the object fully reset rather than half-loaded, and the
                // rethrow passes the original exception on to the caller.
                Reset();
                throw;
            }
        }

        /// <summary>
        /// Static: it writes the IChScreenColors and IChColor16 it is given, not the state of any
        /// IChColorMap instance, and it uses the same attribute names that LoadFromFile reads.
        /// </summary>
        public static void SaveToFile(string                    strAbsFilePath, 
                                      IChScreenColors           ScreenColors, 
                                      IChColor16                TerminalColors,
                                      bool                      bDiscardExistingContent=false)
        {
            XElement xRootNode;
            // By default the existing file is loaded and updated in place, so other content in it
            // is kept; with bDiscardExistingContent the document starts empty.
            XDocument xDoc = bDiscardExistingContent ? new XDocument() : XmlHelper.LoadXmlFromFile(strAbsFilePath) ;

            // If XmlHelper.GetXmlNode returns null, no attributes are set, but the document is
            // still saved at the end.
            xRootNode = XmlHelper.GetXmlNode(xDoc, true, _CONST_strXmlNodeName_ROOT);
            if(xRootNode != null)
            {
                xRootNode.SetAttributeValue(_CONST_strXmlAttrName_TextColor,             ColorUtil.ToRGBString(ScreenColors.Text      ));
                xRootNode.SetAttributeValue(_CONST_strXmlAttrName_BackgroundColor,       ColorUtil.ToRGBString(ScreenColors.Background));
                // Written as the raw integer with no clamping here; LoadFromFile applies the clamp
                // when it reads the value back.
                xRootNode.SetAttributeValue(_CONST_strXmlAttrName_BackgroundOpacity,     ScreenColors.BackgroundOpacity);
                xRootNode.SetAttributeValue(_CONST_strXmlAttrName_CursorColor,           ColorUtil.ToRGBString(ScreenColors.Cursor    ));
                xRootNode.SetAttributeValue(_CONST_strXmlAttrName_SelectionColor,        ColorUtil.ToRGBString(ScreenColors.Selection ));

                // xRootNode now holds the ColorMap16 child of the root element, which receives the
                // sixteen slot attributes.
                xRootNode = XmlHelper.GetXmlNode(xRootNode, true, _CONST_strXmlNodeName_ColorMap16);
                if(xRootNode != null)
                {
                    var ARR_clMap = TerminalColors.ToColor16Array();
                    // Each pass writes one normal slot and its bright twin; for example, index 3
                    // writes color3 and color11, so eight passes cover color0 to color15.
                    for(var index=0; index<8;index++)
                    {
                        xRootNode.SetAttributeValue(_CONST_strXmlAttrName_ColorStart+ (index  ).ToString(), ColorUtil.ToRGBString(ARR_clMap[index  ]));
                        xRootNode.SetAttributeValue(_CONST_strXmlAttrName_ColorStart+ (index+8).ToString(), ColorUtil.ToRGBString(ARR_clMap[index+8]));
                    }
                }
            }

            // Runs even when either node lookup returned null, so the document is saved whether or
            // not the color attributes were set.
            XmlHelper.SaveXmlToFile(xDoc, strAbsFilePath);
        }


        /// <summary>
        /// Screen-level colors held beside the 16-slot map; each setter goes through SetValue from
        /// the IChNotifyPropertyChanged base class.
        /// </summary>
        public  class IChScreenColors : IChNotifyPropertyChanged
        {
            public System.Windows.Media.Color Text
            {
                get => m_clText;
                set => SetValue(ref m_clText, value);
            }
            private System.Windows.Media.Color m_clText;

            public System.Windows.Media.Color Background
            {
                get => m_clBackground;
                set => SetValue(ref m_clBackground, value);
            }
            private System.Windows.Media.Color m_clBackground;

            public int              BackgroundOpacity
            {
                get => m_iBackgroundOpacity;
                set => SetValue(ref m_iBackgroundOpacity, value);
            }
            private int             m_iBackgroundOpacity;

            public System.Windows.Media.Color Cursor
            {
                get => m_clCursor;
                set => SetValue(ref m_clCursor, value);
            }
            private System.Windows.Media.Color m_clCursor;

            public System.Windows.Media.Color Selection
            {
                get => m_clSelection;
                set => SetValue(ref m_clSelection, value);
            }
            private System.Windows.Media.Color m_clSelection;

            /// <summary>
            /// A new instance starts at white text, black background, opacity 100 and the default
            /// cursor and selection colors.
            /// </summary>
            public IChScreenColors()
            {
                Reset();
            }

            public void Reset()
            {
                Reset(DefaultTextColor, DefaultBackgroundColor, MaxOpacity);
            }

            /// <summary>
            /// Only text, background and opacity come from the arguments; cursor and selection
            /// always return to their defaults.
            /// </summary>
            public void Reset(System.Windows.Media.Color    clText,
                              System.Windows.Media.Color    clBackground,
                              int                           iBackgroundOpacity)
            {
                Text               = clText;
                Background         = clBackground;
                BackgroundOpacity  = iBackgroundOpacity;
                Cursor             = DefaultCursorColor;
                Selection          = DefaultSelectionColor;
            }

            /// <summary>
            /// Copies all five properties one at a time through their setters, so each assignment
            /// takes the same SetValue path as any other change.
            /// </summary>
            public void CopyFrom(IChScreenColors Source)
            {
                Text               = Source.Text;
                Background         = Source.Background;
                BackgroundOpacity  = Source.BackgroundOpacity;
                Cursor             = Source.Cursor;
                Selection          = Source.Selection;
            }
        }

        /// <summary>
        /// One palette entry: a color id fixed at construction, with a normal and a bold color that
        /// both start as black.
        /// </summary>
        public class IChColorItem         : IChNotifyPropertyChanged
        {
            /// <summary>
            /// Read-only after construction; SetColor uses it to choose the two map slots that this
            /// item fills.
            /// </summary>
            public EnumColor ColorId     { get; }
            public System.Windows.Media.Color Normal
            {
                get => m_clNormal;
                set => SetValue(ref m_clNormal, value);
            }
            public System.Windows.Media.Color Bold
            {
                get => m_clBold;
                set => SetValue(ref m_clBold, value);
            }

            private System.Windows.Media.Color      m_clNormal  = System.Windows.Media.Colors.Black;
            private System.Windows.Media.Color      m_clBold    = System.Windows.Media.Colors.Black;
            public IChColorItem(EnumColor enColor)
            {
                ColorId = enColor;
            }
        }

        /// <summary>
        /// Editable set of the eight base colors, each with a normal and a bold variant, that can
        /// be filled from a map or turned into a 16-slot array.
        /// </summary>
        public class IChColor16
        {
            public IChColorItem         Black    { get; }   = new IChColorItem(EnumColor.Black   );
            public IChColorItem         Maroon   { get; }   = new IChColorItem(EnumColor.Maroon  );
            public IChColorItem         Green    { get; }   = new IChColorItem(EnumColor.Green   );
            public IChColorItem         Olive    { get; }   = new IChColorItem(EnumColor.Olive   );
            public IChColorItem         Navy     { get; }   = new IChColorItem(EnumColor.Navy    );
            public IChColorItem         Purple   { get; }   = new IChColorItem(EnumColor.Purple  );
            public IChColorItem         Teal     { get; }   = new IChColorItem(EnumColor.Teal    );
            public IChColorItem         Gray     { get; }   = new IChColorItem(EnumColor.Gray    );

            /// <summary>
            /// Subscribes to all eight items, so any change to a Normal or Bold color is raised
            /// again through ColorChanged.
            /// </summary>
            public IChColor16() 
            {
                Black.PropertyChanged  += ColorPropertyChanged;
                Maroon.PropertyChanged += ColorPropertyChanged;
                Green.PropertyChanged  += ColorPropertyChanged;
                Olive.PropertyChanged  += ColorPropertyChanged;
                Navy.PropertyChanged   += ColorPropertyChanged;
                Purple.PropertyChanged += ColorPropertyChanged;
                Teal.PropertyChanged   += ColorPropertyChanged;
                Gray.PropertyChanged   += ColorPropertyChanged;
            }
            public event EventHandler ColorChanged;

            /// <summary>
            /// Forwards the item as the sender and passes on the original PropertyChangedEventArgs,
            /// so a listener can tell which item and which property changed.
            /// </summary>
            private void ColorPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                ColorChanged?.Invoke(sender, e);
            }

            /// <summary>
            /// Copies all sixteen colors one setter at a time, so ColorChanged listeners can be
            /// notified for each item rather than once at the end.
            /// </summary>
            public void CopyFrom(IChColor16 SourceColor16)
            {
                Black.Normal  = SourceColor16.Black.Normal ;
                Maroon.Normal = SourceColor16.Maroon.Normal;
                Green.Normal  = SourceColor16.Green.Normal ;
                Olive.Normal  = SourceColor16.Olive.Normal ;
                Navy.Normal   = SourceColor16.Navy.Normal  ;
                Purple.Normal = SourceColor16.Purple.Normal;
                Teal.Normal   = SourceColor16.Teal.Normal  ;
                Gray.Normal   = SourceColor16.Gray.Normal  ;

                Black.Bold    = SourceColor16.Black.Bold   ;
                Maroon.Bold   = SourceColor16.Maroon.Bold  ;
                Green.Bold    = SourceColor16.Green.Bold   ;
                Olive.Bold    = SourceColor16.Olive.Bold   ;
                Navy.Bold     = SourceColor16.Navy.Bold    ;
                Purple.Bold   = SourceColor16.Purple.Bold  ;
                Teal.Bold     = SourceColor16.Teal.Bold    ;
                Gray.Bold     = SourceColor16.Gray.Bold    ;
            }

            /// <summary>
            /// Reads each pair through GetAsColor16, so the low and high slot for every base color
            /// end up in Normal and Bold.
            /// </summary>
            public void CopyFrom(IChColorMap SourceColorMap)
            {
                Black.Normal  = SourceColorMap.GetAsColor16(EnumColor.Black,    false);
                Maroon.Normal = SourceColorMap.GetAsColor16(EnumColor.Maroon,   false);
                Green.Normal  = SourceColorMap.GetAsColor16(EnumColor.Green,    false);
                Olive.Normal  = SourceColorMap.GetAsColor16(EnumColor.Olive,    false);
                Navy.Normal   = SourceColorMap.GetAsColor16(EnumColor.Navy,     false);
                Purple.Normal = SourceColorMap.GetAsColor16(EnumColor.Purple,   false);
                Teal.Normal   = SourceColorMap.GetAsColor16(EnumColor.Teal,     false);
                Gray.Normal   = SourceColorMap.GetAsColor16(EnumColor.Gray,     false);

                Black.Bold    = SourceColorMap.GetAsColor16(EnumColor.Black,    true );
                Maroon.Bold   = SourceColorMap.GetAsColor16(EnumColor.Maroon,   true );
                Green.Bold    = SourceColorMap.GetAsColor16(EnumColor.Green,    true );
                Olive.Bold    = SourceColorMap.GetAsColor16(EnumColor.Olive,    true );
                Navy.Bold     = SourceColorMap.GetAsColor16(EnumColor.Navy,     true );
                Purple.Bold   = SourceColorMap.GetAsColor16(EnumColor.Purple,   true );
                Teal.Bold     = SourceColorMap.GetAsColor16(EnumColor.Teal,     true );
                Gray.Bold     = SourceColorMap.GetAsColor16(EnumColor.Gray,     true );

            }

            /// <summary>
            /// Builds a new 16-element array in the same slot layout as the map, which is the
            /// layout SaveToFile writes as color0 to color15.
            /// </summary>
            public System.Windows.Media.Color[] ToColor16Array()
            {
                var ARR_clColor = new System.Windows.Media.Color[16];

                ARR_clColor[GetAsColor16Index(EnumColor.Black,  false)] = Black.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Maroon, false)] = Maroon.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Green,  false)] = Green.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Olive,  false)] = Olive.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Navy  , false)] = Navy.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Purple, false)] = Purple.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Teal  , false)] = Teal.Normal;
                ARR_clColor[GetAsColor16Index(EnumColor.Gray  , false)] = Gray.Normal;

                ARR_clColor[GetAsColor16Index(EnumColor.Black,  true )] = Black.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Maroon, true )] = Maroon.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Green,  true )] = Green.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Olive,  true )] = Olive.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Navy  , true )] = Navy.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Purple, true )] = Purple.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Teal  , true )] = Teal.Bold;
                ARR_clColor[GetAsColor16Index(EnumColor.Gray  , true )] = Gray.Bold;

                return ARR_clColor;
            }

            /// <summary>
            /// Returns null for DefaultFOREGROUND, DefaultBACKGROUND or any id other than the eight
            /// base colors, so callers must check the result.
            /// </summary>
            public IChColorItem GetColorItem(EnumColor enColorId)
            {
                return enColorId switch
                {
                        EnumColor.Black  => Black,
                        EnumColor.Maroon => Maroon,
                        EnumColor.Green  => Green,
                        EnumColor.Olive  => Olive,
                        EnumColor.Navy   => Navy,
                        EnumColor.Purple => Purple,
                        EnumColor.Teal   => Teal,
                        EnumColor.Gray   => Gray,
                        _ => null
                };
            }
        }
    }
#pragma warning restore
}
