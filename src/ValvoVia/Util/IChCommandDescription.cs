using System;
using System.Windows.Input;

namespace ValvoVia.Util
{
	// One command of a tool bar or a menu: its glyph (Segoe MDL2 Assets), its text, the command with its parameter
	// and the shortcut shown beside it.
	public class IChCommandDescription
	{
		public string Glyph { get; }
		public string Text { get; }
		public ICommand Command { get; }
		public object CommandParameter { get; }
		public string Shortcut { get; }
		public bool SeparatorBefore { get; }

		public IChCommandDescription(string strGlyph, string strText)
			: this(strGlyph, strText, null, null)
		{
		}

		public IChCommandDescription(string strText, ICommand Command, object objCommandParameter)
			: this(null, strText, Command, objCommandParameter)
		{
		}

		public IChCommandDescription(string strGlyph, string strText, ICommand Command, object objCommandParameter, string strShortcut = null)
		{
			Glyph = strGlyph;
			Text = strText;
			this.Command = Command;
			CommandParameter = objCommandParameter;
			Shortcut = strShortcut;
		}

		public IChCommandDescription(string strGlyph, string strText, ICommand Command, object objCommandParameter, bool bSeparatorBefore, string strShortcut = null)
			: this(strGlyph, strText, Command, objCommandParameter, strShortcut)
		{
			SeparatorBefore = bSeparatorBefore;
		}
	}
}
