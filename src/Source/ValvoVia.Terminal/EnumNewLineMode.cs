/*
 * New-line sequence choices stored in a byte: system default, CR, CRLF or LF.
 */
namespace ValvoVia.Terminal
{
    public enum EnumNewLineMode : byte
    {
        SysDef = 0,
        CR,
        CRLF,
        LF,
    }
}
