/*
 * Paints a full-width rectangle with the manager's FullLineBackground brush behind each visible
 * editor line whose bookmark carries the FullLine flag.
 */
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Document;
using System.Windows;
using System.Windows.Media;

namespace ValvoVia.Controls.Extensions
{
    internal class IChBookmarkFullLineBackgroundRenderer : IBackgroundRenderer
    {
        private IChBookmarkManager m_BookmarkManager;

        public KnownLayer Layer
        {
            get
            {
                return KnownLayer.Background;
            }
        }

        public IChBookmarkFullLineBackgroundRenderer(IChBookmarkManager BookmarkManager)
        {
            m_BookmarkManager = BookmarkManager;
        }

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            // In AvalonEdit, VisualLines can only be read while they are valid, so this pass is
            // skipped until layout has rebuilt them.
            if (!textView.VisualLinesValid) return;

            IChBookmarkManager.EnumBookmarkType? enBookmarkType;
            // The rectangle spans the whole view width, and only Y and Height change per line.
            Rect rc = new(0, 0, textView.RenderSize.Width, 0);

            foreach (VisualLine vl in textView.VisualLines)
            {
                // The lookup uses the number of the visual line's first document line, so a visual
                // line covering several document lines follows the first one's bookmark.
                enBookmarkType = m_BookmarkManager.FindBookmark(vl.FirstDocumentLine.LineNumber);
                if (enBookmarkType == null) continue;

                if ((enBookmarkType & IChBookmarkManager.EnumBookmarkType.FullLine) != IChBookmarkManager.EnumBookmarkType.None)
                {
                    // The visual Y is in document coordinates, and subtracting VerticalOffset
                    // moves it into view coordinates. For example, a TextTop of 400 with an offset
                    // of 380 draws at 20.
                    rc.Y = vl.GetTextLineVisualYPosition(vl.TextLines[0], VisualYPosition.TextTop) - textView.VerticalOffset;
                    rc.Height = vl.Height;

                    drawingContext.DrawRectangle(m_BookmarkManager.FullLineBackground, null, rc);
                }
            }
        }
    }
}
