// Stand-in for ICSharpCode.AvalonEdit: the highlighting types the program uses (ICSharpCode.AvalonEdit.Highlighting:
// regex rules with colours, a definition's rule set, the colorizer that TextEditor.SyntaxHighlighting installs)
// and the code-completion namespace that the program imports.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Highlighting
{
	public abstract class HighlightingBrush
	{
		public abstract Brush GetBrush(ITextRunConstructionContext context);
	}

	public sealed class SimpleHighlightingBrush : HighlightingBrush
	{
		private readonly SolidColorBrush m_Brush;

		public SimpleHighlightingBrush(Color color)
		{
			m_Brush = new SolidColorBrush(color);
			m_Brush.Freeze();
		}

		public override Brush GetBrush(ITextRunConstructionContext context) => m_Brush;
	}

	/// <summary>How highlighted text looks (null: unchanged).</summary>
	public class HighlightingColor
	{
		public HighlightingBrush Foreground { get; set; }
		public HighlightingBrush Background { get; set; }
		public FontWeight? FontWeight { get; set; }
		public FontStyle? FontStyle { get; set; }
	}

	/// <summary>Text matching the regular expression is shown with the colour.</summary>
	public class HighlightingRule
	{
		public Regex Regex { get; set; }
		public HighlightingColor Color { get; set; }
	}

	public class HighlightingRuleSet
	{
		public string Name { get; set; }
		public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
	}

	/// <summary>The rules that <see cref="TextEditor.SyntaxHighlighting"/> applies.</summary>
	public interface IHighlightingDefinition
	{
		string Name { get; }
		HighlightingRuleSet MainRuleSet { get; }
	}

	/// <summary>Colours the text of each line that matches the rules of a definition's main rule set.</summary>
	public class HighlightingColorizer : DocumentColorizingTransformer
	{
		private readonly IHighlightingDefinition m_Definition;

		public HighlightingColorizer(IHighlightingDefinition definition) { m_Definition = definition; }

		protected override void ColorizeLine(DocumentLine line)
		{
			if (m_Definition?.MainRuleSet == null || line.Length == 0)
				return;
			string strText = CurrentContext.Document.GetText(line);
			foreach (HighlightingRule rule in m_Definition.MainRuleSet.Rules.Where(r => r.Regex != null && r.Color != null))
				for (Match match = rule.Regex.Match(strText); match.Success && match.Length > 0; match = match.NextMatch())
					ChangeLinePart(line.Offset + match.Index, line.Offset + match.Index + match.Length, e => Apply(e.TextRunProperties, rule.Color));
		}

		private void Apply(VisualLineElementTextRunProperties properties, HighlightingColor color)
		{
			if (color.Foreground?.GetBrush(CurrentContext) is Brush foreground)
				properties.SetForegroundBrush(foreground);
			if (color.Background?.GetBrush(CurrentContext) is Brush background)
				properties.SetBackgroundBrush(background);
			if (color.FontWeight != null || color.FontStyle != null)
				properties.SetTypeface(new Typeface(properties.Typeface.FontFamily, color.FontStyle ?? properties.Typeface.Style,
					color.FontWeight ?? properties.Typeface.Weight, properties.Typeface.Stretch));
		}
	}
}

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
	// The program imports this namespace; nothing in it is called.
	internal static class NamespaceMarker { }
}
