using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ValvoVia.Controls.Extensions
{
    // Highlighting made of keyword rules (one regular expression each) that can be replaced at any time.
    public class IChKeywordHighlightingDefinition : IHighlightingDefinition
    {
        public string Name => "Keywords";

        public HighlightingRuleSet MainRuleSet { get; } = new HighlightingRuleSet { Name = "Keywords" };

        public void ClearKeywordRules() => MainRuleSet.Rules.Clear();

        public void AddKeywordRule(HighlightingRule Rule) => MainRuleSet.Rules.Add(Rule);

        // A case-insensitive expression matching any of the keywords (as whole words when asked); null when there are none.
        public static Regex CreateRegex(string[] ARR_strKeywords, bool bMatchWholeWord)
        {
            string[] ARR_strPatterns = ARR_strKeywords.Select(strKeyword => strKeyword.Trim()).Where(strKeyword => strKeyword.Length > 0).Select(Regex.Escape).ToArray();
            if (ARR_strPatterns.Length == 0)
                return null;

            string strPattern = string.Join("|", ARR_strPatterns);
            return new Regex(bMatchWholeWord ? $@"\b(?:{strPattern})\b" : strPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
