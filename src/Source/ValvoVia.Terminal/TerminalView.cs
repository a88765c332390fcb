using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Utils;

using ValvoVia.Text;


namespace ValvoVia.Terminal

{
/// <summary>
/// Row indices are turned into document lines by counting back from the document end, so any edit
/// that adds or removes lines at or below a row changes which document line that row refers to.
/// </summary>
public class TerminalView : TextEditor
{
    /// <summary>
    /// Owns grid size, cursor, scroll region and tab stops. It edits the document only in whole
    /// lines, adding and removing blank lines on resize, scroll and clear. Cell-level edits live in
    /// the outer class, which calls ResetVisualColumn afterwards because the cached offset and line
    /// width would otherwise describe stale text.
    /// </summary>
    protected class TerminalGrid
    {
        public int Width {get; private set;}
        public int Height {get; private set;}

        /// <summary>
        /// True from WM_ENTERSIZEMOVE until WM_EXITSIZEMOVE. While it is set, size changes update
        /// the grid silently, and GridSizeChanged is raised once when the drag ends.
        /// </summary>
        public bool IsResizing {get; private set;}

        /// <summary>
        /// Window messages that mark the start and the end of the user's move or resize loop,
        /// watched by WndProc.
        /// </summary>
        private const int WM_ENTERSIZEMOVE = 0x231;
        private const int WM_EXITSIZEMOVE  = 0x232;

        private TerminalView m_TerminalView;

        /// <summary>
        /// Cursor in grid cells: X is a cell column that a character advances by its reported
        /// width, and Y is a screen row from 0 to Height-1. In LineTrimMode.None, and right after a
        /// write fills the last cell, X can reach or exceed Width.
        /// </summary>
        private IntegerPoint m_poCursor;
        /// <summary>
        /// Scroll region rows: X is the top row and Y the bottom row, and -1 in either means that
        /// edge of the screen. SetScrollRange also stores -1 when the region would start at row 0
        /// or end at the last row.
        /// </summary>
        private IntegerPoint m_poScrollRange;

        /// <summary>
        /// Cached character offset of the cursor within its line, and cached grid width of that
        /// line. A value of -1 marks either one as unknown. Cursor moves reset them, and
        /// VisualColumn and MoveCursorAfterWrite recompute them from the line text when needed.
        /// </summary>
        private int m_iVisualColumn;
        private int m_iLineGridWidth;

        /// <summary>
        /// Set when SizeChanged fires during a drag, so that WM_EXITSIZEMOVE recomputes and
        /// notifies only if the size actually changed in the meantime.
        /// </summary>
        private bool m_bIsSizeChanged;
        private EnumFixedScreenMode m_enFixedScreenMode;
        /// <summary>
        /// Row count enforced in FixedHeight mode; it is -1 in every other mode.
        /// </summary>
        private int m_iFixedScreenHeight = -1;

        private EnumLineTrimMode m_enLineTrimMode;

        /// <summary>
        /// Single-entry caches for GetDocumentLine and GetDocumentVisualLine. Each is checked
        /// against the requested line number and its deleted or disposed state before reuse.
        /// </summary>
        private DocumentLine m_LastDocumentLine;
        private VisualLine m_LastDocumentVisualLine;

        /// <summary>
        /// Per-column tab stops: an entry equal to _CONST_byTabStop marks a stop, and any other
        /// value does not. While the array is null, tabbing falls back to a stop every
        /// _CONST_iDefTabSize columns.
        /// </summary>
        private byte[] m_TabStops;
        private const int _CONST_iDefTabSize = 8;
        private const byte _CONST_byTabStop = 9;


        public IntegerPoint Cursor => m_poCursor;

        public IntegerPoint ScrollRange => m_poScrollRange;

        public EnumLineTrimMode LineTrimMode
        {
            get => m_enLineTrimMode;
            set => m_enLineTrimMode = value;
        }

        public EnumFixedScreenMode FixedScreenMode => m_enFixedScreenMode;


        /// <summary>
        /// Grid size stays 0 until the text area is loaded or resized, and GetDocumentLine treats
        /// Height 0 as a request for the first line. Both caches start at -1, so the first read
        /// computes them.
        /// </summary>
        public TerminalGrid(TerminalView BaseTerminalView)
        {
            m_TerminalView = BaseTerminalView;
            m_poCursor.X = m_poCursor.Y = 0;
            m_poScrollRange.X = m_poScrollRange.Y = -1;
            Width = Height = 0;
            m_iVisualColumn = -1;
            m_iLineGridWidth = -1;
            m_TerminalView.TextArea.Loaded += TextArea_Loaded;
            m_TerminalView.TextArea.SizeChanged += TextArea_SizeChanged;
        }


        /// <summary>
        /// Only FixedHeight uses iFixedScreenHeight, and a FixedHeight request with a height of 0
        /// or less turns fixed mode off instead. The grid is recomputed at once, so Col80 on a
        /// 120-column area changes Width to 80 immediately, provided the area already has a
        /// measurable size.
        /// </summary>
        public void SetFixedScreenMode(EnumFixedScreenMode enFixedScreenMode, int iFixedScreenHeight=-1)
        {
            m_enFixedScreenMode = enFixedScreenMode;
            m_iFixedScreenHeight = -1;
            if (enFixedScreenMode == EnumFixedScreenMode.FixedHeight)
                if (iFixedScreenHeight > 0)
                    m_iFixedScreenHeight = iFixedScreenHeight;
                else
                    m_enFixedScreenMode = EnumFixedScreenMode.Off;
            OnGridSizeChanged();
        }


        /// <summary>
        /// Removing the hook before adding it keeps a single WndProc registration if Loaded fires
        /// more than once. The grid size update is handed to UIHelper.DispatchToUI rather than run
        /// inline.
        /// </summary>
        private void TextArea_Loaded(object sender, RoutedEventArgs e)
        {
            HwndSource? poSource = PresentationSource.FromVisual(m_TerminalView.TextArea) as HwndSource;
            if (poSource != null)
            {
                poSource.RemoveHook(WndProc);
                poSource.AddHook(WndProc);
            }
            UIHelper.DispatchToUI(m_TerminalView, OnGridSizeChanged);
        }


        /// <summary>
        /// Watches the window's move and size loop. It returns zero and leaves handled false, so
        /// the window still processes every message. On exit it recomputes the grid only if a size
        /// change was seen during the drag, and OnGridSizeChanged then raises GridSizeChanged.
        /// </summary>
        nint WndProc(nint hWnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            switch (msg)
            {
            case WM_ENTERSIZEMOVE:
                this.IsResizing = true;
                m_bIsSizeChanged = false;
                break;
            case WM_EXITSIZEMOVE:
                if (m_bIsSizeChanged)
                {
                    m_bIsSizeChanged = false;
                    OnGridSizeChanged();
                }
                this.IsResizing = false;
                break;
            }
            return IntPtr.Zero;
        }


        /// <summary>
        /// During a drag the new size is applied without notification, and Col80 and Col132 modes
        /// are switched Off so the grid follows the dragged width, while FixedHeight is kept.
        /// Outside a drag, for example on maximize, the grid is recomputed and the change notified
        /// immediately.
        /// </summary>
        private void TextArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.IsResizing)
            {
                if (m_TerminalView.GetTerminalGridMaxSize(out int iMaxWidth, out int iMaxHeight))
                {
                    m_bIsSizeChanged = true;
                    if (m_enFixedScreenMode != EnumFixedScreenMode.FixedHeight)
                        m_enFixedScreenMode = EnumFixedScreenMode.Off;
                    OnGridSizeChanged_UPDATE(iMaxWidth, iMaxHeight, bNotifyChange:false);
                }
            }
            else
                OnGridSizeChanged();
        }


        /// <summary>
        /// Does nothing while GetTerminalGridMaxSize reports that no full cell fits.
        /// </summary>
        public void OnGridSizeChanged()
        {
            if (m_TerminalView.GetTerminalGridMaxSize(out int iNewWidth, out int iNewHeight))
                OnGridSizeChanged_UPDATE(iNewWidth, iNewHeight);
        }


        /// <summary>
        /// Applies the fixed-mode override to the measured size. If the size changed, it makes the
        /// document match the new height inside one RunUpdate block. It then scrolls to the end
        /// unless in FixedHeight, and raises GridSizeChanged unless called during a drag; both
        /// happen even when the size did not change.
        /// </summary>
        private void OnGridSizeChanged_UPDATE(int iNewWidth, int iNewHeight, bool bNotifyChange=true)
        {
            if (iNewWidth <= 0 || iNewHeight <= 0)
                return;

            switch (m_enFixedScreenMode)
            {
            case EnumFixedScreenMode.Col80:
                iNewWidth = 80;
                break;
            case EnumFixedScreenMode.Col132:
                iNewWidth = 132;
                break;
            case EnumFixedScreenMode.FixedHeight:
                iNewHeight = m_iFixedScreenHeight;
                break;
            }

            if (iNewWidth != Width || iNewHeight != Height)
            {
                int iOldHeight = Height;
                Width = iNewWidth;
                Height = iNewHeight;
                using (m_TerminalView.Document.RunUpdate())
                {
                    // Shrinking deletes trailing empty lines first, but only from rows below both
                    // the new height and the cursor; whatever is not deleted becomes scrollback,
                    // and the cursor row moves up by that amount. Example: old 30, new 24, cursor
                    // Y 10, three empty last lines. The loop may walk back 30 - max(24, 11) = 6
                    // lines, stops after three and deletes them, and the remaining 3 move Y from
                    // 10 to 7, which is still the same document line.
                    if (iOldHeight > Height)
                    {
                        DocumentLine lineTmpE = m_TerminalView.Document.Lines[m_TerminalView.Document.LineCount - 1], line = lineTmpE;
                        int iRemainingRemoveLineCount = iOldHeight - Height;
                        for (int i = iOldHeight - Math.Max(Height, m_poCursor.Y + 1); i > 0; i--)
                        {
                            if (line.Length > 0 || line.PreviousLine == null)
                            {
                                break;
                            }
                            else
                            {
                                line = line.PreviousLine;
                                iRemainingRemoveLineCount--;
                            }
                        }
                        if (line != lineTmpE)
                            m_TerminalView.Document.Remove(line.EndOffset, lineTmpE.EndOffset - line.EndOffset);
                        if (iRemainingRemoveLineCount > 0)
                        {
                            m_poCursor.Y -= iRemainingRemoveLineCount;
                            if (m_poCursor.Y < 0)
                                m_poCursor.Y = 0;
                        }
                        // A cursor row that still lies outside the smaller grid is pinned to the
                        // last row, and the caches are dropped because the cursor now sits on a
                        // different line.
                        if (m_poCursor.Y >= Height)
                        {   // Out of grid => Force clipped
                            m_poCursor.Y = Height - 1;
                            m_iVisualColumn = -1;
                            m_iLineGridWidth = -1;
                        }
                    }
                    else if (iOldHeight < Height)
                    {
                        // Growing adds blank rows at the bottom, so the screen top stays on the
                        // same document line and the cursor row keeps its content. If the document
                        // is shorter than the new height, scrollback beyond the old screen is
                        // counted so the total becomes scrollback plus Height. Example: old 5, new
                        // 24 and 8 lines (3 of them scrollback) appends 3 + 24 - 8 = 19 lines.
                        if (Height > m_TerminalView.Document.LineCount)
                        {
                            int iScrollback = 0;
                            if (iOldHeight > 0 && m_TerminalView.Document.LineCount > iOldHeight)
                                iScrollback = m_TerminalView.Document.LineCount - iOldHeight;
                            AppendBlankLine(iScrollback + Height - m_TerminalView.Document.LineCount);
                        }
                        else
                            AppendBlankLine(Height - iOldHeight);
                    }
                }
            }

            if (m_enFixedScreenMode != EnumFixedScreenMode.FixedHeight)
                m_TerminalView.ScrollToEnd();
            if (bNotifyChange)
                m_TerminalView.NotifyGridSizeChange();
        }


        /// <summary>
        /// Inserts iCount newline characters, either at the document end or at the start of the
        /// line after lineAppendAfter, so the new empty lines appear directly below that line. Any
        /// selection is cleared first.
        /// </summary>
        private void AppendBlankLine(int iCount=1, DocumentLine? lineAppendAfter=null)
        {
            m_TerminalView.TextArea.ClearSelection();
            m_TerminalView.Document.Insert(lineAppendAfter != null? lineAppendAfter.EndOffset + lineAppendAfter.DelimiterLength : m_TerminalView.Document.TextLength,
                                           new string(TerminalView.LineEnd[0], iCount));
        }


        /// <summary>
        /// Removes iCount lines starting at lineRemoveStart. The previous line's soft break is made
        /// hard first, so the line left above the removed block no longer reads as wrapped into
        /// what follows; lineRemoveStart is then re-read through NextLine. The forward walk counts
        /// only lines not marked deleted.
        /// </summary>
        public void RemoveDocumentLine(DocumentLine lineRemoveStart, int iCount = 1)
        {
            DocumentLine lineStartPrev = lineRemoveStart.PreviousLine, line = lineRemoveStart;
            if (lineStartPrev != null)
            {
                m_TerminalView.RemoveSoftLineEnd(lineStartPrev);
                lineRemoveStart = line = lineStartPrev.NextLine;
            }
            while (iCount > 0 && line.NextLine != null)
            {
                line = line.NextLine;
                if (!line.IsDeleted)
                    iCount--;
            }
            if (line == lineRemoveStart)
            {
                if (lineStartPrev != null)
                    m_TerminalView.Document.Remove(lineStartPrev.EndOffset, line.EndOffset - lineStartPrev.EndOffset);
                else
                    m_TerminalView.Document.Remove(line.Offset, line.Length);
            }
            else if (iCount > 0)
                m_TerminalView.Document.Remove(lineRemoveStart.Offset, line.EndOffset - lineRemoveStart.Offset);
            else
                m_TerminalView.Document.Remove(lineRemoveStart.Offset, line.Offset - lineRemoveStart.Offset);
        }


        /// <summary>
        /// Converts a screen row to a zero-based document line index counted back from the document
        /// end. It first pads the document to at least Height lines and clamps rows past the
        /// bottom. Example: with 100 lines and Height 24, row 0 is index 76 and row 23 is index 99.
        /// </summary>
        public int GetDocumentLineIndex(int iGridY)
        {
            IList<DocumentLine> LIST_TermlDocLines = m_TerminalView.Document.Lines;

            if (LIST_TermlDocLines.Count < Height)
                AppendBlankLine(Height - LIST_TermlDocLines.Count);
            if (iGridY >= Height)
                iGridY = Height - 1;
            return LIST_TermlDocLines.Count - (Height - iGridY);
        }


