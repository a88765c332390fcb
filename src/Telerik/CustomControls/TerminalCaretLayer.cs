/*
 * Draws a terminal caret as one rectangle on a WPF element that never takes keyboard focus. Its
 * position, size, colour, visibility and focus look are set from outside. Each setter stores its
 * value and calls InvalidateVisual, so OnRender redraws from the latest state. When shown, the
 * caret is filled while focused and drawn only as an outline otherwise.
 */
using ICSharpCode.AvalonEdit.Utils;
using System;
using System.Windows;
using System.Windows.Media;

namespace ValvoVia.Terminal
{
    public sealed class TerminalCaretLayer : UIElement
    {
        private Brush m_BRUSH_Caret;
        private Pen m_PEN_Caret;

        private bool m_bFocused;
        private bool m_bShow;

        /// <summary>
        /// Holds position and size separately, so moving the caret keeps its size and resizing
        /// keeps its position.
        /// </summary>
        private Rect m_rcCaret;

        public bool IsCaretVisible => m_bShow;

        public TerminalCaretLayer()
        {
            m_BRUSH_Caret = new SolidColorBrush();
            m_PEN_Caret = new Pen();
            this.Focusable = false;
        }

        public void
            SetCaretBrush(
            System.Windows.Media.Color clNewColor)
        {
            SolidColorBrush brsCurr = m_BRUSH_Caret as SolidColorBrush;

            // The brush and pen are rebuilt only when the colour really changes, which avoids
            // needless redraws; the pen must be rebuilt too because it holds the old brush.
            if (brsCurr == null || brsCurr.Color != clNewColor)
            {
                m_BRUSH_Caret
                    = new SolidColorBrush(clNewColor);
                m_BRUSH_Caret.Freeze();
                m_PEN_Caret = new Pen(m_BRUSH_Caret, 1.0);
                InvalidateVisual();
            }
        }
        public void
            SetCaretPosition(
            double dPosX,
            double dPosY)
        {
            m_rcCaret.X = dPosX;
            m_rcCaret.Y = dPosY;
            InvalidateVisual();
        }

        public void
            SetCaretSize(
            double dWidth,
            double dHeight)
        {
            // Sizes are rounded down to whole units, so a width of 8.7 becomes 8.
            m_rcCaret.Width = Math.Floor(dWidth);
            m_rcCaret.Height = Math.Floor(dHeight);
            InvalidateVisual();
        }

        public void
            Show(
            bool bShow
            = true)
        {
            m_bShow = bShow;
            InvalidateVisual();
        }
        public void
            SetFocusedVisual(
            bool bFocused)
        {
            m_bFocused = bFocused;
            InvalidateVisual();
        }

        protected override void
            OnRender(
            System.Windows.Media.DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (m_bShow)
            {
                // A focused caret is filled and stroked, and the method returns early; an
                // unfocused caret gets the same rectangle with no fill.
                if (m_bFocused)
                {
                    // The rectangle is snapped to device pixels, using this element's pixel size,
                    // so the edges stay crisp.
                    drawingContext.DrawRectangle(
                        m_BRUSH_Caret,// brsFill
                        m_PEN_Caret, // penStroke
                        PixelSnapHelpers.PixelAlign( // rctFormat
                        m_rcCaret,
                        PixelSnapHelpers.GetPixelSize(this)));
                    return;
                }

                drawingContext.DrawRectangle(
                    null,// brsFill
                    m_PEN_Caret, // penStroke
                    PixelSnapHelpers.PixelAlign( // rctFormat
                    m_rcCaret,
                    PixelSnapHelpers.GetPixelSize(this)));
            }
        }
    }
}
