/*
 * Erase extent for EraseScreen and EraseLine: to end, from start, or all.
 */
namespace ValvoVia.Terminal
{
    public enum EnumEraseMode
    {
        ToEnd = 0,
        FromStart,
        All,
    }
}
