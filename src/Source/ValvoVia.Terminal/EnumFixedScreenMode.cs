/*
 * Modes for SetFixedScreenMode; only FixedHeight pairs with a height argument.
 */
namespace ValvoVia.Terminal
{
    public enum EnumFixedScreenMode
    {
        Off = 0,
        Col80,
        Col132,
        FixedHeight,
    }
}
