/*
 * Creates a timed text bar pinned to the top or bottom edge of a given Grid. Each factory sets
 * VerticalAlignment, hands the text, brushes and wait time to the inherited Show, and returns the
 * bar to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValvoVia.Controls
{
    public class ChTimedTextBar : ChTimedTextBlock
    {
        public ChTimedTextBar()
        {
            // Style 키 할당
            DefaultStyleKey = typeof(ChTimedTextBar);
        }

        public static ChTimedTextBar ShowOnTop(Grid LayoutRootGrid, string strText, Brush Foreground, Brush Background, double dWaitTimeInMSec = 3000)
        {
            // Alignment is set in the initializer because Show takes no alignment argument. The
            // wait time defaults to 3000 ms.
            ChTimedTextBar objNewBar = new()
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            objNewBar.Show(LayoutRootGrid, strText, Foreground, Background, dWaitTimeInMSec);
            return objNewBar;
        }

        public static ChTimedTextBar ShowOnBottom(Grid LayoutRootGrid, string strText, Brush Foreground, Brush Background, double dWaitTimeInMSec = 3000)
        {
            ChTimedTextBar objNewBar = new()
            {
                VerticalAlignment = VerticalAlignment.Bottom
            };
            objNewBar.Show(LayoutRootGrid, strText, Foreground, Background, dWaitTimeInMSec);
            return objNewBar;
        }
    }
}
