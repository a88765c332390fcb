// Stand-in for ICSharpCode.AvalonEdit: the rendering part (ICSharpCode.AvalonEdit.Rendering) - a scrollable
// WPF text view that formats each visible document line with WPF's TextFormatter (one TextLine per line,
// all lines one height), line transformers that colour parts of a line, background renderers and layers.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering
{
	/// <summary>
	/// Imitates the rendering side of AvalonEdit with fixed-height lines that never wrap. The view
	/// builds one VisualLine for each visible document line, runs the line transformers over a
	/// single element covering the whole line, and formats the result as one TextLine. Line
	/// positions are simply line number times DefaultLineHeight rather than values read from a
	/// height tree, so folding and lines of other heights have no effect. Every Redraw overload
	/// drops all cached visual lines.
	/// </summary>
	public enum KnownLayer { Background, Selection, Text, Caret }

	public enum LayerInsertionPosition { Below, Replace, Above }

	public enum VisualYPosition { LineTop, TextTop, LineBottom, LineMiddle, TextBottom, TextMiddle, Baseline }

	public interface IBackgroundRenderer
	{
		KnownLayer Layer { get; }
		void Draw(TextView textView, DrawingContext drawingContext);
	}

	/// <summary>What a transformer gets while a visual line is built.</summary>
	public interface ITextRunConstructionContext
	{
		TextDocument Document { get; }
		TextView TextView { get; }
		VisualLine VisualLine { get; }
	}

	public interface IVisualLineTransformer
	{
		void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements);
	}

	/// <summary>Text run properties whose brushes, typeface and decorations a transformer can change.</summary>
	public class VisualLineElementTextRunProperties : TextRunProperties
	{
		private readonly double m_dFontSize;
		private readonly CultureInfo m_Culture;
		private Brush m_BackgroundBrush, m_ForegroundBrush;
		private Typeface m_Typeface;
		private TextDecorationCollection m_TextDecorations;

		public VisualLineElementTextRunProperties(Typeface typeface, double dFontSize, Brush foreground, CultureInfo culture)
		{
			m_Typeface = typeface;
			m_dFontSize = dFontSize;
			m_ForegroundBrush = foreground;
			m_Culture = culture;
		}

		public VisualLineElementTextRunProperties Clone() => (VisualLineElementTextRunProperties)MemberwiseClone();

		public override Brush BackgroundBrush => m_BackgroundBrush;
		public override Brush ForegroundBrush => m_ForegroundBrush;
		public override Typeface Typeface => m_Typeface;
		public override double FontRenderingEmSize => m_dFontSize;
		public override double FontHintingEmSize => m_dFontSize;
		public override TextDecorationCollection TextDecorations => m_TextDecorations;
		public override TextEffectCollection TextEffects => null;
		public override CultureInfo CultureInfo => m_Culture;

		public void SetBackgroundBrush(Brush value) => m_BackgroundBrush = value;
		public void SetForegroundBrush(Brush value) => m_ForegroundBrush = value;
		public void SetTypeface(Typeface value) => m_Typeface = value;
		public void SetTextDecorations(TextDecorationCollection value) => m_TextDecorations = value;
	}

	/// <summary>A run of a visual line that shares its text run properties.</summary>
	public class VisualLineElement
	{
		internal VisualLineElement(int iRelativeTextOffset, int iLength, VisualLineElementTextRunProperties properties)
		{
			RelativeTextOffset = iRelativeTextOffset;
			VisualLength = iLength;
			TextRunProperties = properties;
		}

		public int RelativeTextOffset { get; }
		public int VisualLength { get; private set; }
		public VisualLineElementTextRunProperties TextRunProperties { get; }

		/// <summary>Splits off the part from the given relative offset into a new element.</summary>
		internal VisualLineElement SplitAt(int iRelativeOffset)
		{
			var second = new VisualLineElement(iRelativeOffset, RelativeTextOffset + VisualLength - iRelativeOffset, TextRunProperties.Clone());
			VisualLength = iRelativeOffset - RelativeTextOffset;
			return second;
		}
	}

	/// <summary>A line transformer that colours parts of each document line (<see cref="ChangeLinePart"/> in <see cref="ColorizeLine"/>).</summary>
	public abstract class DocumentColorizingTransformer : IVisualLineTransformer
	{
		private int m_iLineStartOffset;

		protected IList<VisualLineElement> CurrentElements { get; private set; }
		protected ITextRunConstructionContext CurrentContext { get; private set; }

		public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
		{
			CurrentContext = context;
			CurrentElements = elements;
			m_iLineStartOffset = context.VisualLine.FirstDocumentLine.Offset;
			try { ColorizeLine(context.VisualLine.FirstDocumentLine); }
			finally
			{
				CurrentElements = null;
				CurrentContext = null;
			}
		}

		protected abstract void ColorizeLine(DocumentLine line);

		/// <summary>Applies the action to the part of the current line between two document offsets, splitting elements at the ends.</summary>
		protected void ChangeLinePart(int iStartOffset, int iEndOffset, Action<VisualLineElement> action)
		{
			int iStart = iStartOffset - m_iLineStartOffset, iEnd = iEndOffset - m_iLineStartOffset;
			IList<VisualLineElement> elements = CurrentElements;
			for (int i = 0; i < elements.Count && iStart < iEnd; i++)
			{
				VisualLineElement e = elements[i];
				int iElementStart = e.RelativeTextOffset, iElementEnd = e.RelativeTextOffset + e.VisualLength;
				if (iElementEnd <= iStart || iElementStart >= iEnd)
					continue;
				if (iElementStart < iStart)
				{
					elements.Insert(i + 1, e.SplitAt(iStart));
					continue;
				}
				if (iElementEnd > iEnd)
					elements.Insert(i + 1, e.SplitAt(iEnd));
				action(e);
			}
		}
	}

	/// <summary>One document line as shown by the text view: its elements and its formatted text line.</summary>
	public sealed class VisualLine
	{
		private readonly TextView m_TextView;
		private readonly List<TextLine> m_LIST_TextLines = new List<TextLine>();

		internal VisualLine(TextView textView, DocumentLine line)
		{
			m_TextView = textView;
			FirstDocumentLine = line;
		}

		public DocumentLine FirstDocumentLine { get; }
		public int StartOffset => FirstDocumentLine.Offset;
		public bool IsDisposed { get; internal set; }
		public double VisualTop => (FirstDocumentLine.LineNumber - 1) * m_TextView.DefaultLineHeight;
		public double Height => m_TextView.DefaultLineHeight;
		public int VisualLength { get; private set; }
		public ReadOnlyCollection<VisualLineElement> Elements { get; private set; }
		public ReadOnlyCollection<TextLine> TextLines => m_LIST_TextLines.AsReadOnly();

		internal void Construct(TextDocument document, VisualLineElementTextRunProperties defaultProperties, IEnumerable<IVisualLineTransformer> transformers)
		{
			string strText = document.GetText(FirstDocumentLine);
			VisualLength = strText.Length;
			List<VisualLineElement> LIST_Elements = new List<VisualLineElement>();
			if (strText.Length > 0)
				LIST_Elements.Add(new VisualLineElement(0, strText.Length, defaultProperties.Clone()));
			var context = new ConstructionContext(document, m_TextView, this);
			foreach (IVisualLineTransformer transformer in transformers)
				transformer.Transform(context, LIST_Elements);
			Elements = LIST_Elements.AsReadOnly();

			foreach (TextLine old in m_LIST_TextLines)
				old.Dispose();
			m_LIST_TextLines.Clear();
			var source = new LineTextSource(strText, LIST_Elements, defaultProperties);
			m_LIST_TextLines.Add(m_TextView.Formatter.FormatLine(source, 0, 32000, new LineParagraphProperties(defaultProperties, m_TextView.DefaultLineHeight), null));
		}

		/// <summary>
		/// The column argument is ignored and the single text line built in Construct is returned,
		/// whereas AvalonEdit picks whichever wrapped text line holds the column.
		/// </summary>
		public TextLine GetTextLine(int iVisualColumn) => m_LIST_TextLines[0];

		public double GetTextLineVisualXPosition(TextLine textLine, int iVisualColumn)
		{
			if (iVisualColumn <= VisualLength)
				return textLine.GetDistanceFromCharacterHit(new CharacterHit(iVisualColumn, 0));
			return textLine.WidthIncludingTrailingWhitespace + (iVisualColumn - VisualLength) * m_TextView.WideSpaceWidth;
		}

		public double GetTextLineVisualYPosition(TextLine textLine, VisualYPosition enPosition)
		{
			double dTop = VisualTop;
			return enPosition switch
			{
				VisualYPosition.LineTop or VisualYPosition.TextTop => dTop,
				VisualYPosition.LineBottom or VisualYPosition.TextBottom => dTop + Height,
				VisualYPosition.LineMiddle or VisualYPosition.TextMiddle => dTop + Height / 2,
				_ => dTop + textLine.Baseline,
			};
		}

		/// <summary>The visual column at an x position of the text line: the nearest column boundary, or the column
		/// the position lies in; past the text, a column in virtual space when the options allow it.</summary>
		public int GetVisualColumn(TextLine textLine, double dX, bool nearestColumn)
		{
			if (dX > textLine.WidthIncludingTrailingWhitespace)
			{
				if (!m_TextView.Options.EnableVirtualSpace || m_TextView.WideSpaceWidth <= 0)
					return VisualLength;
				double dColumns = (dX - textLine.WidthIncludingTrailingWhitespace) / m_TextView.WideSpaceWidth;
				return VisualLength + (int)(nearestColumn ? Math.Round(dColumns) : Math.Floor(dColumns));
			}
			CharacterHit hit = textLine.GetCharacterHitFromDistance(dX);
			return Math.Min(VisualLength, hit.FirstCharacterIndex + (nearestColumn ? hit.TrailingLength : 0));
		}

		/// <summary>
		/// Here a visual column maps one-to-one to a character and is only clamped to the line
		/// length, unlike AvalonEdit, which maps through the elements, where an inline object or
		/// folded section can span a different number of columns than characters. Column 12 on a
		/// 10-character line gives 10.
		/// </summary>
		public int GetRelativeOffset(int iVisualColumn) => Math.Min(iVisualColumn, VisualLength);

		internal void Draw(DrawingContext dc, Point origin)
		{
			foreach (TextLine textLine in m_LIST_TextLines)
				textLine.Draw(dc, origin, InvertAxes.None);
		}

		private sealed class ConstructionContext : ITextRunConstructionContext
		{
			public ConstructionContext(TextDocument document, TextView textView, VisualLine visualLine) { Document = document; TextView = textView; VisualLine = visualLine; }
			public TextDocument Document { get; }
			public TextView TextView { get; }
			public VisualLine VisualLine { get; }
		}

		private sealed class LineTextSource : TextSource
		{
			private readonly string m_strText;
			private readonly List<VisualLineElement> m_LIST_Elements;
			private readonly TextRunProperties m_DefaultProperties;

			public LineTextSource(string strText, List<VisualLineElement> elements, TextRunProperties defaultProperties)
			{
				m_strText = strText;
				m_LIST_Elements = elements;
				m_DefaultProperties = defaultProperties;
			}

			public override TextRun GetTextRun(int iTextSourceCharacterIndex)
			{
				foreach (VisualLineElement e in m_LIST_Elements)
				{
					int iEnd = e.RelativeTextOffset + e.VisualLength;
					if (iTextSourceCharacterIndex >= e.RelativeTextOffset && iTextSourceCharacterIndex < iEnd)
						return new TextCharacters(m_strText, iTextSourceCharacterIndex, iEnd - iTextSourceCharacterIndex, e.TextRunProperties);
				}
				return new TextEndOfParagraph(1, m_DefaultProperties);
			}

			public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int iTextSourceCharacterIndexLimit)
				=> new TextSpan<CultureSpecificCharacterBufferRange>(0, new CultureSpecificCharacterBufferRange(CultureInfo.CurrentCulture, new CharacterBufferRange(string.Empty, 0, 0)));

			public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int iTextSourceCharacterIndex) => iTextSourceCharacterIndex;
		}

		private sealed class LineParagraphProperties : TextParagraphProperties
		{
			private readonly TextRunProperties m_DefaultProperties;
			private readonly double m_dLineHeight;

			public LineParagraphProperties(TextRunProperties defaultProperties, double dLineHeight) { m_DefaultProperties = defaultProperties; m_dLineHeight = dLineHeight; }

			public override FlowDirection FlowDirection => FlowDirection.LeftToRight;
			public override TextAlignment TextAlignment => TextAlignment.Left;
			public override double LineHeight => 0;
			public override bool FirstLineInParagraph => true;
			public override TextRunProperties DefaultTextRunProperties => m_DefaultProperties;
			public override TextWrapping TextWrapping => TextWrapping.NoWrap;
			public override TextMarkerProperties TextMarkerProperties => null;
			public override double Indent => 0;
			/// <summary>
			/// Tab stops fall every four em sizes of the font, so a 12-point font puts them 48
			/// units apart; AvalonEdit instead uses the options' indentation size times
			/// WideSpaceWidth.
			/// </summary>
			public override double DefaultIncrementalTab => 4 * m_DefaultProperties.FontRenderingEmSize;
		}
	}

	/// <summary>Shows the lines of a document, scrolls (IScrollInfo) and draws its background renderers and layers.</summary>
	public class TextView : FrameworkElement, IScrollInfo
	{
		private readonly Dictionary<DocumentLine, VisualLine> m_DICT_VisualLines = new Dictionary<DocumentLine, VisualLine>();
		private readonly List<VisualLine> m_LIST_VisibleLines = new List<VisualLine>();
		private readonly List<(UIElement Layer, KnownLayer Position)> m_LIST_Layers = new List<(UIElement, KnownLayer)>();
		private TextDocument m_Document;
		private double m_dLineHeight = -1, m_dWideSpaceWidth = -1;
		private Size m_szExtent, m_szViewport;
		private Vector m_vScrollOffset;
		private bool m_bVisualLinesValid;

		internal TextFormatter Formatter { get; } = TextFormatter.Create();

		public TextView()
		{
			Focusable = false;
			LineTransformers.CollectionChanged += (s, e) => Redraw();
			BackgroundRenderers.CollectionChanged += (s, e) => InvalidateVisual();
		}

		/// <summary>The text area that shows this view (it draws the selection and owns the caret).</summary>
		internal TextArea TextArea { get; set; }

		public ObservableCollection<IVisualLineTransformer> LineTransformers { get; } = new ObservableCollection<IVisualLineTransformer>();
		public ObservableCollection<IBackgroundRenderer> BackgroundRenderers { get; } = new ObservableCollection<IBackgroundRenderer>();
		public TextEditorOptions Options { get; set; } = new TextEditorOptions();

		public TextDocument Document
		{
			get => m_Document;
			set
			{
				if (m_Document == value)
					return;
				if (m_Document != null)
				{
					m_Document.Changed -= Document_Changed;
					m_Document.UpdateFinished -= Document_UpdateFinished;
				}
				m_Document = value;
				if (m_Document != null)
				{
					m_Document.Changed += Document_Changed;
					m_Document.UpdateFinished += Document_UpdateFinished;
				}
				Redraw();
			}
		}

		public event EventHandler VisualLinesChanged;
		public event EventHandler ScrollOffsetChanged;

		public bool VisualLinesValid => m_bVisualLinesValid;
		public ReadOnlyCollection<VisualLine> VisualLines
		{
			get
			{
				if (!m_bVisualLinesValid)
					throw new InvalidOperationException("Visual lines are invalid; call EnsureVisualLines first.");
				return m_LIST_VisibleLines.AsReadOnly();
			}
		}

		private void Document_Changed(object sender, DocumentChangeEventArgs e)
		{
			if (!m_Document.IsInUpdate)
				Redraw();
			else
				InvalidateVisualLines();
		}

		private void Document_UpdateFinished(object sender, EventArgs e) => Redraw();

		#region Metrics

		private Typeface CurrentTypeface => new Typeface(TextElement.GetFontFamily(this), TextElement.GetFontStyle(this), TextElement.GetFontWeight(this), TextElement.GetFontStretch(this));
		private double CurrentFontSize => TextElement.GetFontSize(this);

		internal VisualLineElementTextRunProperties CreateDefaultTextRunProperties()
			=> new VisualLineElementTextRunProperties(CurrentTypeface, CurrentFontSize, TextElement.GetForeground(this) ?? Brushes.Black, CultureInfo.CurrentCulture);

		private void EnsureMetrics()
		{
			if (m_dLineHeight > 0)
				return;
			var formatted = new FormattedText("x", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CurrentTypeface, CurrentFontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
			m_dLineHeight = Math.Max(1, formatted.Height);
			m_dWideSpaceWidth = Math.Max(1, new FormattedText(" ", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CurrentTypeface, CurrentFontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace);
		}

		public double DefaultLineHeight { get { EnsureMetrics(); return m_dLineHeight; } }
		public double WideSpaceWidth { get { EnsureMetrics(); return m_dWideSpaceWidth; } }
		public double DocumentHeight => (m_Document?.LineCount ?? 0) * DefaultLineHeight;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == TextElement.FontFamilyProperty || e.Property == TextElement.FontSizeProperty || e.Property == TextElement.FontStyleProperty
				|| e.Property == TextElement.FontWeightProperty || e.Property == TextElement.FontStretchProperty || e.Property == TextElement.ForegroundProperty)
			{
				m_dLineHeight = m_dWideSpaceWidth = -1;
				Redraw();
			}
		}

		#endregion

		#region Visual lines

		private void InvalidateVisualLines()
		{
			foreach (VisualLine line in m_DICT_VisualLines.Values)
				line.IsDisposed = true;
			m_DICT_VisualLines.Clear();
			m_LIST_VisibleLines.Clear();
			m_bVisualLinesValid = false;
		}

		/// <summary>Drops all visual lines; they are built again at the next layout.</summary>
		public void Redraw()
		{
			InvalidateVisualLines();
			InvalidateMeasure();
			InvalidateVisual();
		}

		/// <summary>
		/// Both overloads ignore the segment or line and the priority, and immediately drop every
		/// visual line through Redraw(); AvalonEdit redraws only the affected lines, at the given
		/// dispatcher priority.
		/// </summary>
		public void Redraw(int iOffset, int iLength, DispatcherPriority redrawPriority) => Redraw();
		public void Redraw(VisualLine visualLine, DispatcherPriority redrawPriority) => Redraw();

		/// <summary>
		/// The whole view is invalidated rather than just the named layer, so the background
		/// renderers, the selection and all text are drawn again.
		/// </summary>
		public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

		public VisualLine GetOrConstructVisualLine(DocumentLine documentLine)
		{
			if (documentLine == null || documentLine.IsDeleted || m_Document == null)
				throw new ArgumentException("The line is not part of the document.", nameof(documentLine));
			if (!m_DICT_VisualLines.TryGetValue(documentLine, out VisualLine visualLine))
			{
				visualLine = new VisualLine(this, documentLine);
				visualLine.Construct(m_Document, CreateDefaultTextRunProperties(), LineTransformers);
				m_DICT_VisualLines[documentLine] = visualLine;
			}
			return visualLine;
		}

		/// <summary>The visual line of the given line number if that line is on screen, else null.</summary>
		public VisualLine GetVisualLine(int iDocumentLineNumber)
		{
			EnsureVisualLines();
			return m_LIST_VisibleLines.FirstOrDefault(l => l.FirstDocumentLine.LineNumber == iDocumentLineNumber);
		}

		public VisualLine GetVisualLineFromVisualTop(double dVisualTop)
		{
			DocumentLine line = GetDocumentLineByVisualTop(dVisualTop);
			return (line == null) ? null : GetOrConstructVisualLine(line);
		}

		public DocumentLine GetDocumentLineByVisualTop(double dVisualTop)
		{
			if (m_Document == null)
				return null;
			int iLineNumber = (int)Math.Floor(Math.Max(0, dVisualTop) / DefaultLineHeight) + 1;
			return m_Document.GetLineByNumber(Math.Min(iLineNumber, m_Document.LineCount));
		}

		public void EnsureVisualLines()
		{
			if (m_bVisualLinesValid || m_Document == null)
				return;
			m_LIST_VisibleLines.Clear();
			int iFirst = (int)Math.Floor(m_vScrollOffset.Y / DefaultLineHeight) + 1;
			int iLast = (int)Math.Ceiling((m_vScrollOffset.Y + Math.Max(m_szViewport.Height, ActualHeight)) / DefaultLineHeight);
			for (int i = Math.Max(1, iFirst); i <= Math.Min(iLast, m_Document.LineCount); i++)
				m_LIST_VisibleLines.Add(GetOrConstructVisualLine(m_Document.GetLineByNumber(i)));
			// Lines that scrolled out are dropped.
			foreach (var kvp in m_DICT_VisualLines.Where(k => !m_LIST_VisibleLines.Contains(k.Value)).ToList())
			{
				kvp.Value.IsDisposed = true;
				m_DICT_VisualLines.Remove(kvp.Key);
			}
			m_bVisualLinesValid = true;
			VisualLinesChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region Layers

		/// <summary>Adds a layer element that is drawn over the text (Replace: instead of the known layer's own element).</summary>
		public void InsertLayer(UIElement layer, KnownLayer referencedLayer, LayerInsertionPosition position)
		{
			if (position == LayerInsertionPosition.Replace)
			{
				foreach (var item in m_LIST_Layers.Where(l => l.Position == referencedLayer).ToList())
				{
					m_LIST_Layers.Remove(item);
					RemoveVisualChild(item.Layer);
				}
			}
			int iIndex = m_LIST_Layers.FindIndex(l => l.Position > referencedLayer || (position == LayerInsertionPosition.Below && l.Position == referencedLayer));
			m_LIST_Layers.Insert(iIndex < 0 ? m_LIST_Layers.Count : iIndex, (layer, referencedLayer));
			AddVisualChild(layer);
			InvalidateMeasure();
		}

		protected override int VisualChildrenCount => m_LIST_Layers.Count;
		protected override Visual GetVisualChild(int index) => m_LIST_Layers[index].Layer;

		#endregion

		#region Layout and rendering

		protected override Size MeasureOverride(Size availableSize)
		{
			EnsureMetrics();
			m_szViewport = availableSize;
			m_bVisualLinesValid = false;
			EnsureVisualLines();
			double dWidth = m_LIST_VisibleLines.Count == 0 ? 0 : m_LIST_VisibleLines.Max(l => l.TextLines[0].WidthIncludingTrailingWhitespace);
			foreach (var item in m_LIST_Layers)
				item.Layer.Measure(availableSize);
			SetExtent(new Size(Math.Max(dWidth + WideSpaceWidth, m_szExtent.Width), DocumentHeight));
			return new Size(double.IsInfinity(availableSize.Width) ? dWidth : availableSize.Width,
				double.IsInfinity(availableSize.Height) ? DocumentHeight : availableSize.Height);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			foreach (var item in m_LIST_Layers)
				item.Layer.Arrange(new Rect(finalSize));
			if (m_szViewport != finalSize)
			{
				m_szViewport = finalSize;
				ScrollOwner?.InvalidateScrollInfo();
			}
			return finalSize;
		}

		protected override void OnRender(DrawingContext dc)
		{
			EnsureVisualLines();
			dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
			foreach (IBackgroundRenderer renderer in BackgroundRenderers.Where(r => r.Layer <= KnownLayer.Selection))
				renderer.Draw(this, dc);
			TextArea?.DrawSelection(this, dc);
			foreach (VisualLine line in m_LIST_VisibleLines)
				line.Draw(dc, new Point(-m_vScrollOffset.X, line.VisualTop - m_vScrollOffset.Y));
			foreach (IBackgroundRenderer renderer in BackgroundRenderers.Where(r => r.Layer > KnownLayer.Selection))
				renderer.Draw(this, dc);
		}

		/// <summary>The position (relative to this view) of a visual column of a line, or null when off the built lines.</summary>
		internal Point GetVisualPosition(int iLineNumber, int iVisualColumn)
		{
			DocumentLine line = m_Document.GetLineByNumber(iLineNumber);
			VisualLine visualLine = GetOrConstructVisualLine(line);
			double dX = visualLine.GetTextLineVisualXPosition(visualLine.TextLines[0], iVisualColumn);
			return new Point(dX - m_vScrollOffset.X, visualLine.VisualTop - m_vScrollOffset.Y);
		}

		/// <summary>The text position under a point of this view.</summary>
		public TextViewPosition? GetPosition(Point point)
		{
			if (m_Document == null)
				return null;
			DocumentLine line = GetDocumentLineByVisualTop(point.Y + m_vScrollOffset.Y);
			VisualLine visualLine = GetOrConstructVisualLine(line);
			int iVisualColumn = visualLine.GetVisualColumn(visualLine.TextLines[0], point.X + m_vScrollOffset.X, true);
			return new TextViewPosition(line.LineNumber, visualLine.GetRelativeOffset(iVisualColumn) + 1, iVisualColumn);
		}

		#endregion

		#region IScrollInfo

		public ScrollViewer ScrollOwner { get; set; }
		public bool CanVerticallyScroll { get; set; }
		public bool CanHorizontallyScroll { get; set; }
		public double ExtentWidth => m_szExtent.Width;
		public double ExtentHeight => m_szExtent.Height;
		public double ViewportWidth => m_szViewport.Width;
		public double ViewportHeight => m_szViewport.Height;
		public double HorizontalOffset => m_vScrollOffset.X;
		public double VerticalOffset => m_vScrollOffset.Y;
		public Vector ScrollOffset => m_vScrollOffset;

		private void SetExtent(Size size)
		{
			if (m_szExtent == size)
				return;
			m_szExtent = size;
			ScrollOwner?.InvalidateScrollInfo();
		}

		public void SetHorizontalOffset(double dOffset)
		{
			dOffset = Math.Max(0, Math.Min(dOffset, ExtentWidth - ViewportWidth));
			if (dOffset != m_vScrollOffset.X)
			{
				m_vScrollOffset.X = dOffset;
				OnScrollChanged();
			}
		}

		public void SetVerticalOffset(double dOffset)
		{
			double dMax = Options.AllowScrollBelowDocument ? ExtentHeight : ExtentHeight - ViewportHeight;
			dOffset = Math.Max(0, Math.Min(dOffset, dMax));
			if (Options.NoPartialScrollViewportTopLine && DefaultLineHeight > 0 && dOffset < dMax)
				dOffset = Math.Round(dOffset / DefaultLineHeight) * DefaultLineHeight;
			if (dOffset != m_vScrollOffset.Y)
			{
				m_vScrollOffset.Y = dOffset;
				OnScrollChanged();
			}
		}

		private void OnScrollChanged()
		{
			m_bVisualLinesValid = false;
			InvalidateMeasure();
			InvalidateVisual();
			ScrollOwner?.InvalidateScrollInfo();
			ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
		}

		public void LineUp() => SetVerticalOffset(VerticalOffset - DefaultLineHeight);
		public void LineDown() => SetVerticalOffset(VerticalOffset + DefaultLineHeight);
		public void LineLeft() => SetHorizontalOffset(HorizontalOffset - WideSpaceWidth);
		public void LineRight() => SetHorizontalOffset(HorizontalOffset + WideSpaceWidth);
		public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
		public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
		public void PageLeft() => SetHorizontalOffset(HorizontalOffset - ViewportWidth);
		public void PageRight() => SetHorizontalOffset(HorizontalOffset + ViewportWidth);
		public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - 3 * DefaultLineHeight);
		public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + 3 * DefaultLineHeight);
		public void MouseWheelLeft() => LineLeft();
		public void MouseWheelRight() => LineRight();

		/// <summary>Scrolls so that the rectangle (in document coordinates) is visible.</summary>
		public void MakeVisible(Rect rectangle)
		{
			if (rectangle.Top < VerticalOffset)
				SetVerticalOffset(rectangle.Top);
			else if (rectangle.Bottom > VerticalOffset + ViewportHeight)
				SetVerticalOffset(rectangle.Bottom - ViewportHeight);
			if (rectangle.Left < HorizontalOffset)
				SetHorizontalOffset(rectangle.Left);
			else if (rectangle.Right > HorizontalOffset + ViewportWidth)
				SetHorizontalOffset(rectangle.Right - ViewportWidth);
		}

		/// <summary>
		/// The rectangle is returned unchanged and nothing scrolls, unlike AvalonEdit, which
		/// scrolls so that the rectangle comes into view; callers that need scrolling have to use
		/// MakeVisible(Rect).
		/// </summary>
		public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;

		#endregion
	}
}
