namespace ValvoVia;

public static class ChConst
{
    public const byte BYTE_CR = ASCII.CTRL_CR;
    public const byte BYTE_LF = ASCII.CTRL_LF;
}
