/*
 * Terminal defaults: font name and size 12.0, UTF-8 through the CodePage enum, and a scrollback
 * size of 1000.
 */
using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Terminal
{
    public static class TerminalConst
    {
        // Fonts
        public const string DefaultFontName = "Consolas";
        public const double DefaultFontSize = 12.0;

        // Character Encoding
        public const CodePage DefaultCharCodePage = CodePage.utf8;

        // BufferManager
        public const int DefaultScrollbackBufferSize = 1000;
    }
}