        /// <summary>
        /// With Height 0 the first line is returned; otherwise the cached line is reused only if it
        /// still carries the wanted line number.
        /// </summary>
        public DocumentLine GetDocumentLine(int iGridY)
        {
            IList<DocumentLine> LIST_TermlDocLines = m_TerminalView.Document.Lines;

            if (Height <= 0)
            {
                m_LastDocumentLine = LIST_TermlDocLines[0];
                return m_LastDocumentLine;
            }
            iGridY = GetDocumentLineIndex(iGridY);
            if (m_LastDocumentLine == null || m_LastDocumentLine.IsDeleted || m_LastDocumentLine.LineNumber != iGridY + 1)
                m_LastDocumentLine = LIST_TermlDocLines[iGridY];
            return m_LastDocumentLine;
        }


        public DocumentLine GetCurrentDocumentLine()
        {
            return GetDocumentLine(m_poCursor.Y);
        }


        private string GetLineText(int iGridY)
        {
            return m_TerminalView.Document.GetText(GetDocumentLine(iGridY));
        }


        /// <summary>
        /// Returns the rendered VisualLine for a screen row, cached by line number, after
        /// EnsureVisualLines brings layout up to date. With bConstruct false, AvalonEdit's
        /// GetVisualLine returns null for lines outside the current visual set, and callers treat
        /// null as a row that is not on screen. With bConstruct true, a visual line is built on
        /// demand.
        /// </summary>
        public VisualLine? GetDocumentVisualLine(int iGridY, bool bConstruct=false)
        {
            int iLineNumber = GetDocumentLineIndex(iGridY) + 1;
            if (m_LastDocumentVisualLine == null || m_LastDocumentVisualLine.IsDisposed || m_LastDocumentVisualLine.FirstDocumentLine.LineNumber != iLineNumber)
            {
                m_TerminalView.TextArea.TextView.EnsureVisualLines();
                m_LastDocumentVisualLine = bConstruct? m_TerminalView.TextArea.TextView.GetOrConstructVisualLine(m_TerminalView.Document.GetLineByNumber(iLineNumber)) :
                                                       m_TerminalView.TextArea.TextView.GetVisualLine(iLineNumber);
            }
            return m_LastDocumentVisualLine;
        }


        public void ResetVisualColumn()
        {
            m_iVisualColumn = -1;
            m_iLineGridWidth = -1;
        }


        /// <summary>
        /// Character offset in the cursor line that matches cursor X, computed on the first read
        /// after any reset.
        /// </summary>
        public int VisualColumn
        {
            get
            {
                if (m_iVisualColumn < 0)
                    m_iVisualColumn = GetVisualColumn(m_poCursor.X);
                return m_iVisualColumn;
            }
        }


        /// <summary>
        /// Walks the cursor line, subtracting each character's cell width from iGridX. If the
        /// remaining count is smaller than the next character's width, the cursor is inside a wide
        /// character, and that character's offset is returned. Columns left past the text map one
        /// to one onto virtual positions. Example with 'a', a single-unit two-cell character, then
        /// 'b': X 2 gives offset 1, and X 5 gives 3 + 1 = 4.
        /// </summary>
        private int GetVisualColumn(int iGridX)
        {
            String strLine = (iGridX > 0? GetLineText(m_poCursor.Y) : string.Empty);
            int iOffset = 0, iOffsetLen = strLine.Length, iWideCharLen = 0;
            for (; iOffset < iOffsetLen && iGridX > 0; iOffset++)
            {
                int iCharWidth = CharacterEncoding.GetWideCharWidthAt(strLine, iOffsetLen, iOffset, out iWideCharLen);
                if (iGridX < iCharWidth)
                    return iOffset;
                iGridX -= iCharWidth;
                iOffset += iWideCharLen;   // 1 is added automatically at for-loop
            }
            return iOffset + iGridX;
        }


        /// <summary>
        /// Sums the cell widths reported by CharacterEncoding over the first iTextLen characters,
        /// or over all of them when iTextLen is negative. The extra code units that each character
        /// reports are skipped.
        /// </summary>
        public static int GetGridWidth(string strText, int iTextLen=-1)
        {
            int iGridWidth = 0;
            if (iTextLen < 0)
                iTextLen = strText.Length;
            for (int i = 0; i < iTextLen; i++)
            {
                int iCharWidth = CharacterEncoding.GetWideCharWidthAt(strText, iTextLen, i, out int iWideCharLen);
                iGridWidth += iCharWidth;
                i += iWideCharLen;    // For-loop adds 1 automatically
            }
            return iGridWidth;
        }


        /// <summary>
        /// Returns the offset of the first character that would end past Width cells, or the string
        /// length with false if everything fits. Example: Width 10 with twelve one-cell characters
        /// gives offset 10. A cursor beyond Width is pulled back to Width.
        /// </summary>
        private bool TrimLine(string strLine, out int iLineEndOffset)
        {
            int iLineGridWidth = 0, iStrLen = strLine.Length, iCharWidth;
            int iIdx = 0, iWideCharLen = 0;
            for (; iIdx < iStrLen; iIdx++)
            {
                iCharWidth = CharacterEncoding.GetWideCharWidthAt(strLine, iStrLen, iIdx, out iWideCharLen);
                if (iLineGridWidth + iCharWidth > Width)
                {   // Trim
                    iLineEndOffset = iIdx;
                    if (m_poCursor.X > Width)
                    {
                        m_poCursor.X = Width;
                        m_iVisualColumn = -1;
                        m_iLineGridWidth = -1;
                    }
                    return true;
                }
                iLineGridWidth += iCharWidth;
                iIdx += iWideCharLen;
            }
            iLineEndOffset = iStrLen;   // No trim
            return false;
        }


        /// <summary>
        /// Runs the same scan as TrimLine, but a cursor beyond Width is carried to the next row
        /// with Width subtracted, unless it is already on the last row. Example: with Width 10, X
        /// 13 becomes X 3 on the row below. MoveCursorAfterWrite calls it in a loop, once per
        /// split.
        /// </summary>
        private bool AutoLineWrap(string strLine, out int iLineEndOffset)
        {
            int iLineGridWidth = 0, iStrLen = strLine.Length, iCharWidth;
            int iIdx = 0, iWideCharLen = 0;
            for (; iIdx < iStrLen; iIdx++)
            {
                iCharWidth = CharacterEncoding.GetWideCharWidthAt(strLine, iStrLen, iIdx, out iWideCharLen);
                if (iLineGridWidth + iCharWidth > Width)
                {
                    iLineEndOffset = iIdx;
                    if (m_poCursor.X > Width)
                    {
                        m_poCursor.X -= Width;
                        m_iVisualColumn = -1;
                        m_iLineGridWidth = -1;
                        if (m_poCursor.Y+1 < Height)
                            m_poCursor.Y++;
                    }
                    return true;
                }
                iLineGridWidth += iCharWidth;
                iIdx += iWideCharLen;
            }
            iLineEndOffset = iStrLen;
            return false;
        }


        /// <summary>
        /// Blanks the screen by pushing its content into scrollback rather than deleting it. It
        /// walks up from the bottom row past empty lines to the last line with text, then replaces
        /// everything after that line's end with fresh rows, so trailing empty rows are not kept in
        /// history. The walk also stops at the document start or at a deleted line.
        /// </summary>
        public void Clear(bool bMoveCaretHome, char? chFill=null)
        {
            m_iVisualColumn = -1;
            m_iLineGridWidth = -1;
            if (bMoveCaretHome)
                m_poCursor.X = m_poCursor.Y = 0;
            if (Width <= 0 || Height <= 0)
                return;

            String strEmptyLine, strReplace;
            DocumentLine line = GetDocumentLine(Height - 1);
            for (int i = Height; i > 0; i--)
            {
                if (line.Length > 0 || line.PreviousLine == null || line.PreviousLine.IsDeleted)
                    break;
                line = line.PreviousLine;
            }
            strEmptyLine = TerminalView.LineEnd;
            // With a fill character every new row holds Width copies of it, so an erase color has
            // a cell to show on. Without one, Height newlines follow the kept line, or Height - 1
            // when that line is itself empty and becomes the first row. Example: three empty rows
            // and no scrollback gives two newlines, three lines in all.
            if (chFill is Char chReal)
            {
                strReplace = new string(chReal, Width) + TerminalView.LineEnd;
                for (int i = Height - 1; i > 0; i--)
                    strEmptyLine += strReplace;
                strEmptyLine += new string(chReal, Width);
            }
            else
                strEmptyLine = StringUtil.Repeat(TerminalView.LineEnd[0], Height - (line.Length > 0? 0 : 1));
            m_TerminalView.Document.Replace(line.EndOffset, m_TerminalView.Document.TextLength - line.EndOffset, strEmptyLine);

            MoveToCurrentScreen();
        }


        public void MoveToCurrentScreen()
        {
            m_TerminalView.ScrollToEnd();
        }


        /// <summary>
        /// In LineTrimMode.None, X has no upper bound, matching lines that are never cut; the other
        /// modes keep it inside the row. Both caches are dropped because the target cell may be on
        /// another line or at another offset.
        /// </summary>
        public void MoveCursorTo(int iCursorX, int iCursorY)
        {
            if (m_TerminalView.LineTrimMode == EnumLineTrimMode.None)
                m_poCursor.X = Math.Max(iCursorX, 0);
            else
                m_poCursor.X = (Width > 0? Math.Clamp(iCursorX, 0, Width - 1) : 0);
            m_poCursor.Y = (Height > 0? Math.Clamp(iCursorY, 0, Height - 1) : 0);
            m_iVisualColumn = -1;
            m_iLineGridWidth = -1;
        }


        /// <summary>
        /// A cursor left at Width after filling the last cell is pulled back to the last column
        /// before any vertical move.
        /// </summary>
        private void AdjustCursorPositionBeforeVerticalMove()
        {
            if (m_poCursor.X >= Width)
                m_poCursor.X = Width - 1;
        }


        /// <summary>
        /// Keeps the cached line width current after a write. When the width is unknown it stays
        /// unknown, and MoveCursorAfterWrite computes it.
        /// </summary>
        public void AddToLineGridWidth(int iNewGridWidth)
        {
            if (m_iLineGridWidth < 0)
                return;
            m_iLineGridWidth += iNewGridWidth;
        }


        /// <summary>
        /// Advances the cursor by the written text's cell width and the cached offset by its
        /// character count. It then enforces LineTrimMode when the line now spans more than Width
        /// cells. When a line still fits but has just received a space into its last cell, the
        /// cursor stays on that cell.
        /// </summary>
        public void MoveCursorAfterWrite(DocumentLine line, string strWritten)
        {
            String? strLine = null;

            m_poCursor.X += GetGridWidth(strWritten);
            if (m_iVisualColumn >= 0)
                m_iVisualColumn += strWritten.Length;
            if (m_iLineGridWidth < 0)
            {
                strLine = m_TerminalView.Document.GetText(line);
                m_iLineGridWidth = GetGridWidth(strLine);
            }
            if (Width <= 0)
                return;
            if (m_iLineGridWidth > Width)
            {
                strLine ??= m_TerminalView.Document.GetText(line);
                if (m_TerminalView.LineTrimMode == EnumLineTrimMode.AutoWrap)
                {   // AutoWrap
                    // In AutoWrap, if the cursor is still inside the row, the text that an
                    // insertion pushed past the edge is cut. If the cursor went past the edge, the
                    // line is split at Width with soft breaks, repeatedly, and each split also
                    // moves the cursor down one row.
                    if (m_poCursor.X < Width)
                    {
                        if (TrimLine(strLine, out int iLineEndOffset))
                            m_TerminalView.Document.Remove(line.Offset + iLineEndOffset, line.Length - iLineEndOffset);
                    }
                    else
                        while (AutoLineWrap(strLine, out int iLineEndOffset))
                        {
                            m_TerminalView.InsertLineBreakAtOffset(line, line.Offset + iLineEndOffset, bSoft: true);
                            strLine = strLine.Substring(iLineEndOffset);
                            line = line.NextLine;
                        }
                }
                else if (m_TerminalView.LineTrimMode == EnumLineTrimMode.ScreenWidth || m_TerminalView.LineTrimMode == EnumLineTrimMode.ScreenWidthVT)
                {
                    // ScreenWidth cuts at the overflow point. ScreenWidthVT removes the characters
                    // starting one position earlier but keeps the last one, so the newest
                    // character lands in the final cell: with Width 10, '0123456789X' becomes
                    // '012345678X'.
                    if (TrimLine(strLine, out int iLineEndOffset))
                    {
                        if (m_TerminalView.LineTrimMode == EnumLineTrimMode.ScreenWidthVT)
                            // TerminalMoveLeftAllEraseEOL
                            m_TerminalView.Document.Remove(line.Offset + iLineEndOffset - 1, line.Length - iLineEndOffset);
                        else
                            m_TerminalView.Document.Remove(line.Offset + iLineEndOffset, line.Length - iLineEndOffset);
                    }
                }
            }
            else if (m_poCursor.X == Width && strWritten == " ")
            {   // Ghost-Trim
                    // Example: with Width 80 and X 79, writing ' ' makes X 80, and it is stepped
                    // back to 79 along with the cached offset.
                    m_poCursor.X--;
                    if (m_iVisualColumn > 0)
                        m_iVisualColumn--;
            }
        }


