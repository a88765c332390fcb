// Stand-in for ICSharpCode.AvalonEdit: the document model (ICSharpCode.AvalonEdit.Document) - a text with
// its lines (offsets, lengths, delimiters), anchors and segments that follow edits, update groups and the
// newline helper the program calls.
using System.Collections;
using System.Text;

namespace ICSharpCode.AvalonEdit.Document
{
	/// <summary>A range of a document.</summary>
	public interface ISegment
	{
		int Offset { get; }
		int Length { get; }
		int EndOffset { get; }
	}

	public class DocumentChangeEventArgs : EventArgs
	{
		public DocumentChangeEventArgs(int iOffset, int iRemovalLength, int iInsertionLength)
		{
			Offset = iOffset;
			RemovalLength = iRemovalLength;
			InsertionLength = iInsertionLength;
		}

		public int Offset { get; }
		public int RemovalLength { get; }
		public int InsertionLength { get; }

		/// <summary>Where an offset of the old text is after the change (at the change: before or after the inserted text).</summary>
		public int GetNewOffset(int iOffset, bool bAfterInsertion)
		{
			if (iOffset < Offset || (iOffset == Offset && !bAfterInsertion))
				return iOffset;
			return (iOffset > Offset + RemovalLength) ? iOffset - RemovalLength + InsertionLength : Offset + InsertionLength;
		}
	}

	/// <summary>One line of a document; it keeps its identity while its text is edited.</summary>
	public sealed class DocumentLine : ISegment
	{
		private readonly TextDocument m_Document;

		internal DocumentLine(TextDocument document) { m_Document = document; }

		public int Offset { get; internal set; }
		public int Length { get; internal set; }
		public int DelimiterLength { get; internal set; }
		public int EndOffset => Offset + Length;
		public int LineNumber { get; internal set; }
		public bool IsDeleted { get; internal set; }
		public DocumentLine PreviousLine => (IsDeleted || LineNumber <= 1) ? null : m_Document.Lines[LineNumber - 2];
		public DocumentLine NextLine => (IsDeleted || LineNumber >= m_Document.LineCount) ? null : m_Document.Lines[LineNumber];
	}

	/// <summary>A position in a document that moves with the edits before it; deleted when the text round it is removed.</summary>
	public sealed class TextAnchor
	{
		internal TextAnchor(TextDocument document, int iOffset) { Document = document; Offset = iOffset; }

		public TextDocument Document { get; }
		public int Offset { get; private set; }
		public bool IsDeleted { get; private set; }
		public int Line => Document.GetLineByOffset(Offset).LineNumber;

		internal void Update(DocumentChangeEventArgs e)
		{
			if (e.RemovalLength > 0 && Offset > e.Offset && Offset < e.Offset + e.RemovalLength)
				IsDeleted = true;
			Offset = e.GetNewOffset(Offset, false);
		}
	}

	/// <summary>A range of text that a <see cref="TextSegmentCollection{T}"/> keeps in step with the document.</summary>
	public class TextSegment : ISegment
	{
		private int m_iStartOffset, m_iLength;

		public int StartOffset { get => m_iStartOffset; set => m_iStartOffset = Math.Max(0, value); }
		public int Length { get => m_iLength; set => m_iLength = Math.Max(0, value); }
		public int EndOffset { get => m_iStartOffset + m_iLength; set => Length = value - m_iStartOffset; }
		int ISegment.Offset => StartOffset;

		internal void Update(DocumentChangeEventArgs e)
		{
			int iStart = e.GetNewOffset(m_iStartOffset, true), iEnd = e.GetNewOffset(EndOffset, false);
			m_iStartOffset = iStart;
			m_iLength = Math.Max(0, iEnd - iStart);
		}
	}

	/// <summary>Segments of a document, moved and resized as the document changes.</summary>
	public sealed class TextSegmentCollection<T> : IEnumerable<T> where T : TextSegment
	{
		private readonly List<T> m_LIST_Segments = new List<T>();

		public TextSegmentCollection(TextDocument document)
		{
			document.Changed += (s, e) => m_LIST_Segments.ForEach(segment => segment.Update(e));
		}

