// Stand-in for ICSharpCode.AvalonEdit: the editing part (ICSharpCode.AvalonEdit.Editing) - the text area
// (text view, left margins, caret, selection, keyboard and mouse input, the clipboard commands), the
// selections, and the margins (base class, line numbers).
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
	public enum MouseSelectionMode { None, Normal, Rectangular }

	public interface ITextAreaInputHandler
	{
		void Attach();
		void Detach();
	}

	/// <summary>A selected range; for a rectangle selection, one per line with its visual columns.</summary>
	public sealed class SelectionSegment : ISegment
	{
		public SelectionSegment(int iStartOffset, int iEndOffset, int iStartVisualColumn = -1, int iEndVisualColumn = -1)
		{
			StartOffset = Math.Min(iStartOffset, iEndOffset);
			EndOffset = Math.Max(iStartOffset, iEndOffset);
			StartVisualColumn = iStartVisualColumn;
			EndVisualColumn = iEndVisualColumn;
		}

		public int StartOffset { get; }
		public int EndOffset { get; }
		public int StartVisualColumn { get; }
		public int EndVisualColumn { get; }
		public int Offset => StartOffset;
		public int Length => EndOffset - StartOffset;
	}

	public class Selection
	{
		private readonly List<SelectionSegment> m_LIST_Segments;

		protected Selection(TextArea textArea, IEnumerable<SelectionSegment> segments)
		{
			TextArea = textArea;
			m_LIST_Segments = segments.ToList();
		}

		public TextArea TextArea { get; }
		public IEnumerable<SelectionSegment> Segments => m_LIST_Segments;
		public virtual bool IsEmpty => m_LIST_Segments.All(s => s.Length == 0);
		public ISegment SurroundingSegment => (m_LIST_Segments.Count == 0) ? null
			: new SelectionSegment(m_LIST_Segments.Min(s => s.StartOffset), m_LIST_Segments.Max(s => s.EndOffset));

		/// <summary>A simple selection between two offsets (an empty one when they are equal).</summary>
		public static Selection Create(TextArea textArea, int iStartOffset, int iEndOffset)
			=> new Selection(textArea, iStartOffset == iEndOffset ? Enumerable.Empty<SelectionSegment>() : new[] { new SelectionSegment(iStartOffset, iEndOffset) });

		public string GetText() => string.Join(Environment.NewLine, m_LIST_Segments.Select(s => TextArea.Document.GetText(s)));

		/// <summary>Replaces the selected text (of every line of a rectangle) by the given text.</summary>
		public void ReplaceSelectionWithText(string strNewText)
		{
			TextDocument document = TextArea.Document;
			using (document.RunUpdate())
				foreach (SelectionSegment segment in m_LIST_Segments.OrderByDescending(s => s.StartOffset))
					document.Replace(segment.StartOffset, segment.Length, strNewText);
			int iCaret = m_LIST_Segments.Min(s => s.StartOffset) + strNewText.Length;
			TextArea.ClearSelection();
			TextArea.Caret.Offset = iCaret;
		}
	}

	/// <summary>A selection of the same visual columns on each line between two positions.</summary>
	public sealed class RectangleSelection : Selection
	{
		public RectangleSelection(TextArea textArea, TextViewPosition start, TextViewPosition end) : base(textArea, CreateSegments(textArea.Document, start, end)) { }

		public override bool IsEmpty => Segments.All(s => s.StartVisualColumn == s.EndVisualColumn);

		private static IEnumerable<SelectionSegment> CreateSegments(TextDocument document, TextViewPosition start, TextViewPosition end)
		{
			int iLeft = Math.Min(start.VisualColumn, end.VisualColumn), iRight = Math.Max(start.VisualColumn, end.VisualColumn);
			for (int i = Math.Min(start.Line, end.Line); i <= Math.Max(start.Line, end.Line); i++)
			{
				DocumentLine line = document.GetLineByNumber(i);
				yield return new SelectionSegment(line.Offset + Math.Min(iLeft, line.Length), line.Offset + Math.Min(iRight, line.Length), iLeft, iRight);
			}
		}
	}

	/// <summary>The insertion point: a line, a column and a visual column (which may lie past the line's end, in virtual space).</summary>
	public sealed class Caret
	{
		private readonly TextArea m_TextArea;
		private TextViewPosition m_Position = new TextViewPosition(1, 1, 0);

		internal Caret(TextArea textArea) { m_TextArea = textArea; }

		public TextViewPosition Position
		{
			get => m_Position;
			set
			{
				if (m_TextArea.Document is TextDocument document)
				{
					int iLine = Math.Clamp(value.Line, 1, document.LineCount);
					int iColumn = Math.Clamp(value.Column, 1, document.GetLineByNumber(iLine).Length + 1);
					value = new TextViewPosition(iLine, iColumn, (value.VisualColumn < 0 || !m_TextArea.Options.EnableVirtualSpace) ? iColumn - 1 : value.VisualColumn);
				}
				m_Position = value;
				m_TextArea.CaretLayer.InvalidateVisual();
			}
		}

		public int Line => m_Position.Line;
		public int Column => m_Position.Column;
		public int VisualColumn => m_Position.VisualColumn;

		public int Offset
		{
			get
			{
				if (!(m_TextArea.Document is TextDocument document))
					return 0;
				DocumentLine line = document.GetLineByNumber(Math.Clamp(m_Position.Line, 1, document.LineCount));
				return line.Offset + Math.Min(m_Position.Column - 1, line.Length);
			}
			set
			{
				if (!(m_TextArea.Document is TextDocument document))
					return;
				value = Math.Clamp(value, 0, document.TextLength);
				DocumentLine line = document.GetLineByOffset(value);
				Position = new TextViewPosition(line.LineNumber, value - line.Offset + 1, value - line.Offset);
			}
		}

		/// <summary>Scrolls the text view so that the caret is visible.</summary>
		public void BringCaretToView()
		{
			TextView view = m_TextArea.TextView;
			// The rectangle is estimated from the visual column times WideSpaceWidth and the line
			// number times DefaultLineHeight, unlike AvalonEdit, which takes the caret's place
			// from the laid-out visual line, so results differ with proportional fonts, wrapping
			// or folding.
			view.MakeVisible(new Rect(VisualColumn * view.WideSpaceWidth, (Line - 1) * view.DefaultLineHeight, view.WideSpaceWidth, view.DefaultLineHeight));
		}
	}

	/// <summary>Hosts the text view (in a scroll viewer) with its left margins, and handles the caret, the selection and the user's input.</summary>
	public class TextArea : Control
	{
		static TextArea()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(TextArea), new FrameworkPropertyMetadata(typeof(TextArea)));
			FocusableProperty.OverrideMetadata(typeof(TextArea), new FrameworkPropertyMetadata(true));
		}

		private Selection m_Selection;

		public static readonly DependencyProperty SelectionBrushProperty = DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(TextArea),
			new FrameworkPropertyMetadata(SystemColors.HighlightBrush, (d, e) => ((TextArea)d).TextView.InvalidateVisual()));

		public TextArea()
		{
			TextView = new TextView { TextArea = this };
			Caret = new Caret(this);
			m_Selection = Selection.Create(this, 0, 0);
			CaretLayer = new CaretLayerElement(this);
			TextView.InsertLayer(CaretLayer, KnownLayer.Caret, LayerInsertionPosition.Replace);
			LeftMargins.CollectionChanged += (s, e) =>
			{
				foreach (AbstractMargin margin in LeftMargins.OfType<AbstractMargin>())
					margin.TextView = TextView;
			};
			ActiveInputHandler = new DefaultInputHandler(this);
			ActiveInputHandler.Attach();
		}

		public TextView TextView { get; }
		public Caret Caret { get; }
		internal UIElement CaretLayer { get; }
		public ObservableCollection<UIElement> LeftMargins { get; } = new ObservableCollection<UIElement>();
		public ITextAreaInputHandler ActiveInputHandler { get; set; }
		public object IndentationStrategy { get; set; }
		public MouseSelectionMode MouseSelectionMode { get; set; }
		public bool IsReadOnly { get; set; }
		public Brush SelectionBrush { get => (Brush)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
		public TextEditorOptions Options { get => TextView.Options; set => TextView.Options = value ?? new TextEditorOptions(); }

		public TextDocument Document
		{
			get => TextView.Document;
			set
			{
				TextView.Document = value;
				ClearSelection();
				Caret.Position = new TextViewPosition(1, 1, 0);
			}
		}

		public event EventHandler SelectionChanged;

		public Selection Selection
		{
			get => m_Selection;
			set
			{
				m_Selection = value ?? Selection.Create(this, 0, 0);
				TextView.InvalidateVisual();
				SelectionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public void ClearSelection()
		{
			if (!m_Selection.IsEmpty)
				Selection = null;
		}

		/// <summary>Types or pastes text at the caret (after filling virtual space with blanks), replacing the selection.</summary>
		public void PerformTextInput(string strText)
		{
			if (Document == null || IsReadOnly || string.IsNullOrEmpty(strText))
				return;
			if (!Selection.IsEmpty)
				Selection.ReplaceSelectionWithText(strText);
			else
			{
				int iOffset = Caret.Offset;
				DocumentLine line = Document.GetLineByOffset(iOffset);
				if (iOffset == line.EndOffset && Caret.VisualColumn > line.Length)
					strText = new string(' ', Caret.VisualColumn - line.Length) + strText;
				Document.Insert(iOffset, strText);
				Caret.Offset = iOffset + strText.Length;
			}
			Caret.BringCaretToView();
		}

		internal void DrawSelection(TextView view, DrawingContext dc)
		{
			if (m_Selection.IsEmpty || Document == null)
				return;
			foreach (SelectionSegment segment in m_Selection.Segments)
			{
				DocumentLine startLine = Document.GetLineByOffset(segment.StartOffset), endLine = Document.GetLineByOffset(segment.EndOffset);
				// Only the lines on screen are drawn.
				int iFirstVisible = (int)(view.VerticalOffset / view.DefaultLineHeight) + 1, iLastVisible = (int)((view.VerticalOffset + view.ViewportHeight) / view.DefaultLineHeight) + 1;
				for (int i = Math.Max(startLine.LineNumber, iFirstVisible); i <= Math.Min(endLine.LineNumber, iLastVisible); i++)
				{
					DocumentLine line = Document.GetLineByNumber(i);
					bool bRectangle = (segment.StartVisualColumn >= 0);
					int iStartColumn = bRectangle ? segment.StartVisualColumn : (i == startLine.LineNumber ? segment.StartOffset - line.Offset : 0);
					int iEndColumn = bRectangle ? segment.EndVisualColumn : (i == endLine.LineNumber ? segment.EndOffset - line.Offset : line.Length + 1);
					Point ptStart = view.GetVisualPosition(i, iStartColumn), ptEnd = view.GetVisualPosition(i, iEndColumn);
					dc.DrawRectangle(SelectionBrush, null, new Rect(ptStart, new Point(Math.Max(ptEnd.X, ptStart.X), ptStart.Y + view.DefaultLineHeight)));
				}
			}
		}

		/// <summary>Draws the caret as a thin line while the text area has the keyboard focus.</summary>
		private sealed class CaretLayerElement : UIElement
		{
			private readonly TextArea m_TextArea;

			public CaretLayerElement(TextArea textArea)
			{
				m_TextArea = textArea;
				IsHitTestVisible = false;
				textArea.IsKeyboardFocusedChanged += (s, e) => InvalidateVisual();
			}

			/// <summary>
			/// The caret is drawn as a steady line while focused, unlike AvalonEdit's caret, which
			/// blinks.
			/// </summary>
			protected override void OnRender(DrawingContext dc)
			{
				if (!m_TextArea.IsKeyboardFocused || m_TextArea.Document == null)
					return;
				Caret caret = m_TextArea.Caret;
				Point pt = m_TextArea.TextView.GetVisualPosition(Math.Clamp(caret.Line, 1, m_TextArea.Document.LineCount), caret.VisualColumn);
				dc.DrawRectangle(TextElement.GetForeground(m_TextArea) ?? Brushes.Black, null, new Rect(pt.X, pt.Y, 1, m_TextArea.TextView.DefaultLineHeight));
			}
		}

		/// <summary>Mouse selection (Alt: rectangle), caret and editing keys, typed text and the clipboard commands.</summary>
		private sealed class DefaultInputHandler : ITextAreaInputHandler
		{
			private readonly TextArea m_TextArea;
			private readonly CommandBinding[] ARR_Bindings;
			private TextViewPosition m_SelectionStart;

			public DefaultInputHandler(TextArea textArea)
			{
				m_TextArea = textArea;
				// Only Copy, Cut, Paste and SelectAll are bound, unlike AvalonEdit's text area,
				// which also handles Undo, Redo and further editing commands. Copy here puts plain
				// text only, while AvalonEdit also adds an HTML form.
				ARR_Bindings = new[]
				{
					new CommandBinding(ApplicationCommands.Copy, (s, e) => Clipboard.SetText(m_TextArea.Selection.GetText()), (s, e) => e.CanExecute = !m_TextArea.Selection.IsEmpty),
					new CommandBinding(ApplicationCommands.Cut, (s, e) =>
					{
						Clipboard.SetText(m_TextArea.Selection.GetText());
						m_TextArea.Selection.ReplaceSelectionWithText(string.Empty);
					}, (s, e) => e.CanExecute = !m_TextArea.Selection.IsEmpty && !m_TextArea.IsReadOnly),
					new CommandBinding(ApplicationCommands.Paste, (s, e) => m_TextArea.PerformTextInput(Clipboard.GetText()), (s, e) => e.CanExecute = !m_TextArea.IsReadOnly && Clipboard.ContainsText()),
					new CommandBinding(ApplicationCommands.SelectAll, (s, e) => m_TextArea.Selection = Selection.Create(m_TextArea, 0, m_TextArea.Document?.TextLength ?? 0)),
				};
			}

			public void Attach()
			{
				m_TextArea.CommandBindings.AddRange(ARR_Bindings);
				m_TextArea.MouseLeftButtonDown += OnMouseLeftButtonDown;
				m_TextArea.MouseMove += OnMouseMove;
				m_TextArea.MouseLeftButtonUp += OnMouseLeftButtonUp;
				m_TextArea.KeyDown += OnKeyDown;
				m_TextArea.TextInput += OnTextInput;
				m_TextArea.QueryCursor += OnQueryCursor;
			}

			public void Detach()
			{
				foreach (CommandBinding binding in ARR_Bindings)
					m_TextArea.CommandBindings.Remove(binding);
				m_TextArea.MouseLeftButtonDown -= OnMouseLeftButtonDown;
				m_TextArea.MouseMove -= OnMouseMove;
				m_TextArea.MouseLeftButtonUp -= OnMouseLeftButtonUp;
				m_TextArea.KeyDown -= OnKeyDown;
				m_TextArea.TextInput -= OnTextInput;
				m_TextArea.QueryCursor -= OnQueryCursor;
			}

			private void OnQueryCursor(object sender, QueryCursorEventArgs e)
			{
				if (!e.Handled)
				{
					e.Cursor = Cursors.IBeam;
					e.Handled = true;
				}
			}

			/// <summary>
			/// A click only places the caret and starts a drag selection; double and triple clicks
			/// select nothing more, unlike AvalonEdit, which selects the word or the line.
			/// </summary>
			private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
			{
				if (e.Handled || !(m_TextArea.TextView.GetPosition(e.GetPosition(m_TextArea.TextView)) is TextViewPosition pos))
					return;
				m_TextArea.Focus();
				m_TextArea.ClearSelection();
				m_TextArea.Caret.Position = m_SelectionStart = pos;
				m_TextArea.MouseSelectionMode = (Keyboard.Modifiers & ModifierKeys.Alt) != 0 ? MouseSelectionMode.Rectangular : MouseSelectionMode.Normal;
				m_TextArea.CaptureMouse();
				e.Handled = true;
			}

			private void OnMouseMove(object sender, MouseEventArgs e)
			{
				if (m_TextArea.MouseSelectionMode == MouseSelectionMode.None || e.LeftButton != MouseButtonState.Pressed
					|| !(m_TextArea.TextView.GetPosition(e.GetPosition(m_TextArea.TextView)) is TextViewPosition pos))
					return;
				DocumentLine startLine = m_TextArea.Document.GetLineByNumber(m_SelectionStart.Line);
				int iStart = startLine.Offset + Math.Min(m_SelectionStart.Column - 1, startLine.Length);
				m_TextArea.Caret.Position = pos;
				m_TextArea.Selection = (m_TextArea.MouseSelectionMode == MouseSelectionMode.Rectangular)
					? new RectangleSelection(m_TextArea, m_SelectionStart, pos) : Selection.Create(m_TextArea, iStart, m_TextArea.Caret.Offset);
			}

			private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
			{
				m_TextArea.MouseSelectionMode = MouseSelectionMode.None;
				m_TextArea.ReleaseMouseCapture();
			}

			private void OnTextInput(object sender, TextCompositionEventArgs e)
			{
				if (e.Handled || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
					return;
				m_TextArea.PerformTextInput(e.Text);
				e.Handled = true;
			}

			private void OnKeyDown(object sender, KeyEventArgs e)
			{
				TextDocument document = m_TextArea.Document;
				if (e.Handled || document == null)
					return;
				int iOffset = m_TextArea.Caret.Offset;
				DocumentLine line = document.GetLineByOffset(iOffset);
				int iNewOffset;
				// Only arrows, Home, End, Back, Delete, Enter and Tab are handled, unlike
				// AvalonEdit, which also has Ctrl word moves, PageUp/PageDown and moves to the
				// document's start and end.
				switch (e.Key)
				{
				case Key.Left: iNewOffset = Math.Max(0, iOffset - 1); break;
				case Key.Right: iNewOffset = Math.Min(document.TextLength, iOffset + 1); break;
				case Key.Home: iNewOffset = line.Offset; break;
				case Key.End: iNewOffset = line.EndOffset; break;
				case Key.Up:
				case Key.Down:
					DocumentLine target = (e.Key == Key.Up) ? line.PreviousLine : line.NextLine;
					iNewOffset = (target == null) ? iOffset : target.Offset + Math.Min(iOffset - line.Offset, target.Length);
					break;
				case Key.Back:
				case Key.Delete:
					// A selection is removed even when IsReadOnly is set, unlike AvalonEdit, which
					// refuses edits in a read-only text area.
					if (!m_TextArea.Selection.IsEmpty)
						m_TextArea.Selection.ReplaceSelectionWithText(string.Empty);
					else if (!m_TextArea.IsReadOnly && (e.Key == Key.Back ? iOffset > 0 : iOffset < document.TextLength))
					{
						// A line break is removed whole.
						DocumentLine lineAt = (e.Key == Key.Back && iOffset == line.Offset) ? line.PreviousLine : line;
						int iLength = (iOffset == (e.Key == Key.Back ? line.Offset : line.EndOffset)) ? lineAt.DelimiterLength : 1;
						int iRemoveAt = (e.Key == Key.Back) ? iOffset - iLength : iOffset;
						document.Remove(iRemoveAt, iLength);
						m_TextArea.Caret.Offset = iRemoveAt;
					}
					e.Handled = true;
					return;
				case Key.Enter:
					m_TextArea.PerformTextInput(Environment.NewLine);
					e.Handled = true;
					return;
				case Key.Tab:
					// Tab always inserts at the caret, unlike AvalonEdit, which indents the
					// selected lines when a selection spans several lines.
					m_TextArea.PerformTextInput(m_TextArea.Options.ConvertTabsToSpaces ? new string(' ', m_TextArea.Options.IndentationSize) : "\t");
					e.Handled = true;
					return;
				default:
					return;
				}
				// Shift extends the selection from its other end.
				ISegment selected = m_TextArea.Selection.SurroundingSegment;
				int iAnchor = (selected == null) ? iOffset : (selected.Offset == iOffset ? selected.EndOffset : selected.Offset);
				m_TextArea.Caret.Offset = iNewOffset;
				m_TextArea.Selection = ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? Selection.Create(m_TextArea, iAnchor, iNewOffset) : null;
				m_TextArea.Caret.BringCaretToView();
				e.Handled = true;
			}
		}
	}

	/// <summary>A margin shown left of the text view; it is given its text view when added to <see cref="TextArea.LeftMargins"/>.</summary>
	public abstract class AbstractMargin : FrameworkElement
	{
		private TextView m_TextView;

		public TextView TextView
		{
			get => m_TextView;
			set
			{
				if (m_TextView != value)
				{
					TextView old = m_TextView;
					m_TextView = value;
					OnTextViewChanged(old, value);
				}
			}
		}

		public TextDocument Document => m_TextView?.Document;

		protected virtual void OnTextViewChanged(TextView oldTextView, TextView newTextView)
		{
			if (oldTextView != null)
				oldTextView.ScrollOffsetChanged -= TextView_Changed;
			if (newTextView != null)
				newTextView.ScrollOffsetChanged += TextView_Changed;
		}

		private void TextView_Changed(object sender, EventArgs e) => InvalidateVisual();
	}

	/// <summary>Shows the numbers of the visible lines.</summary>
	public class LineNumberMargin : AbstractMargin
	{
		private FormattedText Format(string strText) => new FormattedText(strText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
			new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
			TextElement.GetFontSize(this), Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);

		protected override Size MeasureOverride(Size availableSize)
			=> new Size(Format(new string('9', Math.Max(2, (Document?.LineCount ?? 1).ToString().Length))).Width + 8, 0);

		/// <summary>
		/// Clicking a number does nothing here, unlike AvalonEdit's line number margin, which
		/// selects that line.
		/// </summary>
		protected override void OnRender(DrawingContext dc)
		{
			if (TextView?.Document == null)
				return;
			TextView.EnsureVisualLines();
			foreach (VisualLine line in TextView.VisualLines)
			{
				FormattedText text = Format(line.FirstDocumentLine.LineNumber.ToString());
				dc.DrawText(text, new Point(RenderSize.Width - text.Width - 4, line.VisualTop - TextView.VerticalOffset));
			}
		}

		protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
		{
			if (oldTextView != null)
				oldTextView.VisualLinesChanged -= TextView_VisualLinesChanged;
			base.OnTextViewChanged(oldTextView, newTextView);
			if (newTextView != null)
				newTextView.VisualLinesChanged += TextView_VisualLinesChanged;
		}

		private void TextView_VisualLinesChanged(object sender, EventArgs e)
		{
			InvalidateMeasure();
			InvalidateVisual();
		}
	}
}