        /// <summary>
        /// Clamps the target to the last column and returns false when the cursor does not change.
        /// </summary>
        public bool MoveCursorRight(int iCount)
        {
            iCount += m_poCursor.X;
            if (iCount >= Width)
                iCount = Width - 1;
            if (iCount != m_poCursor.X)
            {
                m_poCursor.X = iCount;
                m_iVisualColumn = -1;
                m_iLineGridWidth = -1;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Stops at column 0. Moving onto a previous wrapped row is handled by DoMoveCaretLeft.
        /// </summary>
        public void MoveCursorLeft(int iCount)
        {
            m_poCursor.X -= iCount;
            if (m_poCursor.X < 0)
                m_poCursor.X = 0;
            m_iVisualColumn = -1;
            m_iLineGridWidth = -1;
        }


        /// <summary>
        /// The offset for column 0 is known to be 0, so it is set directly. The cached line width
        /// is kept because the line is unchanged.
        /// </summary>
        public bool MoveCursorToLineStart()
        {
            if (m_poCursor.X > 0)
            {
                m_poCursor.X = 0;
                m_iVisualColumn = 0;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Moves down one row unless the cursor is on the scroll region's bottom or, when no bottom
        /// is set, on the last row. It never scrolls.
        /// </summary>
        public void MoveCursorToNextLineStart()
        {
            m_poCursor.X = 0;
            m_iVisualColumn = -1;
            m_iLineGridWidth = -1;
            if (m_poCursor.Y+1 < (m_poScrollRange.Y > 0? m_poScrollRange.Y+1 : Height))
                m_poCursor.Y++;
        }


        /// <summary>
        /// Home is column 0 of the scroll region's top row when one is set, and the top-left cell
        /// otherwise.
        /// </summary>
        public bool MoveCursorHome()
        {
            IntegerPoint poHome = new IntegerPoint();
            if (m_poScrollRange.X > 0)
                poHome.Y = m_poScrollRange.X;
            if (m_poCursor.X != poHome.X || m_poCursor.Y != poHome.Y)
            {
                m_poCursor = poHome;
                m_iVisualColumn = 0;
                m_iLineGridWidth = -1;
                return true;
            }
            return false;
        }


        /// <summary>
        /// The lower limit is the region bottom or the last row. With bScroll, the overshoot
        /// becomes a scroll: that many blank lines go in below the limit row. If the region has a
        /// top row, the same number of lines is removed from that top, which keeps the rows above
        /// it fixed; otherwise the top rows pass into scrollback. Example: Height 24, Y 22, iCount
        /// 3 makes Y 23 and scrolls two lines.
        /// </summary>
        public bool MoveCursorDown(int iCount=1, bool bScroll=false)
        {
            int iScroll = 0;
            int iLimit = (m_poScrollRange.Y > 0? m_poScrollRange.Y : Height - 1);

            AdjustCursorPositionBeforeVerticalMove();
            iCount += m_poCursor.Y;
            if (iCount > iLimit)
            {
                if (bScroll)
                    iScroll = iCount - iLimit;
                iCount = iLimit;
            }
            if (iCount != m_poCursor.Y || iScroll > 0)
            {
                m_poCursor.Y = iCount;
                m_iVisualColumn = -1;
                m_iLineGridWidth = -1;
                if (iScroll > 0)
                {
                    // This line is fetched before the insert because rows are located by counting
                    // back from the document end, and the insert would change which line the
                    // region's top row maps to.
                    DocumentLine? line = (m_poScrollRange.X > 0? GetDocumentLine(m_poScrollRange.X) : null);    // BEFORE AppendBlankLine
                    AppendBlankLine(iScroll, GetDocumentLine(iLimit));
                    if (line != null)   // AFTER AppendBlankLine
                        RemoveDocumentLine(line, iScroll);
                    m_TerminalView.ScrollToEnd();
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// The upper limit is the region top, or 0 without one. With bScroll, moving above it
        /// scrolls the region's content down by the overshoot through ScrollDown.
        /// </summary>
        public bool MoveCursorUp(int iCount=1, bool bScroll=false)
        {
            AdjustCursorPositionBeforeVerticalMove();
            GetActualScrollRange(out int iMinIndex, out _);
            iCount = m_poCursor.Y - iCount;
            if (iCount < iMinIndex)
            {
                if (bScroll)
                    ScrollDown(iMinIndex - iCount);
                iCount = iMinIndex;
            }
            if (iCount != m_poCursor.Y)
            {
                m_poCursor.Y = iCount;
                m_iVisualColumn = -1;
                m_iLineGridWidth = -1;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Examples with Height 24: (5, 20) is stored as given, (0, 23) clears both edges to -1,
        /// and (10, 4) raises the bottom to 10.
        /// </summary>
        public void SetScrollRange(int iTopLineIndex, int iBottomLineIndex)
        {
            if (iTopLineIndex <= 0)
                iTopLineIndex = -1;
            else if (iTopLineIndex >= Height)
                iTopLineIndex = Height - 1;
            m_poScrollRange.X = iTopLineIndex;

            if (iBottomLineIndex <= 0 || iBottomLineIndex >= Height-1)
                iBottomLineIndex = -1;
            else if (iBottomLineIndex < iTopLineIndex)
                iBottomLineIndex = iTopLineIndex;
            m_poScrollRange.Y = iBottomLineIndex;
        }


        /// <summary>
        /// True only when both edges are set and ordered within the grid; a region with one edge
        /// left at -1 does not count.
        /// </summary>
        public bool IsScrollRangeValid()
        {
            return m_poScrollRange.X >= 0 && m_poScrollRange.Y >= 0 && m_poScrollRange.X <= m_poScrollRange.Y &&
                   m_poScrollRange.X < Height && m_poScrollRange.Y < Height;
        }


        /// <summary>
        /// Resolves -1 edges to the screen's top and bottom rows and returns the row count.
        /// Example: Height 24 with (5, -1) yields rows 5 to 23, which is 19 rows.
        /// </summary>
        public int GetActualScrollRange(out int iTopLineIndex, out int iBottomLineIndex)
        {
            iTopLineIndex = (m_poScrollRange.X > 0? m_poScrollRange.X : 0);
            iBottomLineIndex = Height - 1;
            if (m_poScrollRange.Y >= 0)
            {
                iBottomLineIndex = m_poScrollRange.Y;
                if (iBottomLineIndex < iTopLineIndex)
                    iBottomLineIndex = iTopLineIndex;
                else if (iBottomLineIndex > Height - 1)
                    iBottomLineIndex = Height - 1;
            }
            return iBottomLineIndex - iTopLineIndex + 1;
        }


        /// <summary>
        /// Moves the region's content up iCount rows, capped at the region's size. Blank lines go
        /// in below the region bottom, or at the document end when the region reaches the last row.
        /// Then iCount lines are taken from the region top if it is below row 0. At row 0 nothing
        /// is removed, so the scrolled-off lines stay as scrollback and the view jumps to the end.
        /// The top line is fetched before the insert shifts row lookups.
        /// </summary>
        public void ScrollUp(int iCount)
        {   // [iMinIndex] = Top Line to be frozen when scrolling
            // DO NOT CHANGE CURSOR POSITION
            DocumentLine? lineRemoveStart = null;
            int iRangeCount;
            int iMinIndex, iMaxIndex;

            iRangeCount = GetActualScrollRange(out iMinIndex, out iMaxIndex);
            if (iCount > iRangeCount)
                iCount = iRangeCount;

            if (iMinIndex > 0)
                lineRemoveStart = GetDocumentLine(iMinIndex);
            AppendBlankLine(iCount, iMaxIndex < Height-1? GetDocumentLine(iMaxIndex) : null);
            if (lineRemoveStart != null)
                RemoveDocumentLine(lineRemoveStart, iCount);
            else
                MoveToCurrentScreen();
        }


        /// <summary>
        /// Moves the region's content down: iCount blank lines are inserted at the start of the
        /// region's top line, then iCount lines are removed starting iRangeCount lines further on
        /// from that line.
        /// </summary>
        public void ScrollDown(int iCount)
        {   // [iMinIndex] = Top Line to be frozen when scrolling
            // DO NOT CHANGE CURSOR POSITION
            DocumentLine line;
            int iRangeCount;
            int iMinIndex, iMaxIndex;

            iRangeCount = GetActualScrollRange(out iMinIndex, out iMaxIndex);
            if (iCount > iRangeCount)
                iCount = iRangeCount;

            m_TerminalView.TextArea.ClearSelection();
            line = GetDocumentLine(iMinIndex);
            m_TerminalView.Document.Insert(line.Offset, new string(TerminalView.LineEnd[0], iCount));

            for (int i = iRangeCount; i > 0; i--)
                line = line.NextLine;
            RemoveDocumentLine(line, iCount);
        }


        /// <summary>
        /// Records a stop at the cursor column, growing the array just enough to include it.
        /// </summary>
        public void SetTab()
        {   // Output \x1bH
            if (m_TabStops == null || m_TabStops.Length < m_poCursor.X + 1)
            {
                Array.Resize(ref m_TabStops, m_poCursor.X + 1);
            }
            m_TabStops[m_poCursor.X] = _CONST_byTabStop;
        }


        /// <summary>
        /// bAll drops every stop and restores the default spacing; otherwise only the cursor
        /// column's stop is cleared, if the array reaches that column.
        /// </summary>
        public void ClearTab(bool bAll=false)
        {
            if (bAll)
            {
                m_TabStops = null;
                return;
            }
            if (m_TabStops != null && m_poCursor.X < m_TabStops.Length)
                m_TabStops[m_poCursor.X] = 0;
        }


        /// <summary>
        /// Uses the first explicit stop right of the cursor, or otherwise the next multiple of 8,
        /// capped at the last column; on the last column it does nothing. Examples: X 5 goes to 8
        /// and X 8 goes to 16, and with Width 12, X 9 goes to 11.
        /// </summary>
        public bool JumpToNextTab()
        {   // Output \x1b[I
            if (m_poCursor.X < Width-1)
            {
                int iTabPos;
                iTabPos = -1;
                if (m_TabStops != null)
                {
                    for (int i = m_poCursor.X + 1; i < m_TabStops.Length; i++)
                        if (m_TabStops[i] == _CONST_byTabStop)
                        {
                            iTabPos = i;
                            break;
                        }
                }
                if (iTabPos < 0)
                    iTabPos = m_poCursor.X + (_CONST_iDefTabSize - (m_poCursor.X % _CONST_iDefTabSize));
                if (iTabPos >= Width)
                    iTabPos = Width - 1;
                if (iTabPos > m_poCursor.X)
                {
                    m_poCursor.X = iTabPos;
                    // m_poCursor.Y unchanged
                    m_iVisualColumn = -1;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Uses the nearest explicit stop left of the cursor, or otherwise the previous multiple of
        /// 8, floored at 0. Examples: X 10 goes to 8, X 8 goes to 0, and X 3 goes to 0.
        /// </summary>
        public bool JumpToPrevTab()
        {   // Output \x1b[Z
            if (m_poCursor.X > 0)
            {
                int iTabPos;
                iTabPos = -1;
                if (m_TabStops != null)
                {
                    for (int i = m_poCursor.X - 1; i >= 0; i--)
                        if (m_TabStops[i] == _CONST_byTabStop)
                        {
                            iTabPos = i;
                            break;
                        }
                }
                if (iTabPos < 0)
                {
                    iTabPos = m_poCursor.X % _CONST_iDefTabSize;
                    if (iTabPos == 0)
                        iTabPos = _CONST_iDefTabSize;
                    iTabPos = m_poCursor.X - iTabPos;
                }
                if (iTabPos < 0)
                    iTabPos = 0;
                if (iTabPos < m_poCursor.X)
                {
                    m_poCursor.X = iTabPos;
                    // m_poCursor.Y unchanged
                    m_iVisualColumn = -1;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Maps a point in text-area pixels to a grid cell. Adding ScrollOffset turns the point
        /// into document coordinates, and rows are then tested from the top until one has its
        /// bottom below the point. Only the first TextLine of a row is read, since word wrap is
        /// off. The hit visual column becomes cells through the width of the text before it, and
        /// columns past the line end are added one to one.
        /// </summary>
        public bool GetGridPosition(Point poPixel, out IntegerPoint poGrid)
        {
            if (poPixel.Y < 0 || poPixel.Y >= m_TerminalView.TextArea.ActualHeight ||
                poPixel.X < 0 || poPixel.X >= m_TerminalView.TextArea.ActualWidth)
            {
                poGrid = new IntegerPoint();
                return false;
            }
            poPixel += m_TerminalView.TextArea.TextView.ScrollOffset;
            poGrid = new IntegerPoint();
            do
            {
                VisualLine? line = GetDocumentVisualLine(poGrid.Y, bConstruct:true);
                if (line == null)
                {
                    poGrid = new IntegerPoint();
                    return false;
                }
                if (line.VisualTop + line.Height > poPixel.Y)
                {
                    DocumentLine lineDoc = line.FirstDocumentLine;
                    poGrid.X = line.GetVisualColumn(line.GetTextLine(0), poPixel.X, nearestColumn:true);
                    if (poGrid.X < lineDoc.Length)
                    {
                        string strPre = m_TerminalView.Document.GetText(lineDoc.Offset, poGrid.X);
                        poGrid.X = GetGridWidth(strPre);
                    }
                    else
                    {
                        string strChk = m_TerminalView.Document.GetText(lineDoc.Offset, lineDoc.Length);
                        poGrid.X = GetGridWidth(strChk) + (poGrid.X - line.FirstDocumentLine.Length);
                    }
                    return true;
                }
                poGrid.Y++;
            }
            while (poGrid.Y < Height);
            poGrid = new IntegerPoint();
            return false;
        }
    }   // End of nested class TerminalGrid

    public enum EnumLineTrimMode
    {
        None,           // No line wrapping
        AutoWrap,       // Auto line wrapping while kb inputting
        ScreenWidth,    // Cut line to fit screen width
        ScreenWidthVT   // Cut line to fit screen width + Move Left
    }

    private TerminalGrid m_TerminalGrid;

    /// <summary>
    /// The caret text box is found in the template on the first TextView load and is null until
    /// then. Caret and input settings made earlier are kept in fields and applied in
    /// TextView_Loaded.
    /// </summary>
    private CaretTextBox? m_CTRL_CaretBox;
    private TerminalCaretLayer? m_TerminalCaretLayer;
    /// <summary>
    /// m_bCaretCreated records CreateCaret and DestroyCaret. m_bAlwaysHideCaret keeps a created
    /// caret hidden, and both of those methods reset it.
    /// </summary>
    private bool m_bCaretCreated;
    private bool m_bAlwaysHideCaret;
    private Cursor? m_MouseCursor;

    /// <summary>
    /// Created on the first SwitchScreen; it holds whichever screen is not shown.
    /// </summary>
    private IChScreenSwapBuffer? m_ScreenSwapBuffer;
    private bool m_bIsAlternateScreenBuffer;

    /// <summary>
    /// Line transformer that holds the current text attributes and colors, which are applied to
    /// written and erased ranges.
    /// </summary>
    private IChTextMarkerManager m_TextMarkerManager;


    public int GridWidth => m_TerminalGrid.Width;
    public int GridHeight => m_TerminalGrid.Height;
    public bool IsGridResizing => m_TerminalGrid.IsResizing;
    public EnumFixedScreenMode FixedScreenMode => m_TerminalGrid.FixedScreenMode;


    /// <summary>
    /// Redraws only when the value actually changes.
    /// </summary>
    public bool UseBoldFontStyleForTextAttribute
    {
        get => m_TextMarkerManager.UseBoldFontStyleForTextAttribute;
        set
        {
            if (m_TextMarkerManager.UseBoldFontStyleForTextAttribute != value)
            {
                m_TextMarkerManager.UseBoldFontStyleForTextAttribute = value;
                this.TextArea.TextView.Redraw();
            }
        }
    }


    public event EventHandler? GridSizeChanged;
    public event ScrollChangedEventHandler? ScrollChanged;


    /// <summary>
    /// The default callbacks do nothing, and the default key callback returns true, so the fields
    /// never need null checks before the host installs its own.
    /// </summary>
    private TextInputCallback m_CALLBACK_OnTextInput = OnTextInput_IGNORE;
    private KeyInputCallback m_CALLBACK_OnKeyInput   = OnKeyInput_IGNORE;
    private MouseEventHandler m_CALLBACK_OnMouseEvent = OnMouseEvent_IGNORE;

    private Color m_clCaretBox = Colors.OrangeRed;
    private bool m_bIsInputFocusVisualEnabled = true;


    /// <summary>
    /// The marker manager is added as a line transformer first, and then the terminal caret layer
    /// replaces AvalonEdit's own caret layer.
    /// </summary>
    public TerminalView()
    {
        m_TerminalGrid = new TerminalGrid(this);

        // Add Imarker First, because selection marker should be Lower Layer
        m_TextMarkerManager = new IChTextMarkerManager(this);
        this.TextArea.TextView.LineTransformers.Add(m_TextMarkerManager);

        // Add CaretBox AFTER IMarker
        m_TerminalCaretLayer = new TerminalCaretLayer();
        this.TextArea.TextView.InsertLayer(m_TerminalCaretLayer, KnownLayer.Caret, LayerInsertionPosition.Replace);

        this.WordWrap = false;
        // An undo limit of 0 keeps no history of terminal edits.
        this.Document.UndoStack.SizeLimit = 0;
        this.Options.AllowToggleOverstrikeMode = true;
        this.Options.AllowScrollBelowDocument = false;
        this.Options.InheritWordWrapIndentation = false;
        // Virtual space lets the editor caret sit past a line's text, which
        // MoveEditCaretToGridCursor uses for cursor cells beyond the last character.
        this.Options.EnableVirtualSpace = true;
        this.Options.EnableTextDragDrop = false;
        this.Options.ConvertTabsToSpaces = true;
        this.Options.ShowBoxForControlCharacters = false;
        this.Options.EnableHyperlinks = false;
        this.Options.EnableEmailHyperlinks = false;
        this.TextArea.IndentationStrategy = null;

        // Special keys and shortcuts: Disable AvalonEdit
        // Shortcuts should be processed on MainWindow_PreviewKeyDown
        this.TextArea.PreviewMouseDown += TextArea_PreviewMouseButtonEvent;
        this.TextArea.PreviewMouseUp   += TextArea_PreviewMouseButtonEvent;
        this.TextArea.PreviewMouseWheel += TextArea_PreviewMouseWheel;
        this.TextArea.ActiveInputHandler.Detach();   // Clear currently processing input event
        this.TextArea.QueryCursor += TextArea_QueryCursor;
        this.TextArea.ActiveInputHandler.Attach();

        SetCommandBindings();   // Clipboard

        this.TextArea.PreviewKeyDown += TextArea_PreviewKeyDown;
        this.TextArea.SelectionChanged += TextArea_SelectionChanged;
        this.TextArea.GotFocus += TextArea_GotFocus;
        this.TextArea.TextView.Loaded += TextView_Loaded;
    }


    /// <summary>
    /// Keyboard focus is redirected to the caret text box whenever that box is visible, so typed
    /// input reaches it rather than the editor.
    /// </summary>
    protected override void OnGotFocus(RoutedEventArgs e)
    {
        e.Handled = true;
        if (m_CTRL_CaretBox?.Visibility == Visibility.Visible)
            m_CTRL_CaretBox.Focus();
    }


    private void TextArea_GotFocus(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (m_CTRL_CaretBox?.Visibility == Visibility.Visible)
            m_CTRL_CaretBox.Focus();
    }


    private static void OnMouseEvent_IGNORE(object? sender, MouseEventArgs e) { }


    /// <summary>
    /// One handler receives the text area's preview button down, button up and wheel events.
    /// Because these are preview events, they reach it before AvalonEdit's own handlers.
    /// </summary>
    public void SetMouseButtonEventCallback(MouseEventHandler OnMouseEvent)
    {
        m_CALLBACK_OnMouseEvent = OnMouseEvent;
    }


    private void TextArea_PreviewMouseButtonEvent(object sender, MouseButtonEventArgs e)
    {
        m_CALLBACK_OnMouseEvent.Invoke(this, e);
    }


    private void TextArea_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        m_CALLBACK_OnMouseEvent.Invoke(this, e);
    }


    /// <summary>
    /// TextView_Loaded registers this with handledEventsToo, so it runs even after AvalonEdit has
    /// handled the click. A click that leaves no selection puts the caret and focus back at the
    /// grid cursor.
    /// </summary>
    private void TextArea_PostMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (this.TextArea.Selection.IsEmpty)
        {
            SyncCaretPosition();
            m_CTRL_CaretBox?.Focus();
        }
    }


    /// <summary>
    /// A MouseCursor that has been set overrides AvalonEdit's cursor; null leaves the default.
    /// </summary>
    private void TextArea_QueryCursor(object sender, QueryCursorEventArgs e)
    {
        if (this.MouseCursor != null)
        {
            e.Cursor = this.MouseCursor;
            e.Handled = true;
        }
    }


    /// <summary>
    /// One-time setup on the first load. This handler replaces itself with one that only recomputes
    /// the grid. It then finds the caret box, throwing if the template lacks it, and applies the
    /// colors, callbacks and caret state stored before the box existed.
    /// </summary>
    private void TextView_Loaded(object sender, RoutedEventArgs e)
    {
        this.TextArea.TextView.Loaded -= TextView_Loaded;
        this.TextArea.TextView.Loaded += TextView_UpdateTerminalGridOnLoaded;
        this.m_CTRL_CaretBox = (CaretTextBox)UIHelper.FindChildByName(this, "PART_CaretTextBox")!;
        ArgumentNullException.ThrowIfNull(m_CTRL_CaretBox);
        this.m_CTRL_CaretBox.Foreground = this.Foreground;
        this.m_CTRL_CaretBox.SetTerminalCaretLayer(m_TerminalCaretLayer);
        this.m_CTRL_CaretBox.SetInputReadyBrush(m_clCaretBox);
        this.m_CTRL_CaretBox.EnableInputFocusVisual(m_bIsInputFocusVisualEnabled);
        m_CTRL_CaretBox.SetUserInputCallback(m_CALLBACK_OnTextInput, m_CALLBACK_OnKeyInput);

        UpdateTerminalGrid();
        if (m_bCaretCreated)
            if (m_bAlwaysHideCaret)
                HideCaret();
            else
                this.m_TerminalCaretLayer!.Show(this.m_CTRL_CaretBox?.Visibility == Visibility.Visible);
        else
            DestroyCaret();
        // Scroll changes are observed through the TextView's ScrollViewer so the caret box can
        // follow the cursor.
        if (((IScrollInfo)this.TextArea.TextView).ScrollOwner is ScrollViewer ctrlScroller)
            ctrlScroller.ScrollChanged += TextView_ScrollChanged;
        this.TextArea.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(TextArea_PostMouseLeftButtonUp), true);
    }


    private void TextView_UpdateTerminalGridOnLoaded(object sender, RoutedEventArgs e)
    {   // Resize Completed
        UpdateTerminalGrid();
    }


    /// <summary>
    /// Rows are counted by stacking DefaultLineHeight and pixel-aligning each line top, stopping
    /// when the next full line would not fit. Columns are the width minus half a cell, divided by
    /// WideSpaceWidth and truncated: a width of 805 with 8-pixel cells gives (805 - 4) / 8 = 100
    /// columns. Returns false with zeros until the metrics and the area size are all positive.
    /// </summary>
    public bool GetTerminalGridMaxSize(out int iMaxWidth, out int iMaxHeight)
    {
        Visual visual = this.TextArea;
        double defaultLineHeight = this.TextArea.TextView.DefaultLineHeight;
        double pixelSize = PixelSnapHelpers.GetPixelSize(visual).Height;
        double y = 0.0;
        iMaxHeight = 0;
        if (this.TextArea.TextView.WideSpaceWidth <= 0 || defaultLineHeight <= 0 || this.TextArea.ActualWidth <= 0 || this.TextArea.ActualHeight <= 0)
        {
            iMaxWidth = iMaxHeight = 0;
            return false;
        }
        while (y + defaultLineHeight <= this.TextArea.ActualHeight)
        {
            iMaxHeight++;
            y = PixelSnapHelpers.PixelAlign(y + defaultLineHeight, pixelSize);
        }
        iMaxWidth = (int )((this.TextArea.ActualWidth - this.TextArea.TextView.WideSpaceWidth / 2) / this.TextArea.TextView.WideSpaceWidth);
        return iMaxWidth > 0 && iMaxHeight > 0;
    }


    /// <summary>
    /// Recomputes the grid, then sizes the caret box and caret layer to one cell and repositions
    /// the caret if it is shown.
    /// </summary>
    private void UpdateTerminalGrid()
    {
        m_TerminalGrid.OnGridSizeChanged();
        if (this.m_CTRL_CaretBox != null)
        {
            this.m_CTRL_CaretBox.MinWidth = this.TextArea.TextView.WideSpaceWidth;
            m_TerminalCaretLayer!.SetCaretSize(this.TextArea.TextView.WideSpaceWidth, this.TextArea.TextView.DefaultLineHeight);
            if (m_bCaretCreated && !m_bAlwaysHideCaret)
                SyncCaretPosition(true);
        }
    }


    private void TextArea_SelectionChanged(object? sender, EventArgs e)
    {
        if (this.TextArea.Selection.IsEmpty)
            m_CTRL_CaretBox?.Focus();
    }


    /// <summary>
    /// The caret is resynced only when it has been created and the document is not inside an
    /// update. Focus moves only when the box has just become visible, and ScrollChanged is raised
    /// only in that same case.
    /// </summary>
    private void TextView_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (m_bCaretCreated && m_CTRL_CaretBox != null && !this.Document.IsInUpdate)
        {
            Visibility visiblity = m_CTRL_CaretBox.Visibility;
            this.SyncCaretPosition(ignoreVisibility: true);
            if (m_CTRL_CaretBox.Visibility != visiblity && m_CTRL_CaretBox.Visibility == Visibility.Visible)
                m_CTRL_CaretBox.Focus();
            ScrollChanged?.Invoke(sender, e);
        }
    }
    
    
    /// <summary>
    /// Font and flow-direction changes alter the cell size, so the grid is recomputed once the
    /// control is loaded. Solid foreground and background brushes become the color map's base
    /// colors, and other brush types leave them unchanged.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        if (e.Property == FontFamilyProperty || e.Property == FontSizeProperty ||
            e.Property == FontStretchProperty || e.Property == FontStyleProperty || e.Property == FontWeightProperty ||
            e.Property == FlowDirectionProperty)
        {
            if (this.IsLoaded)
                UpdateTerminalGrid();
        }

        if (e.Property == ForegroundProperty && e.NewValue is SolidColorBrush scbrush)
        {
            this.m_TextMarkerManager.ColorMap.BaseForeground = scbrush.Color;
            if (m_CTRL_CaretBox != null)
                m_CTRL_CaretBox.Foreground = scbrush;
        }

        if (e.Property == BackgroundProperty && e.NewValue is SolidColorBrush scbrushb)
        {
            this.m_TextMarkerManager.ColorMap.BaseBackground = scbrushb.Color;
        }
    }


    public void ClearScreen(bool bMoveCaretHome, char? chFill=null)
    {
        m_TerminalGrid.Clear(bMoveCaretHome, chFill);
    }


    public void MoveToCurrentScreen()
    {
        m_TerminalGrid.MoveToCurrentScreen();
    }


    public void SetFixedScreenMode(EnumFixedScreenMode enFixedScreenMode, int iFixedScreenHeight=-1)
    {
        m_TerminalGrid.SetFixedScreenMode(enFixedScreenMode, iFixedScreenHeight);
    }


    /// <summary>
    /// Keeps at most the larger of iMaxLineCount and Height lines by removing the oldest lines from
    /// the document start. Example: 1050 lines, a limit of 1000 and Height 24 remove the first 50
    /// lines. The cached offset is reset because the cursor line has moved.
    /// </summary>
    public void CheckMaxLineCount(int iMaxLineCount)
    {
        // Exceeding History
        iMaxLineCount = this.Document.LineCount - Math.Max(iMaxLineCount, m_TerminalGrid.Height);
        if (iMaxLineCount <= 0)
            return;
        this.Document.Remove(0, this.Document.Lines[iMaxLineCount].Offset);
        m_TerminalGrid.ResetVisualColumn();
    }


    private static void OnTextInput_IGNORE(string strText) { }


    private static bool OnKeyInput_IGNORE(Key enKey, ModifierKeys enModifierKeyFlags)
    {
        return true;
    }


    /// <summary>
    /// Stored so that TextView_Loaded can pass the callbacks on when the caret box does not exist
    /// yet.
    /// </summary>
    public void SetUserInputCallback(TextInputCallback OnTextInput, KeyInputCallback OnKeyInput)
    {
        this.m_CALLBACK_OnTextInput = OnTextInput;
        this.m_CALLBACK_OnKeyInput = OnKeyInput;
        this.m_CTRL_CaretBox?.SetUserInputCallback(OnTextInput, OnKeyInput);
    }


    /// <summary>
    /// After shortcut handling, every key except the modifier keys is marked handled, so AvalonEdit
    /// never edits the document from the keyboard.
    /// </summary>
    private void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ProcessShortcutKeys(e.Key))
            e.Handled = true;
        else
            switch (e.Key)
            {
            case Key.LeftShift:
            case Key.RightShift:
            case Key.LeftCtrl:
            case Key.RightCtrl:
            case Key.LeftAlt:
            case Key.RightAlt:
            case Key.System:
                break;
            default:
                e.Handled = true;
                break;
            }
    }


    /// <summary>
    /// With enModKeys null (the PreviewKeyDown call) or Shift alone, navigation keys scroll the
    /// view instead of moving the terminal cursor. Escape and Space first snap a scrolled-away view
    /// back to the bottom-left screen, and Escape otherwise clears a selection. A false result
    /// leaves the key to the caller.
    /// </summary>
    public bool ProcessShortcutKeys(Key enKey, ModifierKeys? enModKeys=null)
    {
        switch (enKey)
        {
        case Key.Up:
        case Key.Home:
        case Key.PageUp:
        case Key.Left:
            if (enModKeys == null || enModKeys == ModifierKeys.Shift)
            {   // Shift+ for Scrolling
                switch (enKey)
                {
                case Key.Up:
                    this.LineUp();
                    break;
                case Key.Home:
                    this.ScrollToHome();
                    break;
                case Key.PageUp:
                    this.PageUp();
                    break;
                case Key.Left:
                    this.LineLeft();
                    break;
                }
                return true;
            }
            break;
        case Key.Down:
        case Key.End:
        case Key.PageDown:
        case Key.Right:
            if (enModKeys == null || enModKeys == ModifierKeys.Shift)
            {   // Shift+ for Scrolling
                switch (enKey)
                {
                case Key.Down:
                    this.LineDown();
                    break;
                case Key.End:
                    this.ScrollToEnd();
                    break;
                case Key.PageDown:
                    this.PageDown();
                    break;
                case Key.Right:
                    this.LineRight();
                    break;
                }
                return true;
            }
            break;
        case Key.Escape:
        case Key.Space:
            if (UIHelper.CanScrollDownOrLeft(((IScrollInfo)this.TextArea.TextView).ScrollOwner))
            {
                ScrollToHorizontalOffset(0);
                ScrollToEnd();
                return true;
            }
            if (enKey == Key.Escape && !this.TextArea.Selection.IsEmpty)
            {
                this.TextArea.ClearSelection();
                return true;
            }
            break;
        }
        return false;
    }


    protected void NotifyGridSizeChange()
    {
        UIHelper.SafeEventHandlerCall(GridSizeChanged, this, null);
    }


    /// <summary>
    /// Applied to the caret box now if it exists, or when TextView_Loaded creates it.
    /// </summary>
    public Color CaretBoxColor
    {
        get => m_clCaretBox;
        set
        {
            m_clCaretBox = value;
            m_CTRL_CaretBox?.SetInputReadyBrush(value);
        }
    }


    public IntegerPoint GridCursor => m_TerminalGrid.Cursor;


    public IntegerPoint ScrollRange => m_TerminalGrid.ScrollRange;


    public bool AlwaysHideCaret
    {
        get => m_bAlwaysHideCaret;
        set => m_bAlwaysHideCaret = value;
    }


    public Cursor? MouseCursor
    {
        get => m_MouseCursor;
        set => m_MouseCursor = value;
    }


    public void MoveCaret(int iGridX, int iGridY)
    {
        m_TerminalGrid.MoveCursorTo(iGridX, iGridY);
    }


    public void MoveCaretToNextLineStart()
    {
        m_TerminalGrid.MoveCursorToNextLineStart();
    }


    /// <summary>
    /// Moves AvalonEdit's caret to the grid cursor. The 1-based column is the cached offset plus 1,
    /// capped at the line length plus 1, while the visual column keeps the full offset so the caret
    /// can sit in virtual space. Example: length 5 and offset 8 give column 6 and visual column 8.
    /// The caret is set only if it differs, and the cursor line is returned.
    /// </summary>
    private DocumentLine MoveEditCaretToGridCursor()
    {
        if (!this.TextArea.Selection.IsEmpty)
            this.TextArea.ClearSelection();
        TextViewPosition poCaret = this.TextArea.Caret.Position;
        DocumentLine line = m_TerminalGrid.GetCurrentDocumentLine();
        int iVisualCursorX = m_TerminalGrid.VisualColumn, iCharCursorX = iVisualCursorX + 1;
        if (iCharCursorX > line.Length)
            iCharCursorX = line.Length+1;
        if (poCaret.Line != line.LineNumber || poCaret.Column != iCharCursorX || poCaret.VisualColumn != iVisualCursorX)
            this.TextArea.Caret.Position = new TextViewPosition(line.LineNumber, iCharCursorX, iVisualCursorX);
        return line;
    }


    /// <summary>
    /// Positions the caret box over the cursor cell. Unless ignoreVisibility is set, it does
    /// nothing while the caret layer is hidden. It hides the box when the cursor row has no visual
    /// line, or, outside FixedHeight, when the view is scrolled more than one viewport above the
    /// bottom.
    /// </summary>
    private void SyncCaretPosition(bool ignoreVisibility=false)
    {
        if (!ignoreVisibility && (m_TerminalCaretLayer == null || m_TerminalCaretLayer.IsCaretVisible == false))
            return;

        this.UpdateLayout();

        if (m_TerminalGrid.FixedScreenMode != EnumFixedScreenMode.FixedHeight)
        {
            if (((IScrollInfo)this.TextArea.TextView).ScrollOwner is ScrollViewer roViewer)
                if (roViewer.VerticalOffset < roViewer.ScrollableHeight - roViewer.ViewportHeight)
                {
                    m_CTRL_CaretBox?.Show(false);
                    return;
                }
        }

        VisualLine? line = m_TerminalGrid.GetDocumentVisualLine(m_TerminalGrid.Cursor.Y);
        if (line == null)
        {
            m_CTRL_CaretBox?.Show(false);
            return;
        }
        TextLine textline = line.GetTextLine(0);    // Line for caret: Only one textline
        double caretVisualXPosition  = line.GetTextLineVisualXPosition(textline, m_TerminalGrid.VisualColumn),
               caretVisualYPosition  = line.GetTextLineVisualYPosition(textline, VisualYPosition.LineTop);
        // In the cutting modes, a cursor at Width is one cell past the drawn line, so the box is
        // drawn one cell further left to stay inside the grid.
        if (m_TerminalGrid.LineTrimMode == EnumLineTrimMode.ScreenWidth || m_TerminalGrid.LineTrimMode == EnumLineTrimMode.ScreenWidthVT)
            if (m_TerminalGrid.Cursor.X >= m_TerminalGrid.Width)    // One more column than Visual column
                caretVisualXPosition -= m_CTRL_CaretBox!.MinWidth;

        // Visual positions are in document coordinates, and subtracting ScrollOffset converts them
        // to viewport coordinates.
        m_CTRL_CaretBox?.SetCaretPosition(caretVisualXPosition - this.TextArea.TextView.ScrollOffset.X, caretVisualYPosition - this.TextArea.TextView.ScrollOffset.Y);

        if (this.TextArea.Selection.IsEmpty)
            MoveEditCaretToGridCursor();
        m_CTRL_CaretBox?.Show(true);
    }


    /// <summary>
    /// A soft break is recognized by its two-character delimiter matching SoftLineEnd.
    /// </summary>
    private bool HasSoftLineEnd(DocumentLine lineCheck)
    {
        if (lineCheck.DelimiterLength != SoftLineEnd.Length)
            return false;
        return (this.Document.GetText(lineCheck.EndOffset, lineCheck.DelimiterLength) == SoftLineEnd);
    }


    /// <summary>
    /// At column 0 on a row that continues a wrapped line (the row above ends with a soft break),
    /// the cursor goes to the last column of that row above. At the top-left cell nothing moves.
    /// Returns whether the cursor moved, which Backspace relies on.
    /// </summary>
    private bool DoMoveCaretLeft(int iCount)
    {
        if (m_TerminalGrid.Cursor.X <= 0)
        {
            if (m_TerminalGrid.Cursor.Y <= 0)
                return false;   // Cursor at top-left already
        }
        MoveEditCaretToGridCursor();

        if (m_TerminalGrid.Cursor.X > 0)
        {
            m_TerminalGrid.MoveCursorLeft(iCount);
            return true;
        }
        else
        {   // Goto previous line if soft-line-seperated
            if (m_TerminalGrid.Cursor.Y > 0)
            {
                DocumentLine line = m_TerminalGrid.GetCurrentDocumentLine().PreviousLine;
                if (HasSoftLineEnd(line))
                {
                    m_TerminalGrid.MoveCursorTo(m_TerminalGrid.Width - 1, m_TerminalGrid.Cursor.Y - 1);
                    return true;
                }
            }
        }
        return false;
    }


    public void MoveCaretLeft(int iCount)
    {
        DoMoveCaretLeft(iCount);
    }

    
    /// <summary>
    /// The overwrite and second step happen only when the first step moved, so a backspace at the
    /// top-left cell changes nothing.
    /// </summary>
    public void Backspace()
    {   // backspace(\x08) Process:
        // 1. move 1 char backward
        // 2. overwrite with space
        // 3. move 1 char backward again
        if (DoMoveCaretLeft(1))
        {
            Write(" ");
            DoMoveCaretLeft(1);
        }
    }


    public void MoveCaretToLineStart()
    {
        m_TerminalGrid.MoveCursorToLineStart();
    }


    public void MoveCaretRight(int iCount)
    {
        m_TerminalGrid.MoveCursorRight(iCount);
    }


    public void MoveCaretLineUp(int iCount, bool bScroll)
    {
        m_TerminalGrid.MoveCursorUp(iCount, bScroll);
    }


    /// <summary>
    /// After a real move onto an empty line, EraseLine ToEnd runs. With a background attribute it
    /// fills the row with colored spaces, and in every case it hardens a soft break at the row's
    /// end.
    /// </summary>
    public void MoveCaretLineDown(int iCount, bool bScroll)
    {
        if (m_TerminalGrid.MoveCursorDown(iCount, bScroll))
            if (m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y).Length <= 0)
                EraseLine(EnumEraseMode.ToEnd);
    }


    public void MoveCaretHome()
    {
        m_TerminalGrid.MoveCursorHome();
    }


    public void SetScrollRange(int iTopLineIndex, int iBottomLineIndex)
    {
        m_TerminalGrid.SetScrollRange(iTopLineIndex, iBottomLineIndex);
    }


    public void ScrollUp(int iCount)
    {
        m_TerminalGrid.ScrollUp(iCount);
    }


    public void ScrollDown(int iCount)
    {
        m_TerminalGrid.ScrollDown(iCount);
    }


    /// <summary>
    /// The flags are set even before the caret box exists, and TextView_Loaded applies them when it
    /// does.
    /// </summary>
    public void CreateCaret()
    {
        m_bCaretCreated = true;
        m_bAlwaysHideCaret = false;
        if (m_CTRL_CaretBox == null)
            return;
        m_CTRL_CaretBox.Show(true);
        ShowCaret();
    }


    /// <summary>
    /// Focus is taken only when the text area itself has keyboard focus, so showing the caret does
    /// not pull focus away from other controls.
    /// </summary>
    public void ShowCaret()
    {
        if (m_bCaretCreated && m_CTRL_CaretBox != null)
        {
            if (!m_bAlwaysHideCaret)
                SyncCaretPosition(true);
            if (m_CTRL_CaretBox.Visibility == Visibility.Visible && Keyboard.FocusedElement == this.TextArea)
                m_CTRL_CaretBox.Focus();
        }
    }


    /// <summary>
    /// Opacity 0 hides the box while leaving its Visibility unchanged.
    /// </summary>
    public void HideCaret()
    {
        if (this.m_CTRL_CaretBox != null)
            m_CTRL_CaretBox.Opacity = 0;
        this.m_TerminalCaretLayer?.Show(false);
    }


    /// <summary>
    /// Also clears both flags, so ShowCaret does nothing until CreateCaret is called again.
    /// </summary>
    public void DestroyCaret()
    {
        HideCaret();
        if (this.m_CTRL_CaretBox != null)
            m_CTRL_CaretBox.Show(false);
        m_bCaretCreated = false;
        m_bAlwaysHideCaret = false;
    }


    public void SetTab()
    {
        m_TerminalGrid.SetTab();
    }


    public void ClearTab(bool bAll=false)
    {
        m_TerminalGrid.ClearTab(bAll);
    }


    public bool JumpToPrevTab()
    {
        return m_TerminalGrid.JumpToPrevTab();
    }


    public bool JumpToNextTab()
    {
        return m_TerminalGrid.JumpToNextTab();
    }


    public bool GetGridPosition(Point poPixel, out IntegerPoint poGrid)
    {
        return m_TerminalGrid.GetGridPosition(poPixel, out poGrid);
    }


    public void EnableInputFocusVisual(bool bEnable)
    {
        m_bIsInputFocusVisualEnabled = bEnable;
        m_CTRL_CaretBox?.EnableInputFocusVisual(bEnable);
    }


    /// <summary>
    /// Replaces AvalonEdit's Copy binding with OnCopy and CanCutOrCopy and leaves the other
    /// bindings as they are.
    /// </summary>
    private void SetCommandBindings()
    {
        foreach (CommandBinding item in this.TextArea.CommandBindings)
            if (item.Command == ApplicationCommands.Copy)
            {
                this.TextArea.CommandBindings.Remove(item);
                break;
            }
        this.TextArea.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, OnCopy, CanCutOrCopy));
    }


    /// <summary>
    /// A rectangular selection joins its segments with LineEnd. Any other selection concatenates
    /// its segments without separators, creating a StringBuilder only from the second segment on.
    /// Returns an empty string when there are no segments.
    /// </summary>
    private static string GetSelectedText(TextArea textArea)
    {
        TextDocument poDoc = textArea.Document;
        StringBuilder? sbRet = null;
        if (textArea.Selection is RectangleSelection)
        {
            sbRet = new StringBuilder();
            foreach (SelectionSegment item in textArea.Selection.Segments)
            {
                if (sbRet.Length > 0)
                    sbRet.Append(LineEnd);
                sbRet.Append(poDoc.GetText(item));
            }
            return sbRet.ToString();
        }

        string? strSeq = null;
        foreach (SelectionSegment item in textArea.Selection.Segments)
        {
            if (strSeq != null)
            {
                if (sbRet == null)
                    sbRet = new StringBuilder(strSeq);
                else
                    sbRet.Append(strSeq);
            }
            strSeq = poDoc.GetText(item);
        }
        return sbRet?.Append(strSeq).ToString() ?? strSeq ?? string.Empty;
    }


    /// <summary>
    /// Soft breaks are deleted first so wrapped rows rejoin, and only then are the remaining breaks
    /// normalized to Environment.NewLine; in the other order the two kinds could no longer be told
    /// apart. Example: 'abc\r\ndef\nxyz' becomes 'abcdef', a newline, 'xyz'.
    /// </summary>
    private static void OnCopy(object target, ExecutedRoutedEventArgs args)
    {
        TextArea? textArea = target as TextArea;
        string strText = string.Empty;
        args.Handled = true;
        if (textArea != null && textArea.Document != null)
        {
            strText = GetSelectedText(textArea);
            if (!string.IsNullOrEmpty(strText))
                strText = TextUtilities.NormalizeNewLines(strText.Replace(SoftLineEnd, null), Environment.NewLine);
            DataObject dataObject = new();
            dataObject.SetText(strText ?? string.Empty, TextDataFormat.UnicodeText);
            Clipboard.SetDataObject(dataObject, copy: true);
        }
    }


    private static void CanCutOrCopy(object target, CanExecuteRoutedEventArgs args)
    {
        TextArea? textArea = target as TextArea;
        args.Handled = true;
        if (textArea != null && textArea.Document != null)
            args.CanExecute = !textArea.Selection.IsEmpty;
        else
            args.CanExecute = false;
    }


    /// <summary>
    /// Hard breaks are one character and soft breaks are two. RemoveSoftLineEnd and HasSoftLineEnd
    /// tell them apart by delimiter length, and AvalonEdit treats both as line breaks.
    /// </summary>
    protected static readonly string LineEnd = "\n";
    protected static readonly string SoftLineEnd = "\r\n";       // Split of line WITHOUT line ending in terminal


    /// <summary>
    /// ToEnd from the top-left cell is handled as All.
    /// </summary>
    public void EraseScreen(EnumEraseMode enMode)
    {
        if (enMode == EnumEraseMode.ToEnd)
        {   // Little Optimization
            if (m_TerminalGrid.Cursor.X == 0 && m_TerminalGrid.Cursor.Y == 0)
                enMode = EnumEraseMode.All;
        }
        switch (enMode)
        {
        // Replaces from the cursor character, or from the line end if the cursor is past it, to
        // the end of the bottom row. Without a background attribute each later row becomes empty.
        // With one, the cursor row is padded out to Width and each later row is filled with Width
        // spaces, so the color has cells to cover. Example: Width 10, 'abc', offset 5 gives two
        // gap spaces plus five more, ten characters in all.
        case EnumEraseMode.ToEnd:
            {
                bool bHasBackgroundColor = m_TextMarkerManager.CurrentAttribute_HasBackgroundColor();
                DocumentLine lineStart = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y),
                             lineRemoveStart = lineStart;
                int iVisualColumn = m_TerminalGrid.VisualColumn;
                string strReplace = string.Empty;
                string strLineEnd = LineEnd;
                if (bHasBackgroundColor)
                {
                    if (iVisualColumn > lineStart.Length)
                        strReplace = StringUtil.Repeat(' ', iVisualColumn - lineStart.Length);
                    if (iVisualColumn < m_TerminalGrid.Width)
                        strReplace += StringUtil.Repeat(' ', m_TerminalGrid.Width - iVisualColumn);
                    strLineEnd += StringUtil.Repeat(' ', m_TerminalGrid.Width);
                }
                for (int i = m_TerminalGrid.Height - (m_TerminalGrid.Cursor.Y + 1); i > 0; i--)
                {
                    strReplace += strLineEnd;
                    lineRemoveStart = lineRemoveStart.NextLine;
                }
                // Skipped when the cursor is on the last row at or beyond Width, where nothing
                // lies to the right. The bottom line is fetched again after the replace before the
                // markers are applied.
                if (lineRemoveStart != lineStart || iVisualColumn < m_TerminalGrid.Width)
                {
                    int iReplaceOffsetStart = lineStart.Offset + Math.Min(iVisualColumn, lineStart.Length);
                    Document.Replace(iReplaceOffsetStart, lineRemoveStart.EndOffset - iReplaceOffsetStart, strReplace);
                    m_TerminalGrid.ResetVisualColumn();
                    if (bHasBackgroundColor)
                    {
                        lineRemoveStart = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Height - 1);
                        m_TextMarkerManager.Apply(lineStart.Offset + iVisualColumn, lineRemoveStart.EndOffset);
                    }
                }
            }
            break;
        // Replaces from the screen's first character through the cursor cell with one break per
        // row above plus Cursor.X + 1 spaces. When a background attribute is set, the rows above
        // become Width spaces. Example: cursor (3, 2) gives two breaks and four spaces. The lines
        // are fetched again afterwards because their offsets moved, and the range is then colored
        // or has its markers removed.
        case EnumEraseMode.FromStart:
            {
                bool bHasBackgroundColor = m_TextMarkerManager.CurrentAttribute_HasBackgroundColor();
                DocumentLine lineFirst = m_TerminalGrid.GetDocumentLine(0),
                             lineCursor = lineFirst;
                int iVisualColumn = m_TerminalGrid.VisualColumn;
                String strReplace = string.Empty;
                if (m_TerminalGrid.Cursor.Y > 0)
                {
                    string strLineEnd = LineEnd;
                    if (bHasBackgroundColor)
                        strLineEnd = StringUtil.Repeat(' ', m_TerminalGrid.Width) + LineEnd;
                    for (int i = m_TerminalGrid.Cursor.Y; i > 0; i--)
                    {
                        strReplace += strLineEnd;
                        lineCursor = lineCursor.NextLine;
                    }
                }
                if (m_TerminalGrid.Cursor.X >= 0)
                    strReplace += StringUtil.Repeat(' ', m_TerminalGrid.Cursor.X + 1);
                // Skipped only when the cursor is on row 0 and that line is empty.
                if (lineCursor != lineFirst || lineCursor.Length > 0)
                {
                    int iReplaceOffsetEnd = lineCursor.Offset + lineCursor.Length; // Such as (m_TerminalGrid.Width < lineCursor.Length)
                    if (iVisualColumn < lineCursor.Length)
                        iReplaceOffsetEnd = lineCursor.Offset + iVisualColumn + 1;
                    Document.Replace(lineFirst.Offset, iReplaceOffsetEnd - lineFirst.Offset, strReplace);
                    m_TerminalGrid.ResetVisualColumn();
                    lineFirst = m_TerminalGrid.GetDocumentLine(0);
                    lineCursor = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);
                    if (bHasBackgroundColor)
                        m_TextMarkerManager.Apply(lineFirst.Offset, lineCursor.Offset + m_TerminalGrid.Cursor.X + 1);
                    else
                        m_TextMarkerManager.RemoveIntersectingMarkerRange(lineFirst.Offset, lineCursor.Offset + m_TerminalGrid.Cursor.X + 1);
                }
            }
            break;
        // With a background attribute every cell is filled with a space so the color shows. In
        // either case Clear keeps the cursor where it is and moves the old screen to scrollback.
        case EnumEraseMode.All:
            if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
            {   // Fill with Spaces
                m_TerminalGrid.Clear(false, chFill: ' ');
                DocumentLine lineFirst = m_TerminalGrid.GetDocumentLine(0),
                             lineLast  = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Height - 1);
                m_TextMarkerManager.Apply(lineFirst.Offset, lineLast.EndOffset);
            }
            else
                m_TerminalGrid.Clear(false, null);
            break;
        }
    }


    /// <summary>
    /// Homes the cursor and fills every cell with chFill without applying attribute markers.
    /// </summary>
    public void FillScreen(char chFill)
    {
        ClearScreen(bMoveCaretHome: true, chFill);
    }


    public DocumentLine EraseLine(EnumEraseMode enMode)
    {
        DocumentLine line = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);
        switch (enMode)
        {
        // ToEnd cuts from the cursor character to the line end after hardening a soft break, so
        // the row below stops being this row's continuation. With a background attribute the cut
        // is replaced by spaces reaching Width cells: Width 10, 'abcdef', offset 2 gives 'ab' plus
        // eight spaces.
        case EnumEraseMode.ToEnd:
            int iVisualColumn = m_TerminalGrid.VisualColumn,
                iReplaceOffsetStart = line.Offset + Math.Min(iVisualColumn, line.Length);
            RemoveSoftLineEnd(line);
            if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
            {
                String strReplace = String.Empty;
                int iGridWidth = TerminalGrid.GetGridWidth(Document.GetText(line.Offset, iReplaceOffsetStart - line.Offset));
                if (iVisualColumn > line.Length)
                    strReplace = StringUtil.Repeat(' ', iVisualColumn - line.Length);
                if (iGridWidth < m_TerminalGrid.Width)
                    strReplace += StringUtil.Repeat(' ', m_TerminalGrid.Width - iGridWidth);
                Document.Replace(iReplaceOffsetStart, line.EndOffset - iReplaceOffsetStart, strReplace);
                m_TextMarkerManager.Apply(iReplaceOffsetStart, line.EndOffset);
            }
            else
                Document.Remove(iReplaceOffsetStart, line.EndOffset - iReplaceOffsetStart);
            m_TerminalGrid.ResetVisualColumn();
            break;
        // FromStart overwrites the characters up to and including the cursor cell with Cursor.X +
        // 1 spaces, so for one-cell characters the rest of the line keeps its columns.
        case EnumEraseMode.FromStart:
            Document.Replace(line.Offset, Math.Min(m_TerminalGrid.VisualColumn + 1, line.Length), StringUtil.Repeat(' ', m_TerminalGrid.Cursor.X + 1));
            m_TerminalGrid.ResetVisualColumn();
            if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
                m_TextMarkerManager.Apply(line.Offset, line.Offset + m_TerminalGrid.Cursor.X + 1);
            else
                m_TextMarkerManager.RemoveIntersectingMarkerRange(line.Offset, line.Offset + m_TerminalGrid.Cursor.X + 1);
            break;
        // All empties the line, or fills it with Width spaces when a background color must show.
        case EnumEraseMode.All:
            if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
            {
                Document.Replace(line.Offset, line.Length, StringUtil.Repeat(' ', m_TerminalGrid.Width));
                m_TextMarkerManager.Apply(line.Offset, line.EndOffset);
            }
            else
                Document.Remove(line.Offset, line.Length);
            m_TerminalGrid.ResetVisualColumn();
            break;
        }
        return line;
    }


    /// <summary>
    /// Turns a soft break into a hard one in place, treating any delimiter longer than one
    /// character as soft.
    /// </summary>
    private void RemoveSoftLineEnd(DocumentLine line)
    {
        if (line.DelimiterLength > 1)   // It is soft line ending
        {
            Document.Replace(line.EndOffset, line.DelimiterLength, LineEnd);
        }
    }


    /// <summary>
    /// Deletes iCount rows at the cursor inside the scroll region, capped at the region's size. As
    /// many blank rows are first inserted below the region's bottom row, then iCount lines are
    /// removed at the cursor, so rows below the cursor move up. The bottom row's soft break is
    /// hardened so the inserted rows are not taken as its wrapped continuation.
    /// </summary>
    public void DeleteLine(int iCount)
    {
        bool bHasBackgroundColor = m_TextMarkerManager.CurrentAttribute_HasBackgroundColor();
        int iMaxScroll, iTopLineIndex, iBottomLineIndex;
        iMaxScroll = m_TerminalGrid.GetActualScrollRange(out iTopLineIndex, out iBottomLineIndex);

        DocumentLine lineRemoveStart = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);
        this.TextArea.ClearSelection();

        if (iCount > iMaxScroll)
            iCount = iMaxScroll;

        // 1. Append Blank Lines after the Scroll Range
        string strNewlineAfterRange = string.Empty;
        DocumentLine line = m_TerminalGrid.GetDocumentLine(iBottomLineIndex);
        int iRplOffsetStart = line.EndOffset + line.DelimiterLength;
        RemoveSoftLineEnd(line);
        // With a background attribute, each new row holds Width spaces and is colored afterwards.
        if (bHasBackgroundColor)    // If current bg color is set, Append lines with spaces
        {
            string strFillBlank = LineEnd + StringUtil.Repeat(' ', m_TerminalGrid.Width);
            for (int i = iCount; i > 0; i--)
                strNewlineAfterRange += strFillBlank;
        }
        else
            strNewlineAfterRange = StringUtil.Repeat(LineEnd[0], iCount);
        this.Document.Insert(iRplOffsetStart, strNewlineAfterRange);

        //  => Append list of new blank lines
        if (bHasBackgroundColor)
        {
            line = line.NextLine;
            iRplOffsetStart = line.Offset;
            for (int i = iCount - 1; i > 0; i--)    // count-1 REMOVES MissingContentAtEndOfDocument AvalonEdit exception
                line = line.NextLine;
            m_TextMarkerManager.Apply(iRplOffsetStart, line.EndOffset);
        }

        // 2. Remove Lines
        m_TerminalGrid.RemoveDocumentLine(lineRemoveStart, iCount);
        m_TerminalGrid.ResetVisualColumn();
    }


    /// <summary>
    /// Inserts iCount blank rows above the cursor row, then removes as many lines just past the
    /// region's bottom row, which the insert pushed down, so the rows below the region stay in
    /// place. The previous line's soft break is hardened so the blank rows do not split a wrapped
    /// line.
    /// </summary>
    public void InsertLine(int iCount)
    {   //       ReplaceLine0       ReplaceL0 ReplaceL0
        //       ==========         ========= =========
        //       1 Lorem ipsum      1 Lorem
        //       2 Lorem ipsum      2 ipsum 0 Lorem ipsum
        // CASE1:||blank1          CASE2:   |  CASE3:<--+
        //       4 Lorem ipsum      3         1 Lorem   | <- REMOVE 2 LINES
        //       5 Lorem ipsum      4(Enter) ||blank2   |
        // CASE1:||blank2          5        ||blank1 <--+
        //       ==========         6         2 ipsum
        //       7 Lorem ipsum      ========= 0 Lorem ipsum

        bool bHasBackgroundColor = m_TextMarkerManager.CurrentAttribute_HasBackgroundColor();
        int iMaxScroll, iTopLineIndex, iBottomLineIndex;
        iMaxScroll = m_TerminalGrid.GetActualScrollRange(out iTopLineIndex, out iBottomLineIndex);

        DocumentLine lineRemoveStart = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);
        this.TextArea.ClearSelection();

        if (iCount > iMaxScroll)
            iCount = iMaxScroll;

        // 1. Insert Blank Lines before the Cursor Line
        string strNewlineBeforeCursor = string.Empty;
        int iRplOffsetStart = lineRemoveStart.Offset;
        if (lineRemoveStart.PreviousLine != null)
            RemoveSoftLineEnd(lineRemoveStart.PreviousLine);
        if (bHasBackgroundColor)
        {
            string strFillBlank = StringUtil.Repeat(' ', m_TerminalGrid.Width) + LineEnd;
            for (int i = iCount; i > 0; i--)
                strNewlineBeforeCursor += strFillBlank;
        }
        else
            strNewlineBeforeCursor = StringUtil.Repeat(LineEnd[0], iCount);
        this.Document.Insert(iRplOffsetStart, strNewlineBeforeCursor);

        //  => Append list of new blank lines
        if (bHasBackgroundColor)
        {
            DocumentLine line = lineRemoveStart;
            for (int i = iCount - 1; i > 0; i--)   // count-1 REMOVES MissingContentAtEndOfDocument AvalonEdit exception
                line = line.NextLine;
            m_TextMarkerManager.Apply(iRplOffsetStart, line.EndOffset);
        }

        // 2. Remove Lines
        int iCY = m_TerminalGrid.Cursor.Y;
        // The walk length is the number of rows from the cursor to the region bottom, or to the
        // screen bottom when the cursor is below the region.
        if (iCY <= iBottomLineIndex)
            iMaxScroll = iBottomLineIndex - iCY + 1;
        else
            iMaxScroll = m_TerminalGrid.Height - iCY;
        while (iMaxScroll-- > 0)
            lineRemoveStart = lineRemoveStart.NextLine;
        m_TerminalGrid.RemoveDocumentLine(lineRemoveStart, iCount);
        m_TerminalGrid.ResetVisualColumn();
    }


    /// <summary>
    /// Replaces one character with iSpaceLen spaces, splitting a wide character into plain cells.
    /// </summary>
    private void ReplaceWideWidthCharWithSpace(DocumentLine line, int iCharIndex, int iSpaceLen)
    {
        Document.Replace(line.Offset + iCharIndex, 1, StringUtil.Repeat(' ', iSpaceLen));
    }


    /// <summary>
    /// Converts grid columns [iGridXStart, iGridXEnd) on a line into character indices, capping the
    /// end at Width. An end of 0 asks for the start index only, and callers then ignore the result.
    /// Columns past the text map one to one. A boundary that falls inside a wide character turns
    /// that character into spaces of its width.
    /// </summary>
    private bool EnsureLineCharIndexRange(out int iIndexStart, out int iIndexEnd, DocumentLine line, int iGridXStart, int iGridXEnd)
    {
        if (iGridXEnd > m_TerminalGrid.Width)
            iGridXEnd = m_TerminalGrid.Width;

        iIndexStart = iGridXStart;
        iIndexEnd = iGridXEnd;
        if (iGridXEnd > 0 && iIndexStart >= iIndexEnd)
            return false;
        if (line.Length <= 0)
            return true;


        // Tune-up the Index Offset for UTF-8 Wide-Width Chars
        int iUTF8IndexWide = -1, iUTF8WidthWide = 0, iUTF8IndexEnd = -1, iUTF8WidthEnd = 0;
        int iUTF8Idx = 0, iWideCharLen = 0;
        String strText = Document.GetText(line);
        int iTextLen = strText.Length;

        for (; iUTF8Idx < iTextLen; iUTF8Idx++)
        {
            int iUTF8Width = CharacterEncoding.GetWideCharWidthAt(strText, iTextLen, iUTF8Idx, out iWideCharLen);
            if (iGridXStart > 0)    // Not EOL
            {
                if (iGridXStart == iUTF8Width)  // Hit Exact
                    iIndexStart = iUTF8Idx+1;
                else if (iGridXStart < iUTF8Width)  // Hit WWChar Middle
                {   // + iGridXStart : Tabwidth or GridWidth (1 or 2)
                    iIndexStart = iUTF8Idx + iGridXStart;
                    iUTF8IndexWide = iUTF8Idx; iUTF8WidthWide = iUTF8Width;
                }
                iGridXStart -= iUTF8Width;
                // Once the start has hit the middle of a wide character, that character counts as
                // one cell for the end scan, because turning it into spaces adds a character and
                // shifts later indices. Example: a line of 'ab', a one-unit two-cell character and
                // 'c', with columns 3 to 5, gives start 3 and end 5. After the replace, 'ab  c'
                // holds the second space and 'c' at indices 3 and 4.
                if (iUTF8WidthWide > 0)     // Treat WWChar as Space ' ' Before WWChar
                    iUTF8Width = 1;
            }
            if (iGridXEnd > 0)
            {
                if (iGridXEnd == iUTF8Width)    // Hit Exact
                    iIndexEnd = iUTF8Idx+1;
                else if (iGridXEnd < iUTF8Width)    // Hit WWChar Middle
                {   // + iGridXEnd : Tabwidth or GridWidth (1 or 2)
                    iIndexEnd = iUTF8Idx + iGridXEnd;
                    iUTF8IndexEnd = iUTF8Idx; iUTF8WidthEnd = iUTF8Width;
                }
                iGridXEnd -= iUTF8Width;
            }
            if (iGridXStart <= 0 && iGridXEnd <= 0)
                break;  // Stop loop immediately
            iUTF8Idx += iWideCharLen;   // Jump Index for big UTF-8 Chars
        }

        if (iGridXStart > 0)    // Did NOT find Start Index; Use REAL char index solely
            iIndexStart = iUTF8Idx + iGridXStart;
        if (iGridXEnd > 0)      // Did NOT find End Index; Use REAL char index solely
            iIndexEnd = iUTF8Idx + iGridXEnd;

        // The end character is replaced first; because it lies further along the line, replacing
        // it does not move the start character's index.
        if (iUTF8IndexEnd >= 0)
            ReplaceWideWidthCharWithSpace(line, iUTF8IndexEnd, iUTF8WidthEnd);
        if (iUTF8IndexWide >= 0)
            ReplaceWideWidthCharWithSpace(line, iUTF8IndexWide, iUTF8WidthWide);
        return (iIndexStart < iIndexEnd);
    }


    /// <summary>
    /// Overwrites iCount cells from the cursor with spaces without shifting the rest of the line. A
    /// start past the text is padded with spaces up to it. The range is then colored, or its
    /// markers are removed.
    /// </summary>
    public void EraseChar(int iCount)
    {
        DocumentLine line = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);

        if (!EnsureLineCharIndexRange(out int iRplInd, out int iIndexEnd, line, m_TerminalGrid.Cursor.X, m_TerminalGrid.Cursor.X + iCount))
            return;

        int iRplCount = iIndexEnd - iRplInd, iRplOffset = iRplInd;
        string strErase = StringUtil.Repeat(' ', iRplCount);
        if (iRplInd > line.Length)
        {
            iRplOffset = line.Length;  // Use line.Length for no-exception
            strErase += StringUtil.Repeat(' ', iRplInd - line.Length);
        }

        Document.Replace(line.Offset + iRplOffset, Math.Min(line.Length, iIndexEnd) - iRplOffset, strErase);
        m_TerminalGrid.ResetVisualColumn();
        if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
            m_TextMarkerManager.Apply(line.Offset + iRplInd, line.Offset + iIndexEnd, true);
        else
            m_TextMarkerManager.RemoveIntersectingMarkerRange(line.Offset + iRplInd, line.Offset + iIndexEnd);
    }


    /// <summary>
    /// Removes the characters in the range, shifting the rest of the line left. With a background
    /// attribute, the line is padded to Width cells and the cells freed at the right edge are
    /// colored.
    /// </summary>
    public void DeleteChar(int iCount)
    {
        DocumentLine line = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);

        if (!EnsureLineCharIndexRange(out int iRplInd, out int iIndexEnd, line, m_TerminalGrid.Cursor.X, m_TerminalGrid.Cursor.X + iCount))
            return;

        if (iRplInd < line.Length)
        {
            Document.Remove(line.Offset + iRplInd, Math.Min(line.Length, iIndexEnd) - iRplInd);
            m_TerminalGrid.ResetVisualColumn();
        }
        if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
        {
            // Fill Empty Space AFTER REMOVE
            int iGridWidthInd, iGridWidthEnd;
            EnsureLineCharIndexRange(out iGridWidthInd, out iGridWidthEnd, line, m_TerminalGrid.Width, 0);
            if (line.Length < iGridWidthInd)
                Document.Insert(line.Offset + line.Length, StringUtil.Repeat(' ', iGridWidthInd - line.Length));

            // Redraw BackGround Color
            iCount = iIndexEnd - iRplInd;
            iIndexEnd = line.Offset + iGridWidthInd;
            m_TextMarkerManager.Apply(iIndexEnd - iCount, iIndexEnd, true);
        }
    }


    /// <summary>
    /// Pads the line up to the cursor and inserts iCount copies of chIns there without moving the
    /// cursor. Text pushed past Width is then split into the following rows with soft breaks in
    /// AutoWrap, and cut in the other modes.
    /// </summary>
    public void InsertChar(char chIns, int iCount)
    {
        DocumentLine line = m_TerminalGrid.GetDocumentLine(m_TerminalGrid.Cursor.Y);

        // Fill Empty Space if needed
        EnsureLineCharIndexRange(out int iIndex, out _, line, m_TerminalGrid.Cursor.X, 0);
        if (line.Length < iIndex)
            Document.Insert(line.EndOffset, StringUtil.Repeat(' ', iIndex - line.Length));

        // Insert Here
        iIndex += line.Offset;
        Document.Insert(iIndex, StringUtil.Repeat(chIns, iCount));
        m_TerminalGrid.ResetVisualColumn();

        if (m_TextMarkerManager.CurrentAttribute_HasBackgroundColor())
            m_TextMarkerManager.Apply(iIndex, iIndex + iCount, true);
        else
            m_TextMarkerManager.RemoveIntersectingMarkerRange(iIndex, iIndex + iCount);

        // Adjust Out-Of-Grid LineWrap
        EnsureLineCharIndexRange(out int iIndexEnd, out _, line, m_TerminalGrid.Width, 0);
        if (iIndexEnd < line.Length)
        {
            if (m_TerminalGrid.LineTrimMode == EnumLineTrimMode.AutoWrap)
            {   // Bulk line-break does NOT affect Cursor and is Insert-and-Normalize
                do
                {
                    InsertLineBreakAtOffset(line, line.Offset + iIndexEnd, true);
                    line = line.NextLine;
                    EnsureLineCharIndexRange(out iIndexEnd, out _, line, m_TerminalGrid.Width, 0);
                }
                while (iIndexEnd < line.Length);
            }
            else    // Keeps iLength <= Width and UseScreenWidth and others
                Document.Remove(line.Offset + iIndexEnd, line.Length - iIndexEnd);
        }
    }


    /// <summary>
    /// Keeps the screen plus iSaveScrollbackCount lines of history.
    /// </summary>
    public void ClearScrollback(int iSaveScrollbackCount)
    {   // by E3(\x1b[3J)
        CheckMaxLineCount(m_TerminalGrid.Height + iSaveScrollbackCount);
    }


    public bool IsAlternateScreenBuffer => m_bIsAlternateScreenBuffer;


    public void ResetScreenSwapBuffer()
    {
        m_ScreenSwapBuffer = null;
        m_bIsAlternateScreenBuffer = false;
    }


    /// <summary>
    /// Does nothing when the requested screen is already shown. Entering the alternate screen with
    /// bClearAltBuffer discards stale alternate content before the swap. Leaving with it discards
    /// the alternate content the swap has just saved, so each entry starts blank. The first switch
    /// creates the buffer, and its empty state makes Swap show a blank screen.
    /// </summary>
    public bool SwitchScreen(bool bIsAlt, bool bClearAltBuffer=true)
    {
        if (bIsAlt == m_bIsAlternateScreenBuffer)
            return false;

        m_bIsAlternateScreenBuffer = bIsAlt;
        if (m_ScreenSwapBuffer == null)
            m_ScreenSwapBuffer = new IChScreenSwapBuffer();
        else
            if (bIsAlt & bClearAltBuffer)
                m_ScreenSwapBuffer.Clear();

        m_ScreenSwapBuffer.Swap(this);

        if (!bIsAlt & bClearAltBuffer)
            m_ScreenSwapBuffer.Clear();
        return true;
    }


    /// <summary>
    /// Holds the inactive screen: its text from the top row to the document end, its line count,
    /// its cursor and its text markers.
    /// </summary>
    private class IChScreenSwapBuffer
    {
        private IntegerPoint m_poCursor;
        private string? m_strText;
        private int m_iLineCount;
        private List<IChTextMarker> m_LIST_TextMarkers = new List<IChTextMarker>();

        /// <summary>
        /// Captures the current screen and its markers, installs the saved screen at the current
        /// height, and keeps the captured screen for the next swap. List entries before
        /// iSaveMarkerCount are the ones saved on the previous swap; they are re-added at the
        /// screen's start offset and then removed from the list, leaving only the captured markers.
        /// </summary>
        public void Swap(TerminalView termlView)
        {
            string strText;
            int iOffsetStart, iOffsetLen;

            int iSaveMarkerCount = m_LIST_TextMarkers.Count,   // Remove All Less-Important Text-Markers
                iClearTextCount  = termlView.m_TerminalGrid.Height;
            IntegerPoint poCursorSave = termlView.m_TerminalGrid.Cursor;

            DocumentLine lineFirst = termlView.m_TerminalGrid.GetDocumentLine(0),
                         lineLast = lineFirst;
            iOffsetStart = lineFirst.Offset;
            while (lineLast.NextLine != null)
                lineLast = lineLast.NextLine;
            iOffsetLen = lineLast.EndOffset - iOffsetStart;

            strText = termlView.Document.GetText(iOffsetStart, iOffsetLen);
            termlView.m_TextMarkerManager.RemoveOverlappingMarkers(m_LIST_TextMarkers, iOffsetStart, iOffsetLen);

            // A saved screen taller than the current grid keeps its text, its top rows fall into
            // scrollback, and the cursor row moves up by the difference; a shorter one is padded
            // with empty rows. Example: 30 saved rows with Height 24 turn cursor Y 10 into 4. With
            // nothing saved, Height - 1 breaks give Height empty rows, and the cursor goes home.
            if (m_strText != null)
            {
                if (m_iLineCount > iClearTextCount)
                {   // Restored Screen Larger than Height
                    m_poCursor.Y -= m_iLineCount - iClearTextCount;
                    if (m_poCursor.Y < 0)
                        m_poCursor.Y = 0;
                }
                else if (m_iLineCount < iClearTextCount)
                {   // Restored Screen Smaller than Height
                    m_strText += StringUtil.Repeat(LineEnd[0], iClearTextCount - m_iLineCount);
                }
            }
            else
            {
                m_strText = StringUtil.Repeat(LineEnd[0], iClearTextCount-1);
                m_poCursor.X = m_poCursor.Y = 0;
            }

            termlView.Document.Replace(lineFirst.Offset, lineLast.EndOffset-lineFirst.Offset, m_strText);
            termlView.m_TextMarkerManager.Add(m_LIST_TextMarkers.Slice(0, iSaveMarkerCount), iOffsetStart);
            termlView.m_TerminalGrid.MoveCursorTo(m_poCursor.X, m_poCursor.Y);
            termlView.ScrollToEnd();

            m_poCursor = poCursorSave;
            m_strText = strText;
            m_iLineCount = iClearTextCount;
            if (iSaveMarkerCount > 0)
                m_LIST_TextMarkers.RemoveRange(0, iSaveMarkerCount);
        }


        public void Clear()
        {
            m_poCursor.X = m_poCursor.Y = 0;
            m_strText = null;
            m_iLineCount = 0;
            m_LIST_TextMarkers.Clear();
        }


        public IChScreenSwapBuffer()
        {
        }
    }   // End of nested class IChScreenSwapBuffer


    public IChColorMap ColorMap => m_TextMarkerManager.ColorMap;
    

    public void CurrentTextAttribute_REMOVE()
    {
        m_TextMarkerManager.RemoveAttribute();
    }


    public void CurrentTextAttribute_SET(EnumTextAttribute enAttr)
    {
        m_TextMarkerManager.SetAttribute(enAttr);
    }


    public void CurrentTextAttribute_CLEAR(EnumTextAttribute enAttr)
    {
        m_TextMarkerManager.ClearAttribute(enAttr);
    }


    public void SetForeground(EnumColor enNewColor)
    {
        m_TextMarkerManager.SetForeground(enNewColor);
    }


    public void SetForeground(Color clNew)
    {
        m_TextMarkerManager.SetForeground(clNew);
    }


    public void SetForegroundWithColorIndex256(int iColorIndex)
    {
        m_TextMarkerManager.SetForegroundWithColorIndex256(iColorIndex);
    }


    /// <summary>
    /// Clears both the palette-index and the RGB foreground attributes, so neither form stays set.
    /// </summary>
    public void ResetForeground()
    {
        m_TextMarkerManager.ClearAttribute(EnumTextAttribute.ForegroundIndex);
        m_TextMarkerManager.ClearAttribute(EnumTextAttribute.ForegroundRGB);
    }


    public void SetBackground(EnumColor enNewColor)
    {
        m_TextMarkerManager.SetBackground(enNewColor);
    }


    public void SetBackground(Color clNew)
    {
        m_TextMarkerManager.SetBackground(clNew);
    }


    public void SetBackgroundWithColorIndex256(int iColorIndex)
    {
        m_TextMarkerManager.SetBackgroundWithColorIndex256(iColorIndex);
    }


    /// <summary>
    /// Clears both the palette-index and the RGB background attributes, so neither form stays set.
    /// </summary>
    public void ResetBackground()
    {
        m_TextMarkerManager.ClearAttribute(EnumTextAttribute.BackgroundIndex);
        m_TextMarkerManager.ClearAttribute(EnumTextAttribute.BackgroundRGB);
    }


    public EnumTextAttribute GetCurrentTextAttributes(out Color clForeground, out Color clBackground)
    {
        return m_TextMarkerManager.GetCurrentTextAttributes(out clForeground, out clBackground);
    }


    public void SetCurrentTextAttributes(EnumTextAttribute enTextAttribute, Color clForeground, Color clBackground)
    {
        m_TextMarkerManager.SetCurrentTextAttributes(enTextAttribute, clForeground, clBackground);
    }


    private void TestTextMarker_0()
    {
    }


    /// <summary>
    /// Writes sample lines that exercise the text attributes and colors for a visual check.
    /// </summary>
    private void TestTextMarker_1()
    {
        this.Write("Lorem ipsum dolor sit amet, ");
        m_TextMarkerManager.SetForeground(EnumColor.Green);
        m_TextMarkerManager.SetBackground(EnumColor.BrightBlack);
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Bold);
        this.Write("consectetur adipiscing elit,");
        this.Write(" APPEND     ");
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Reverse);
        this.Write("--REVERSE-- ");
        this.InsertLineBreak();

        m_TextMarkerManager.RemoveAttribute();
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Underline);
        this.Write("UNDERLINE");
        m_TextMarkerManager.ClearAttribute(EnumTextAttribute.Underline);
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Strikethrough);
        this.Write("STRIKETHROUGH");
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Underline);
        this.Write("UNDERLINE+STRIKETHROUGH");

        m_TextMarkerManager.RemoveAttribute();
        m_TextMarkerManager.SetForeground(EnumColor.BrightRed);
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Blink);
        this.Write("BLINK");

        m_TextMarkerManager.RemoveAttribute();
        this.Write("     ");
        m_TextMarkerManager.SetAttribute(EnumTextAttribute.Italic);
        this.Write("sed do eiusmod tempor incididunt ut labore et dolore magna aliqua.");
        this.InsertLineBreak();
    }


    private void TestTextMarker_2()
    {
        this.m_TextMarkerManager.RemoveAttribute();
        this.m_TextMarkerManager.SetForeground(EnumColor.Green);
        this.Write("Lorem ipsum dolor sit amet: Green");
            this.InsertLineBreak();
        this.m_TextMarkerManager.SetAttribute(EnumTextAttribute.Bold);
        this.Write("Lorem ipsum dolor sit amet: Green+BOLD");
            this.InsertLineBreak();
        this.m_TextMarkerManager.RemoveAttribute();
        this.m_TextMarkerManager.SetForeground(EnumColor.BrightCyan);
        this.Write("Lorem ipsum dolor sit amet: Aqua");
            this.InsertLineBreak();
        this.m_TextMarkerManager.SetAttribute(EnumTextAttribute.Dim);
        this.Write("Lorem ipsum dolor sit amet: Aqua+DIM");
            this.InsertLineBreak();
            this.InsertLineBreak();
        this.m_TextMarkerManager.RemoveAttribute();
        this.m_TextMarkerManager.SetForeground(Colors.Green);
        this.Write("Lorem ipsum dolor sit amet: Green");
            this.InsertLineBreak();
        this.m_TextMarkerManager.SetAttribute(EnumTextAttribute.Bold);
        this.Write("Lorem ipsum dolor sit amet: Green+BOLD");
            this.InsertLineBreak();
        this.m_TextMarkerManager.RemoveAttribute();
        this.m_TextMarkerManager.SetForeground(Colors.Green);
        this.Write("Lorem ipsum dolor sit amet: Green");
            this.InsertLineBreak();
        this.m_TextMarkerManager.SetAttribute(EnumTextAttribute.Dim);
        this.Write("Lorem ipsum dolor sit amet: Green+DIM");
            this.InsertLineBreak();
    }


    /// <summary>
    /// Clears the screen and runs the sample inside one document update while the caret is hidden.
    /// </summary>
    public void TestTextMarker()
    {
        this.HideCaret();
        this.Document.BeginUpdate();
        this.ClearScreen(bMoveCaretHome: true);
        this.TestTextMarker_1();
        this.Document.EndUpdate();
        this.ShowCaret();
    }


    public EnumLineTrimMode LineTrimMode
    {
        get => m_TerminalGrid.LineTrimMode;
        set => m_TerminalGrid.LineTrimMode = value;
    }


    /// <summary>
    /// When true, Write inserts text and shifts the rest of the line; when false, it overwrites.
    /// </summary>
    public bool InsertCharMode {get; set;}


    /// <summary>
    /// Writes at the cursor, overwriting or inserting according to InsertCharMode, and colors the
    /// written range with the current attributes. MoveCursorAfterWrite then advances the cursor and
    /// applies LineTrimMode.
    /// </summary>
    public void Write(string strText)
    {
        if (string.IsNullOrEmpty(strText))
            return;

        if (!this.TextArea.Selection.IsEmpty)
            this.TextArea.ClearSelection();

        int iOffsetStart, iOffsetEnd;
        int iGridWidthStart, iGridXEnd;
        TextDocument poDoc = Document;
        DocumentLine line = m_TerminalGrid.GetCurrentDocumentLine();
        iOffsetStart = line.Offset;
        iGridWidthStart = m_TerminalGrid.VisualColumn;
        iOffsetStart = iOffsetStart + iGridWidthStart;
        iGridXEnd = TerminalGrid.GetGridWidth(strText);
        // Overwrite consumes old characters until their cells cover the new text's cells, so one
        // two-cell character replaces two one-cell ones: 'abcd' at offset 0 with a two-cell
        // character gives that character plus 'cd'. If the old text runs out first, all of it
        // goes: 'ab' at offset 1 with 'xyz' yields 'axyz' and adds 2 to the cached line width.
        if (!InsertCharMode && iGridWidthStart < line.Length)
        {   // Overwrite before EOL
            int iReplaceLen = line.Length - iGridWidthStart, iWidthSum = 0;
            String strOrigTextNCR = poDoc.GetText(iOffsetStart, iReplaceLen);
            int iOrigTextLen = strOrigTextNCR.Length;
            for (int i = 0; i < iOrigTextLen; i++)
            {
                iWidthSum += CharacterEncoding.GetWideCharWidthAt(strOrigTextNCR, iOrigTextLen, i, out int iWideCharLen);
                if (iWidthSum >= iGridXEnd)
                {   // Enters or Exceeds dest-offset in terms of char-widths
                    iReplaceLen = i + 1;
                    break;
                }
                i += iWideCharLen;   // For-loop adds 1 automatically
            }
            poDoc.Replace(iOffsetStart, iReplaceLen, strText);
            iGridXEnd -= iReplaceLen;
            if (iGridXEnd > 0)
                m_TerminalGrid.AddToLineGridWidth(iGridXEnd);
        }
        else
        {   // AppendSpace or Direct Insert
            // Past the text, spaces fill the gap first. iOffsetStart still marks where strText
            // lands because the padding ends exactly at the cursor offset, and the gap is counted
            // in the line width.
            if (iGridWidthStart > line.Length)
            {   // Fill Space
                poDoc.Insert(line.Offset + line.Length, StringUtil.Repeat(' ', iGridWidthStart - line.Length) + strText);
                iGridXEnd += iGridWidthStart - line.Length;
            }
            else
                poDoc.Insert(iOffsetStart, strText);
            m_TerminalGrid.AddToLineGridWidth(iGridXEnd);
        }

        this.TextArea.MouseSelectionMode = MouseSelectionMode.None;
        // The markers cover exactly the written characters and not the padding.
        iOffsetEnd = iOffsetStart + strText.Length;
        m_TextMarkerManager.Apply(iOffsetStart, iOffsetEnd);

        m_TerminalGrid.MoveCursorAfterWrite(line, strText);
    }


    /// <summary>
    /// Inserts a hard or soft break at iOffset, then overlays the split-off tail onto the start of
    /// the row below. It does this by deleting the tail's own break and as many characters from
    /// that row as the tail is long, so the line count is unchanged. Example: rows 'abcdef' and
    /// '123456' with a break after 'abc' become 'abc' and 'def456'. On the last line nothing is
    /// deleted, so the document gains a line.
    /// </summary>
    private void InsertLineBreakAtOffset(DocumentLine lineTarget, int iOffset, bool bSoft=false)
    {
        this.Document.Insert(iOffset, bSoft? SoftLineEnd : LineEnd);    // Must insert anyway

        lineTarget = lineTarget.NextLine;   // lineTarget == Currently Inserting Offset Line => Split into maxWidth
        DocumentLine lineNext;
        if ((lineNext = lineTarget.NextLine) != null)
            this.Document.Remove(lineTarget.EndOffset, Math.Min(lineNext.EndOffset, lineNext.Offset + lineTarget.Length) - lineTarget.EndOffset);
    }


    /// <summary>
    /// The editor caret is synced first, so CaretOffset is the cursor position, or the line end
    /// when the cursor is past the text. The cursor then moves to the start of the next row.
    /// </summary>
    public void InsertLineBreak(bool bSoft=false)
    {
        DocumentLine lineTarget = MoveEditCaretToGridCursor(); // Must call first to normalize cursor
        InsertLineBreakAtOffset(lineTarget, this.CaretOffset, bSoft);
        m_TerminalGrid.MoveCursorToNextLineStart();
    }


    /// <summary>
    /// Starts on a fresh row unless the cursor is already at column 0, and puts each string on its
    /// own row. When nothing is selected and the view is not at the bottom, it scrolls there and
    /// returns without showing the caret. Otherwise the caret is shown again if it was visible at
    /// the start.
    /// </summary>
    public void WriteStatusMultiLines(params string[] ARR_strLines)
    {   // Insert to the next new line (also checks caret visibility overriding IsVisible=false)
        Boolean _bSAVE_IsCaretVisible = m_TerminalCaretLayer!.IsCaretVisible;
        if (this.GridCursor.X > 0)
            this.InsertLineBreak();
        foreach (string strLine in ARR_strLines)
        {
            if (!string.IsNullOrEmpty(strLine))
                this.Write(strLine);
            this.InsertLineBreak();
        }
        if (this.TextArea.Selection.IsEmpty)
        {
            ScrollViewer? roViewer = ((IScrollInfo)this.TextArea.TextView).ScrollOwner;
            this.UpdateLayout();
            if (roViewer != null && roViewer.VerticalOffset < roViewer.ScrollableHeight)
            {
                this.ScrollToEnd();
                return;
            }
        }
        if (_bSAVE_IsCaretVisible)
            ShowCaret();
    }
}
}
