// Stand-in for ICSharpCode.AvalonEdit: TextEditor (a scroll viewer round a TextArea, bound to a TextDocument),
// its options and the text-view position type.
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
	/// <summary>A line, a column (both from 1) and a visual column (from 0; past the line's end in virtual space).</summary>
	public struct TextViewPosition
	{
		public TextViewPosition(int iLine, int iColumn, int iVisualColumn = -1)
		{
			Line = iLine;
			Column = iColumn;
			VisualColumn = iVisualColumn;
		}

		public int Line { get; set; }
		public int Column { get; set; }
		public int VisualColumn { get; set; }
	}

	/// <summary>Editor options; the stand-in acts on virtual space, tab conversion and scrolling.</summary>
	public class TextEditorOptions
	{
		public bool AllowToggleOverstrikeMode { get; set; }
		public bool AllowScrollBelowDocument { get; set; }
		public bool InheritWordWrapIndentation { get; set; } = true;
		public bool EnableVirtualSpace { get; set; }
		public bool EnableTextDragDrop { get; set; } = true;
		public bool ConvertTabsToSpaces { get; set; }
		public int IndentationSize { get; set; } = 4;
		public bool ShowBoxForControlCharacters { get; set; } = true;
		public bool EnableHyperlinks { get; set; } = true;
		public bool EnableEmailHyperlinks { get; set; } = true;

		/// <summary>When set, vertical scrolling stops at whole lines, so that the top line is never cut.</summary>
		public bool NoPartialScrollViewportTopLine { get; set; }
	}

	public class TextEditor : Control
	{
		static TextEditor()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
			FocusableProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(false));
		}

		public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(nameof(Document), typeof(TextDocument), typeof(TextEditor),
			new FrameworkPropertyMetadata(null, (d, e) => ((TextEditor)d).TextArea.Document = (TextDocument)e.NewValue));
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(TextEditor),
			new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.IsReadOnly = (bool)e.NewValue));
		public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor),
			new FrameworkPropertyMetadata(ScrollBarVisibility.Visible));
		public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor),
			new FrameworkPropertyMetadata(ScrollBarVisibility.Visible));

		public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor),
			new FrameworkPropertyMetadata(null, (d, e) => ((TextEditor)d).OnSyntaxHighlightingChanged((IHighlightingDefinition)e.NewValue)));
		public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
			new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).OnShowLineNumbersChanged((bool)e.NewValue)));

		private HighlightingColorizer m_Colorizer;
		private LineNumberMargin m_LineNumberMargin;

		public TextEditor() : this(new TextArea()) { }

		protected TextEditor(TextArea textArea)
		{
			TextArea = textArea;
			Document = new TextDocument();
		}

		public TextArea TextArea { get; }
		public TextEditorOptions Options { get => TextArea.Options; set => TextArea.Options = value; }
		public TextDocument Document { get => (TextDocument)GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
		public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

		public string Text
		{
			get => Document?.Text ?? string.Empty;
			set
			{
				// When no document is set, this stub creates a new one, unlike AvalonEdit's
				// TextEditor, which throws an InvalidOperationException.
				Document ??= new TextDocument();
				Document.Text = value ?? string.Empty;
				CaretOffset = 0;
				TextArea.ClearSelection();
			}
		}

		public int CaretOffset { get => TextArea.Caret.Offset; set => TextArea.Caret.Offset = value; }
		public IHighlightingDefinition SyntaxHighlighting { get => (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); set => SetValue(SyntaxHighlightingProperty, value); }
		public bool ShowLineNumbers { get => (bool)GetValue(ShowLineNumbersProperty); set => SetValue(ShowLineNumbersProperty, value); }

		private void OnSyntaxHighlightingChanged(IHighlightingDefinition definition)
		{
			if (m_Colorizer != null)
				TextArea.TextView.LineTransformers.Remove(m_Colorizer);
			m_Colorizer = (definition == null) ? null : new HighlightingColorizer(definition);
			if (m_Colorizer != null)
				TextArea.TextView.LineTransformers.Insert(0, m_Colorizer);
		}

		private void OnShowLineNumbersChanged(bool bShow)
		{
			// Only the line-number margin is added and removed here; AvalonEdit also inserts a
			// dotted separator line after the margin and removes both together.
			if (bShow)
				TextArea.LeftMargins.Insert(0, m_LineNumberMargin ??= new LineNumberMargin());
			else if (m_LineNumberMargin != null)
				TextArea.LeftMargins.Remove(m_LineNumberMargin);
		}
		public int LineCount => Document?.LineCount ?? 1;

		public int SelectionStart
		{
			get => TextArea.Selection.IsEmpty ? CaretOffset : TextArea.Selection.SurroundingSegment.Offset;
			set => Select(value, SelectionLength);
		}

		public int SelectionLength
		{
			get => TextArea.Selection.IsEmpty ? 0 : TextArea.Selection.SurroundingSegment.Length;
			set => Select(SelectionStart, value);
		}

		public string SelectedText => TextArea.Selection.GetText();

		/// <summary>
		/// This stub does not check the range, unlike AvalonEdit, which throws
		/// ArgumentOutOfRangeException when the start lies outside the document or the length is
		/// negative or runs past its end.
		/// </summary>
		public void Select(int iStart, int iLength)
		{
			TextArea.Selection = Selection.Create(TextArea, iStart, iStart + iLength);
			CaretOffset = iStart + iLength;
		}

		public void Copy() => ApplicationCommands.Copy.Execute(null, TextArea);

		/// <summary>
		/// With no document this stub does nothing, where AvalonEdit throws an
		/// InvalidOperationException.
		/// </summary>
		public void AppendText(string strText) => Document?.Insert(Document.TextLength, strText);
		public void Clear() => Text = string.Empty;
		public void SelectAll() => TextArea.Selection = Selection.Create(TextArea, 0, Document?.TextLength ?? 0);
		public void ScrollToEnd() => TextArea.TextView.SetVerticalOffset(double.MaxValue);
		public void ScrollToHorizontalOffset(double dOffset) => TextArea.TextView.SetHorizontalOffset(dOffset);
		public void ScrollToHome() => TextArea.TextView.SetVerticalOffset(0);
		public void LineUp() => TextArea.TextView.LineUp();
		public void LineDown() => TextArea.TextView.LineDown();
		public void LineLeft() => TextArea.TextView.LineLeft();
		public void LineRight() => TextArea.TextView.LineRight();
		public void PageUp() => TextArea.TextView.PageUp();
		public void PageDown() => TextArea.TextView.PageDown();

		/// <summary>Kept for the program; the stand-in's text view does not wrap lines.</summary>
		public bool WordWrap { get; set; }

		/// <summary>Writes the text to a file (UTF-8).</summary>
		public void Save(string strFileName) => File.WriteAllText(strFileName, Text, new UTF8Encoding(false));
	}
}
