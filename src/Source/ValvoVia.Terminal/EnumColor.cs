namespace ValvoVia.Terminal
{
    // The 16 terminal colour indices, under both naming families, and the two default colours.
    public enum EnumColor : byte
    {
        Black = 0,
        DarkRed = 1, Maroon = 1,
        DarkGreen = 2,
        DarkYellow = 3, Olive = 3,
        DarkBlue = 4, Navy = 4,
        DarkMagenta = 5, Purple = 5,
        DarkCyan = 6, Teal = 6,
        Gray = 7,
        DarkGray = 8, BrightBlack = 8,
        Red = 9, BrightRed = 9,
        Green = 10,
        Yellow = 11,
        Blue = 12,
        Magenta = 13,
        Cyan = 14, BrightCyan = 14,
        White = 15,

        DefaultFOREGROUND = 0xFE,
        DefaultBACKGROUND = 0xFF
    }
}
