/*
 * Delegates for typed text, key presses with modifier flags returning a bool, and output lines.
 */
using System.Windows.Input;

namespace ValvoVia.Terminal
{
    public delegate void TextInputCallback(string strText);
    public delegate bool KeyInputCallback(Key enKey, ModifierKeys enModifierKeyFlags);
    public delegate void FeedOutputLineCallback(string strText, bool bHasLineEnd);
}
