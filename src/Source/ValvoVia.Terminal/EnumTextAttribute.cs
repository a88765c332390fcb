using System;

namespace ValvoVia.Terminal
{
    [Flags]
    public enum EnumTextAttribute : ushort
    {
        None = 0,

        Bold           = 0x0001,
        Dim            = 0x0002,
        Blink          = 0x0004,
        Reverse        = 0x0008,
        Hidden         = 0x0010,

        Italic         = 0x0100,
        Underline      = 0x0200,
        Strikethrough  = 0x0400,

        // texter color is specified with given index number
        ForegroundIndex = 0x1000,

        // texter color is specified with RGB value
        ForegroundRGB = 0x2000,

        // backgroud color is specified with given index number
        BackgroundIndex = 0x4000,

        // backgroud color is specified with RGB value
        BackgroundRGB = 0x8000,
    }
}
