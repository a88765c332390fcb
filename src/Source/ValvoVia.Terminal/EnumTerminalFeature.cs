/*
 * Terminal mode switches as bit flags in a ushort, so several combine and are tested with bitwise
 * operators.
 */
using System;

namespace ValvoVia.Terminal
{
    [Flags]
    public enum EnumTerminalFeature : ushort
    {
        None = 0,

        /// <summary>
        /// 0xffff sets all 16 bits, including bits no named feature uses, such as 0x0008 and
        /// 0x8000.
        /// </summary>
        All = 0xffff,

        LineWrap = 0x0001,
        AutoLineFeed = 0x0002,
        HideCursor = 0x0004,

        InsertCharMode = 0x0010,
        
        LocalEcho = 0x0020,

        AppKeypad = 0x0100,
        AppCursor = 0x0200,
        RelCaretOrigin = 0x0400,
        VT52Compat = 0x0800,

        XTermMouse = 0x1000,
        XTermMouseUTF8 = 0x2000,
        XTermMouseSGR = 0x4000,
    }
}
