/*
 * Keeps line bookmarks for an AvalonEdit TextEditor as a list of text anchors sorted by line, each
 * tagged with AnchorOnly and/or FullLine flags. Install builds the manager and attaches a margin,
 * a background renderer and a line transformer that each receive it. Setting or toggling a
 * bookmark finds or inserts the entry by binary search on the anchor's current line, redraws that
 * line and raises BookmarkCollectionChanged. GoToPrevious and GoToNext search from the caret line,
 * wrap around the list once, and move the caret to the start of the nearest bookmarked line with
 * the requested flag. Deleted anchors, and anchors that edits have pushed onto one line, are
 * purged or merged along the way.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ValvoVia.Controls.Extensions
{
    internal class IChBookmarkManager
    {
        /// <summary>
        /// Pairs an anchor at the start of a line with the flags set on that line; the anchor moves
        /// with edits, so the line it reports can change after the entry is stored.
        /// </summary>
        private class IChBookmarkItem
        {
            public TextAnchor SourceTextAnchor { get; set; }

            public IChBookmarkManager.EnumBookmarkType BookmarkType { get; set; }

            public IChBookmarkItem(TextAnchor SourceTextAnchor, IChBookmarkManager.EnumBookmarkType enBookmarkType)
            {
                BookmarkType = enBookmarkType;
                this.SourceTextAnchor = SourceTextAnchor;
            }

            public static int Compare(IChBookmarkManager.IChBookmarkItem TargetBookmarkItem, int iLineNumber)
            {
                return TargetBookmarkItem.SourceTextAnchor.Line - iLineNumber;
            }
        }

        /// <summary>
        /// Bit flags, so one line can carry both kinds at once (AnchorOnly | FullLine = 3); an
        /// entry that DoSetBookmark clears down to None is removed.
        /// </summary>
        [Flags]
        public enum EnumBookmarkType : int
        {
            None = 0, 
            AnchorOnly = 1, 
            FullLine = 2,
        }

        /// <summary>
        /// Carries no details, so listeners re-read whatever state they need.
        /// </summary>
        public event EventHandler BookmarkCollectionChanged;

        private TextEditor m_CTRL_TargetEditor;
        /// <summary>
        /// Kept in ascending order of anchor line so the binary searches work; edits can leave
        /// deleted anchors or several anchors on one line, which the methods below purge or merge.
        /// </summary>
        private ObservableCollection<IChBookmarkItem> m_COLL_Bookmarks = new ObservableCollection<IChBookmarkItem>();
        private Brush m_BRUSH_AnchorOnlyBackground;
        private Brush m_BRUSH_FullLineForeground;
        private Brush m_BRUSH_FullLineBackground;

        /// <summary>
        /// Each brush setter freezes the assigned brush when it can, which makes the caller's own
        /// brush object read-only from then on; null is stored without freezing.
        /// </summary>
        public Brush AnchorOnlyBackground
        {
            get
            {
                return m_BRUSH_AnchorOnlyBackground;
            }
            set
            {
                m_BRUSH_AnchorOnlyBackground = value;
                if (m_BRUSH_AnchorOnlyBackground?.CanFreeze == true)
                    m_BRUSH_AnchorOnlyBackground.Freeze();
            }
        }

        public Brush FullLineForeground
        {
            get
            {
                return m_BRUSH_FullLineForeground;
            }
            set
            {
                m_BRUSH_FullLineForeground = value;
                if (m_BRUSH_FullLineForeground?.CanFreeze == true)
                    m_BRUSH_FullLineForeground.Freeze();
            }
        }

        public Brush FullLineBackground
        {
            get
            {
                return m_BRUSH_FullLineBackground;
            }
            set
            {
                m_BRUSH_FullLineBackground = value;
                if (m_BRUSH_FullLineBackground?.CanFreeze == true)
                    m_BRUSH_FullLineBackground.Freeze();
            }
        }




        /// <summary>
        /// Starts with three opaque frozen solid brushes as defaults, replaceable through the
        /// properties.
        /// </summary>
        public IChBookmarkManager(TextEditor TargetEditor)
        {
            m_CTRL_TargetEditor = TargetEditor;

            m_BRUSH_AnchorOnlyBackground = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0xFF, 0x21));
            m_BRUSH_AnchorOnlyBackground.Freeze();
            m_BRUSH_FullLineForeground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
            m_BRUSH_FullLineForeground.Freeze();
            m_BRUSH_FullLineBackground = new SolidColorBrush(Color.FromArgb(0xFF, 0xD1, 0x00, 0x00));
            m_BRUSH_FullLineBackground.Freeze();
        }

        private void NotifyBookmarkCollectionChanged()
        {
            if (BookmarkCollectionChanged != null)
                BookmarkCollectionChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Walks from the end so RemoveAt never shifts an index still to be visited; returns
        /// whether anything was removed so callers can decide whether to notify.
        /// </summary>
        private bool RemoveDeletedBookmarks()
        {
            bool bRemoved = false;
            for (int iIdx = m_COLL_Bookmarks.Count - 1; iIdx >= 0; iIdx--)
                if (m_COLL_Bookmarks[iIdx].SourceTextAnchor.IsDeleted)
                {
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bRemoved = true;
                }
            return bRemoved;
        }

        /// <summary>
        /// Returns the flags of the bookmark on the given line, or null when there is none.
        /// </summary>
        public IChBookmarkManager.EnumBookmarkType? FindBookmark(int iLineNumber)
        {
            try
            {
                // iLineNumber is reused to hold the index found; a negative result means no entry
                // on that line.
                iLineNumber = m_COLL_Bookmarks.BinarySearch(iLineNumber, IChBookmarkItem.Compare);
            }
            catch
            {
                // If the search threw, for example on reading the line of an anchor whose text was
                // deleted, the assignment above never happened, so iLineNumber still holds the
                // line; deleted entries are purged and the search repeated, without raising
                // BookmarkCollectionChanged.
                for (int iIdx = m_COLL_Bookmarks.Count - 1; iIdx >= 0; iIdx--)
                    if (m_COLL_Bookmarks[iIdx].SourceTextAnchor.IsDeleted) m_COLL_Bookmarks.RemoveAt(iIdx);

                iLineNumber = m_COLL_Bookmarks.BinarySearch(iLineNumber, IChBookmarkItem.Compare);
            }

            if (iLineNumber < 0) return null;
            return m_COLL_Bookmarks[iLineNumber].BookmarkType;
        }

        public void ToggleBookmark(IChBookmarkManager.EnumBookmarkType enBookmarkType)
        {
            ToggleBookmark(enBookmarkType, m_CTRL_TargetEditor.CaretOffset);
        }

        public void ToggleBookmark(IChBookmarkManager.EnumBookmarkType enBookmarkType, int iCaretOffset)
        {
            DoSetBookmark(enBookmarkType, m_CTRL_TargetEditor.Document.GetLineByOffset(iCaretOffset), true);
        }

        /// <summary>
        /// Only adds flags, never clears them; returns true when an entry was created or gained a
        /// flag, false when the line already had them all.
        /// </summary>
        public bool SetBookmarkByLineNumber(IChBookmarkManager.EnumBookmarkType enBookmarkType, int iLineNumber)
        {
            return DoSetBookmark(enBookmarkType, m_CTRL_TargetEditor.Document.GetLineByNumber(iLineNumber), false);
        }

        /// <summary>
        /// An existing entry lacking any requested flag gains them; if it already has them all and
        /// bToggle is set, they are cleared and an entry left at None is removed. Example:
        /// AnchorOnly (1) toggled with FullLine (2) becomes 3; toggled again with AnchorOnly it
        /// becomes 2 and stays.
        /// </summary>
        private bool DoSetBookmark(IChBookmarkManager.EnumBookmarkType enBookmarkType, DocumentLine docLine, bool bToggle)
        {
            bool bRedrawNeeded = false;
            // Purging first keeps the search from reading lines of deleted anchors.
            RemoveDeletedBookmarks();
            int iLineNumber = m_COLL_Bookmarks.BinarySearch(docLine.LineNumber, IChBookmarkItem.Compare);

            if (iLineNumber < 0)
            {
                // Inserting at the complement of the negative search result keeps the list sorted;
                // the anchor sits at the line's start offset.
                m_COLL_Bookmarks.Insert(~iLineNumber, new IChBookmarkItem(m_CTRL_TargetEditor.Document.CreateAnchor(docLine.Offset), enBookmarkType));
                bRedrawNeeded = true;
            }
            else
            {
                IChBookmarkItem bookmarkItem = m_COLL_Bookmarks[iLineNumber];
                // HasFlag(None) is always true, so passing None to an existing entry changes
                // nothing, while on an unmarked line it inserts an entry with no flags.
                if (!bookmarkItem.BookmarkType.HasFlag(enBookmarkType))
                {
                    bookmarkItem.BookmarkType |= enBookmarkType;
                    bRedrawNeeded = true;
                }
                else if (bToggle)
                {
                    // bRedrawNeeded stays false here, so a toggle that clears flags returns false
                    // even though the line is redrawn below.
                    bookmarkItem.BookmarkType &= ~enBookmarkType;
                    if (bookmarkItem.BookmarkType == IChBookmarkManager.EnumBookmarkType.None)
                        m_COLL_Bookmarks.RemoveAt(iLineNumber);
                }
            }

            TextView avTextView = m_CTRL_TargetEditor.TextArea.TextView;
            // When visual lines are not valid or the line is not currently built, no redraw is
            // requested here.
            if (avTextView.VisualLinesValid)
            {
                VisualLine vl = avTextView.GetVisualLine(docLine.LineNumber);
                if (vl != null)
                {
                    avTextView.Redraw(vl, System.Windows.Threading.DispatcherPriority.Normal);
                    // If the line is a FullLine, we need to redraw the background, which is on another layer.
                    avTextView.InvalidateLayer(KnownLayer.Background);
                }
            }

            // Raised on every call, including calls that changed nothing.
            NotifyBookmarkCollectionChanged();

            return bRedrawNeeded;
        }

        /// <summary>
        /// Removes, from the end backwards, bookmarks whose anchor line lies between the two
        /// numbers inclusive, along with deleted anchors; it neither redraws nor raises
        /// BookmarkCollectionChanged.
        /// </summary>
        public void RemoveBookmarks(int iStartLineNumber, int iEndLineNumber)
        {
            {
                TextAnchor txAnchor;
                for (int iIdx = m_COLL_Bookmarks.Count - 1; iIdx >= 0; iIdx--)
                {
                    txAnchor = m_COLL_Bookmarks[iIdx].SourceTextAnchor;
                    if (txAnchor.Line >= iStartLineNumber && txAnchor.Line <= iEndLineNumber || txAnchor.IsDeleted)
                        m_COLL_Bookmarks.RemoveAt(iIdx);
                }
            }
        }

        /// <summary>
        /// Folds into the entry at iItemIdx each adjacent neighbour that is deleted or on the same
        /// line, OR-ing live neighbours' flags into it, and sets bCollectionChanged on any removal.
        /// Returns false when the kept entry's own anchor is deleted and it was removed, so the
        /// caller must search again. Example: lines [3, 5 AnchorOnly, 5 FullLine, 8] with iItemIdx
        /// 2 become [3, 5 both, 8] with iItemIdx 1.
        /// </summary>
        private bool RemoveDuplicateBookmarks(ref int iItemIdx, ref bool bCollectionChanged)
        {
            int iIdx, iLineNum;
            IChBookmarkItem bookmarkItem = m_COLL_Bookmarks[iItemIdx];
            iLineNum = bookmarkItem.SourceTextAnchor.Line;

            for (iIdx = iItemIdx - 1; iIdx >= 0 && (m_COLL_Bookmarks[iIdx].SourceTextAnchor.IsDeleted || m_COLL_Bookmarks[iIdx].SourceTextAnchor.Line == iLineNum); iIdx--)
            {
                if (m_COLL_Bookmarks[iIdx].SourceTextAnchor.IsDeleted)
                {
                    // Each removal below the kept entry shifts it down one place, so the index
                    // follows it.
                    iItemIdx--;
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bCollectionChanged = true;
                }
                else
                {
                    bookmarkItem.BookmarkType |= m_COLL_Bookmarks[iIdx].BookmarkType;
                    iItemIdx--;
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bCollectionChanged = true;
                }
            }

            // No increment: after RemoveAt the next entry slides into iIdx, and the loop stops at
            // the first live entry on another line.
            for (iIdx = iItemIdx + 1; iIdx < m_COLL_Bookmarks.Count && (m_COLL_Bookmarks[iIdx].SourceTextAnchor.IsDeleted || m_COLL_Bookmarks[iIdx].SourceTextAnchor.Line == iLineNum); )
            {
                if (m_COLL_Bookmarks[iIdx].SourceTextAnchor.IsDeleted)
                {
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bCollectionChanged = true;
                }
                else
                {
                    bookmarkItem.BookmarkType |= m_COLL_Bookmarks[iIdx].BookmarkType;
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bCollectionChanged = true;
                }
            }

            if (m_COLL_Bookmarks[iItemIdx].SourceTextAnchor.IsDeleted)
            {
                m_COLL_Bookmarks.RemoveAt(iItemIdx);
                bCollectionChanged = true;

                return false;
            }

            return true;
        }

        public void GoToPrevious(IChBookmarkManager.EnumBookmarkType enBookmarkType)
        {
            if (m_COLL_Bookmarks.Count <= 0) return;

            int iIdx;
            int iLineNumber = m_CTRL_TargetEditor.Document.GetLineByOffset(m_CTRL_TargetEditor.CaretOffset).LineNumber;
            bool bCollectionChanged = RemoveDeletedBookmarks();

            iIdx = m_COLL_Bookmarks.BinarySearch(iLineNumber, IChBookmarkItem.Compare);
            if (iIdx < 0)
                iIdx = ~iIdx;
            else
            {
                // Merging duplicates on the caret line first makes the decrement below step past
                // every entry on that line; if the found entry was deleted, search again, and a
                // miss yields the insertion point.
                while (!RemoveDuplicateBookmarks(ref iIdx, ref bCollectionChanged))
                {
                    iIdx = m_COLL_Bookmarks.BinarySearch(iLineNumber, IChBookmarkItem.Compare);
                    if (iIdx < 0)
                    {
                        iIdx = ~iIdx;
                        break;
                    }
                }
            }
            // Wrapping here does not set bLooped, but the loop still wraps at most once more, so
            // it always ends.
            if (--iIdx < 0) iIdx = m_COLL_Bookmarks.Count - 1;

            bool bLooped = false;
            while (iIdx >= 0)
            {
                IChBookmarkItem bookmarkItem = m_COLL_Bookmarks[iIdx];

                if (bookmarkItem.SourceTextAnchor.IsDeleted)
                {
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bCollectionChanged = true;
                }
                else if (bookmarkItem.BookmarkType.HasFlag(enBookmarkType))
                {
                    // Goes to the start of the line now holding the anchor, not to the anchor's
                    // own offset.
                    m_CTRL_TargetEditor.CaretOffset = bookmarkItem.SourceTextAnchor.Document.GetLineByOffset(bookmarkItem.SourceTextAnchor.Offset).Offset;
                    m_CTRL_TargetEditor.TextArea.Caret.BringCaretToView();

                    break;
                }
                iIdx--;
                if (iIdx < 0 && bLooped == false)
                {
                    bLooped = true;
                    iIdx = m_COLL_Bookmarks.Count - 1;
                }
            }

            if (bCollectionChanged)
                NotifyBookmarkCollectionChanged();
        }

        public void GoToNext(IChBookmarkManager.EnumBookmarkType enBookmarkType)
        {
            if (m_COLL_Bookmarks.Count <= 0) return;

            int iIdx;
            int iLineNumber = m_CTRL_TargetEditor.Document.GetLineByOffset(m_CTRL_TargetEditor.CaretOffset).LineNumber;
            bool bCollectionChanged = RemoveDeletedBookmarks();

            iIdx = m_COLL_Bookmarks.BinarySearch(iLineNumber, IChBookmarkItem.Compare);
            if (iIdx < 0)
                iIdx = ~iIdx;
            else
            {
                while (!RemoveDuplicateBookmarks(ref iIdx, ref bCollectionChanged))
                {
                    iIdx = m_COLL_Bookmarks.BinarySearch(iLineNumber, IChBookmarkItem.Compare);
                    if (iIdx < 0)
                    {
                        // Subtracting one offsets the increment below so that it lands on the
                        // insertion point.
                        iIdx = ~iIdx - 1;
                        break;
                    }
                }
                iIdx++;
            }

            if (iIdx >= m_COLL_Bookmarks.Count) iIdx = 0;

            bool bLooped = false;
            while (iIdx < m_COLL_Bookmarks.Count)
            {
                IChBookmarkItem bookmarkItem = m_COLL_Bookmarks[iIdx];

                // A deleted entry is removed without advancing, since the next entry slides into
                // iIdx.
                if (bookmarkItem.SourceTextAnchor.IsDeleted)
                {
                    m_COLL_Bookmarks.RemoveAt(iIdx);
                    bCollectionChanged = true;
                }
                else
                {
                    if (bookmarkItem.BookmarkType.HasFlag(enBookmarkType))
                    {
                        m_CTRL_TargetEditor.CaretOffset = bookmarkItem.SourceTextAnchor.Document.GetLineByOffset(bookmarkItem.SourceTextAnchor.Offset).Offset;
                        m_CTRL_TargetEditor.TextArea.Caret.BringCaretToView();

                        break;
                    }
                    iIdx++;
                }
                // One wrap to the front is allowed; after it, reaching the end stops the loop with
                // the caret unchanged.
                if (iIdx >= m_COLL_Bookmarks.Count && bLooped == false)
                {
                    bLooped = true;
                    iIdx = 0;
                }
            }

            if (bCollectionChanged)
                NotifyBookmarkCollectionChanged();
        }

        /// <summary>
        /// If the first left margin is not an IChBookmarkMargin, moves the first one found to the
        /// front; does nothing when none exists or one is already first.
        /// </summary>
        public void EnsureLeftMarginOrder()
        {
            ObservableCollection<System.Windows.UIElement> coll = m_CTRL_TargetEditor.TextArea.LeftMargins;
            int iIdx;

            if (coll.Count > 0 && !(coll[0] is IChBookmarkMargin))
            {
                for (iIdx = 1; iIdx < coll.Count; iIdx++)
                    if (coll[iIdx] is IChBookmarkMargin)
                    {
                        coll.Move(iIdx, 0);
                        return;
                    }
            }
        }

        /// <summary>
        /// Builds the manager and hands it to a margin inserted first among the left margins, a
        /// background renderer, and a line transformer placed first in the transformer list; the
        /// returned manager is the one they share.
        /// </summary>
        public static IChBookmarkManager Install(TextEditor TargetEditor)
        {
            ICSharpCode.AvalonEdit.Editing.TextArea avTextArea = TargetEditor.TextArea;
            IChBookmarkManager mgr = new IChBookmarkManager(TargetEditor);
            avTextArea.LeftMargins.Insert(0, new IChBookmarkMargin(mgr));
            avTextArea.TextView.BackgroundRenderers.Add(new IChBookmarkFullLineBackgroundRenderer(mgr));
            avTextArea.TextView.LineTransformers.Insert(0, new IChBookmarkFullLineTransformer(mgr));

            return mgr;
        }
    }
}
