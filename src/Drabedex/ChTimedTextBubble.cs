/*
 * A timed text block variant that differs from its base only in its default style key.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValvoVia.Controls
{
    public class ChTimedTextBubble : ChTimedTextBlock
    {
        public ChTimedTextBubble()
        {
            DefaultStyleKey = typeof(ChTimedTextBubble);
        }
    }
}
