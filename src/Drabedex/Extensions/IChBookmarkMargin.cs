/*
 * Draws a gutter beside the editor that marks bookmarked lines and toggles bookmarks on click. It
 * repaints when the manager reports a change or the attached TextView rebuilds its visual lines.
 * OnRender then asks the manager for each visible line's flags and draws a square for FullLine and
 * a circle for AnchorOnly, sized from MeasureOverride.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace ValvoVia.Controls.Extensions
{
    internal class IChBookmarkMargin : AbstractMargin
    {
        private IChBookmarkManager m_BookmarkManager;
        /// <summary>
        /// This is the mark's square, and it stays Rect.Empty until the first measure.
        /// </summary>
        private Rect m_rcBookmark = Rect.Empty;

        public IChBookmarkMargin(IChBookmarkManager BookmarkManager)
        {
            m_BookmarkManager = BookmarkManager;
            m_BookmarkManager.BookmarkCollectionChanged += new EventHandler(BookmarkManager_BookmarkCollectionChanged);
        }

        private void BookmarkManager_BookmarkCollectionChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The mark is a square one default line high, and 8 extra pixels are reserved, so a
            // line height of 16 gives a width of 24. Height 0 lets the margin stretch with the
            // editor.
            m_rcBookmark = new Rect(0, 0, TextView.DefaultLineHeight, TextView.DefaultLineHeight);
            return new Size(m_rcBookmark.Width + 8, 0);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            TextView avTextView = TextView;
            if (avTextView == null || !avTextView.VisualLinesValid) return;

            IChBookmarkManager.EnumBookmarkType? enBookmarkType;
            double dRadius, dRadiusForFullLine, dRadiusForAnchorOnly;
            double dVerticalOffsetToCenter = m_rcBookmark.Height / 2;
            // With a 16-pixel mark the radii are 5 for FullLine and 6 otherwise, so the circle
            // sits inside the filled square. A radius is never below 2.
            dRadiusForFullLine = Math.Max(2, (m_rcBookmark.Width - 6) / 2);
            dRadiusForAnchorOnly = Math.Max(2, (m_rcBookmark.Width - 4) / 2);
            Point ptCenter = new Point(m_rcBookmark.X + m_rcBookmark.Width / 2, 0);
            Rect rc = m_rcBookmark;

            foreach (VisualLine vl in avTextView.VisualLines)
            {
                enBookmarkType = m_BookmarkManager.FindBookmark(vl.FirstDocumentLine.LineNumber);
                if (enBookmarkType == null) continue;

                // Centers the mark within the visual line. For example, TextTop 100, offset 40,
                // line height 20 and a 16-pixel mark give a Y of 62.
                rc.Y = vl.GetTextLineVisualYPosition(vl.TextLines[0], VisualYPosition.TextTop) - avTextView.VerticalOffset + (vl.Height - m_rcBookmark.Height) / 2;
                ptCenter.Y = rc.Y + dVerticalOffsetToCenter;

                if ((enBookmarkType & IChBookmarkManager.EnumBookmarkType.FullLine) != IChBookmarkManager.EnumBookmarkType.None)
                {
                    drawingContext.DrawRectangle(m_BookmarkManager.FullLineBackground, null, rc);
                    // If the line is FullLine, we need to use another Radius.
                    dRadius = dRadiusForFullLine;
                }
                else
                    dRadius = dRadiusForAnchorOnly;

                // A line with both flags gets a circle over the square, and a line with FullLine
                // alone gets no circle.
                if ((enBookmarkType & IChBookmarkManager.EnumBookmarkType.AnchorOnly) != IChBookmarkManager.EnumBookmarkType.None)
                    drawingContext.DrawEllipse(m_BookmarkManager.AnchorOnlyBackground, null, ptCenter, dRadius, dRadius);
            }
        }

        protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
        {
            // The handler moves from the old view to the new one, so repaints follow only the
            // attached view.
            if (oldTextView != null)
                oldTextView.VisualLinesChanged -= new EventHandler(TextViewVisualLinesChanged);

            base.OnTextViewChanged(oldTextView, newTextView);

            if (newTextView != null)
                newTextView.VisualLinesChanged += new EventHandler(TextViewVisualLinesChanged);

            InvalidateVisual();
        }

        private void TextViewVisualLinesChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            e.Handled = true;

            TextView tv = TextView;
            if (tv == null) return;

            Point position = e.GetPosition(tv);
            // Y is clamped to the view height before the offset is added, so clicks below the view
            // resolve to the bottom visible line.
            VisualLine vl = TextView.GetVisualLineFromVisualTop(Math.Clamp(position.Y, 0, TextView.ActualHeight) + TextView.VerticalOffset);

            if (vl == null) return;

            // A Ctrl+click toggles FullLine and a plain click toggles AnchorOnly. The manager gets
            // the line's start offset, not a line number.
            m_BookmarkManager.ToggleBookmark((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control ? IChBookmarkManager.EnumBookmarkType.FullLine : IChBookmarkManager.EnumBookmarkType.AnchorOnly, vl.StartOffset);
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // Every point counts as a hit, so clicks on unpainted parts of the margin still
            // arrive.
            return new PointHitTestResult(this, hitTestParameters.HitPoint);
        }
    }
}