		public int Count => m_LIST_Segments.Count;
		public void Add(T item) => m_LIST_Segments.Add(item ?? throw new ArgumentNullException(nameof(item)));
		public bool Remove(T item) => m_LIST_Segments.Remove(item);
		public void Clear() => m_LIST_Segments.Clear();

		/// <summary>The segments that overlap or touch [offset, offset + length], ordered by start offset.</summary>
		public IList<T> FindOverlappingSegments(int iOffset, int iLength)
			=> m_LIST_Segments.Where(s => s.StartOffset <= iOffset + iLength && s.EndOffset >= iOffset).OrderBy(s => s.StartOffset).ToList();

		public IEnumerator<T> GetEnumerator() => m_LIST_Segments.OrderBy(s => s.StartOffset).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>The stand-in keeps no undo; the size limit is remembered.</summary>
	public sealed class UndoStack
	{
		public int SizeLimit { get; set; } = int.MaxValue;
	}

	public sealed class TextDocument
	{
		private readonly StringBuilder m_sbText = new StringBuilder();
		private readonly List<DocumentLine> m_LIST_Lines = new List<DocumentLine>();
		private readonly List<WeakReference<TextAnchor>> m_LIST_Anchors = new List<WeakReference<TextAnchor>>();
		private int m_iUpdateNesting;

		public TextDocument()
		{
			m_LIST_Lines.Add(new DocumentLine(this) { LineNumber = 1 });
		}

		public event EventHandler<DocumentChangeEventArgs> Changed;
		public event EventHandler UpdateFinished;

		public UndoStack UndoStack { get; } = new UndoStack();
		public IList<DocumentLine> Lines => m_LIST_Lines.AsReadOnly();
		public int LineCount => m_LIST_Lines.Count;
		public int TextLength => m_sbText.Length;
		public bool IsInUpdate => m_iUpdateNesting > 0;

		public string Text
		{
			get => m_sbText.ToString();
			set => Replace(0, TextLength, value);
		}

		public string GetText(int iOffset, int iLength) => m_sbText.ToString(iOffset, iLength);
		public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

		public DocumentLine GetLineByNumber(int iLineNumber)
		{
			if (iLineNumber < 1 || iLineNumber > LineCount)
				throw new ArgumentOutOfRangeException(nameof(iLineNumber), iLineNumber, "Value must be between 1 and " + LineCount);
			return m_LIST_Lines[iLineNumber - 1];
		}

		public DocumentLine GetLineByOffset(int iOffset)
		{
			if (iOffset < 0 || iOffset > TextLength)
				throw new ArgumentOutOfRangeException(nameof(iOffset), iOffset, "Value must be between 0 and " + TextLength);
			return m_LIST_Lines[LineIndexAt(iOffset)];
		}

		// The index of the last line that starts at or before the offset.
		private int LineIndexAt(int iOffset)
		{
			int iLow = 0, iHigh = m_LIST_Lines.Count - 1;
			while (iLow < iHigh)
			{
				int iMid = (iLow + iHigh + 1) / 2;
				if (m_LIST_Lines[iMid].Offset <= iOffset)
					iLow = iMid;
				else
					iHigh = iMid - 1;
			}
			return iLow;
		}

		public TextAnchor CreateAnchor(int iOffset)
		{
			TextAnchor anchor = new TextAnchor(this, Math.Clamp(iOffset, 0, TextLength));
			m_LIST_Anchors.Add(new WeakReference<TextAnchor>(anchor));
			return anchor;
		}

		public void Insert(int iOffset, string strText) => Replace(iOffset, 0, strText);
		public void Remove(int iOffset, int iLength) => Replace(iOffset, iLength, string.Empty);

		public void Replace(int iOffset, int iLength, string strText)
		{
			strText ??= string.Empty;
			if (iOffset < 0 || iLength < 0 || iOffset + iLength > TextLength)
				throw new ArgumentOutOfRangeException(nameof(iOffset), $"offset {iOffset}, length {iLength}, document length {TextLength}");
			if (iLength == 0 && strText.Length == 0)
				return;

			m_sbText.Remove(iOffset, iLength).Insert(iOffset, strText);
			UpdateLines(iOffset, iLength, strText.Length);

			var args = new DocumentChangeEventArgs(iOffset, iLength, strText.Length);
			m_LIST_Anchors.RemoveAll(w => !w.TryGetTarget(out TextAnchor a) || a.IsDeleted);
			foreach (var weak in m_LIST_Anchors)
				if (weak.TryGetTarget(out TextAnchor anchor))
					anchor.Update(args);
			Changed?.Invoke(this, args);
		}

