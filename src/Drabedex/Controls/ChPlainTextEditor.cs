using System.Collections.Generic;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ValvoVia.Controls.Extensions;

namespace Drabedex.Controls
{
    // A plain text editor with bookmarks (a margin and full-line marks) that can keep only its last lines.
    public class ChPlainTextEditor : TextEditor
    {
        private readonly IChBookmarkManager m_BookmarkManager;

        public ChPlainTextEditor()
        {
            m_BookmarkManager = IChBookmarkManager.Install(this);
        }

        public IList<DocumentLine> Lines => Document.Lines;

        public int TextLength => Document.TextLength;

        public string GetText(DocumentLine Line) => Document.GetText(Line);

        public void BringCaretToView() => TextArea.Caret.BringCaretToView();

        internal bool SetBookmarkByLineNumber(IChBookmarkManager.EnumBookmarkType enBookmarkType, int iLineNumber)
            => m_BookmarkManager.SetBookmarkByLineNumber(enBookmarkType, iLineNumber);

        // Removes the first lines beyond the given count (0 or less keeps all).
        public void EnsureLineCount(int iMaxLineCount)
        {
            if (iMaxLineCount <= 0 || Document.LineCount <= iMaxLineCount)
                return;

            DocumentLine FirstKeptLine = Document.GetLineByNumber(Document.LineCount - iMaxLineCount + 1);
            Document.Remove(0, FirstKeptLine.Offset);
        }
    }
}
