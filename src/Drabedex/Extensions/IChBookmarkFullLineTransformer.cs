/*
 * Recolors the text of document lines whose bookmark has the FullLine flag by giving every element
 * built for that line the manager's FullLineForeground brush.
 */
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Document;

namespace ValvoVia.Controls.Extensions
{
    internal class IChBookmarkFullLineTransformer : DocumentColorizingTransformer
    {
        private IChBookmarkManager m_BookmarkManager;

        public IChBookmarkFullLineTransformer(IChBookmarkManager BookmarkManager)
        {
            m_BookmarkManager = BookmarkManager;
        }

        protected override void ColorizeLine(DocumentLine line)
        {
            IChBookmarkManager.EnumBookmarkType? enRet = m_BookmarkManager.FindBookmark(line.LineNumber);
            // Lines without a bookmark, or with only other flags, keep their existing colors.
            if (enRet == null || (enRet & IChBookmarkManager.EnumBookmarkType.FullLine) == IChBookmarkManager.EnumBookmarkType.None)
                return;

            foreach (VisualLineElement vle in CurrentElements)
            {
                vle.TextRunProperties.SetForegroundBrush(m_BookmarkManager.FullLineForeground);
            }
        }
    }
}