		/// <summary>Re-splits the lines round a change (from the line before it to the line after it); the lines
		/// before keep their identity, the lines after move, and the lines that vanished are marked deleted.</summary>
		private void UpdateLines(int iOffset, int iRemovedLength, int iInsertedLength)
		{
			int iFirst = Math.Max(0, LineIndexAt(iOffset) - 1);
			int iLast = Math.Min(m_LIST_Lines.Count - 1, LineIndexAt(iOffset + iRemovedLength) + 1);
			int iDelta = iInsertedLength - iRemovedLength;
			int iRegionStart = m_LIST_Lines[iFirst].Offset;
			bool bRegionAtEnd = (iLast + 1 == m_LIST_Lines.Count);
			int iRegionEnd = bRegionAtEnd ? m_sbText.Length : m_LIST_Lines[iLast + 1].Offset + iDelta;

			var LIST_NewLines = new List<(int iStart, int iLength, int iDelimiter)>();
			int iLineStart = iRegionStart;
			for (int i = iRegionStart; i < iRegionEnd; i++)
			{
				char ch = m_sbText[i];
				if (ch != '\n' && ch != '\r')
					continue;
				int iDelimiter = (ch == '\r' && i + 1 < m_sbText.Length && m_sbText[i + 1] == '\n') ? 2 : 1;
				LIST_NewLines.Add((iLineStart, i - iLineStart, iDelimiter));
				i += iDelimiter - 1;
				iLineStart = i + 1;
			}
			if (iLineStart < iRegionEnd || bRegionAtEnd)
				LIST_NewLines.Add((iLineStart, iRegionEnd - iLineStart, 0));

			List<DocumentLine> LIST_Replacement = new List<DocumentLine>(LIST_NewLines.Count);
			for (int i = 0; i < LIST_NewLines.Count; i++)
			{
				DocumentLine line = (iFirst + i <= iLast) ? m_LIST_Lines[iFirst + i] : new DocumentLine(this);
				(line.Offset, line.Length, line.DelimiterLength) = LIST_NewLines[i];
				LIST_Replacement.Add(line);
			}
			for (int i = iFirst + LIST_NewLines.Count; i <= iLast; i++)
				m_LIST_Lines[i].IsDeleted = true;

			m_LIST_Lines.RemoveRange(iFirst, iLast - iFirst + 1);
			m_LIST_Lines.InsertRange(iFirst, LIST_Replacement);
			for (int i = iFirst; i < m_LIST_Lines.Count; i++)
			{
				m_LIST_Lines[i].LineNumber = i + 1;
				if (i >= iFirst + LIST_Replacement.Count)
					m_LIST_Lines[i].Offset += iDelta;
			}
		}

		public void BeginUpdate() => m_iUpdateNesting++;

		public void EndUpdate()
		{
			if (m_iUpdateNesting == 0)
				throw new InvalidOperationException("EndUpdate without BeginUpdate.");
			if (--m_iUpdateNesting == 0)
				UpdateFinished?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Begins an update group that ends when the returned object is disposed.</summary>
		public IDisposable RunUpdate()
		{
			BeginUpdate();
			return new UpdateGroup(this);
		}

		private sealed class UpdateGroup : IDisposable
		{
			private TextDocument m_Document;
			public UpdateGroup(TextDocument document) { m_Document = document; }
			public void Dispose()
			{
				m_Document?.EndUpdate();
				m_Document = null;
			}
		}
	}

	public static class TextUtilities
	{
		/// <summary>Replaces every "\r\n", "\r" and "\n" in the text by the given newline.</summary>
		public static string NormalizeNewLines(string strInput, string strNewLine)
			=> strInput?.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", strNewLine);
	}
}
