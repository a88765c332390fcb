/*
 * Turns an array of command descriptions into WPF controls, in array order, for two targets:
 * buttons of a caller-chosen type appended to any ItemCollection, or items of a new Telerik
 * RadContextMenu. Both paths handle separators the same way, set an optional style, then pass each
 * new control to an optional callback before adding it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace ValvoVia.Util
{
	// Builds tool bar buttons and context menus from command descriptions; a null description is a separator.
	public static class CommandUtil
	{
		public const string GlyphFontFamilyName = "Segoe MDL2 Assets";

		public static TextBlock CreateGlyph(string strGlyph)
		{
			// Centring vertically keeps the glyph level with neighbouring text in a button or menu
			// row.
			return new TextBlock { Text = strGlyph, FontFamily = new FontFamily(GlyphFontFamilyName), VerticalAlignment = VerticalAlignment.Center };
		}

		/// <summary>
		/// TButton needs a parameterless constructor and TSeparator may be any Control, so the same
		/// method fills tool bars of different control types. A null ARR_CmdDescs throws in the
		/// foreach.
		/// </summary>
		public static void AddGlyphContentItems<TButton, TSeparator>(this ItemCollection Items, IChCommandDescription[] ARR_CmdDescs,
			Action<TButton, IChCommandDescription> OnNewItem = null, Style ItemStyle = null)
			where TButton : ButtonBase, new()
			where TSeparator : Control, new()
		{
			foreach (IChCommandDescription CmdDesc in ARR_CmdDescs)
			{
				// For [a, null, b with SeparatorBefore] this gives a, separator, separator, b. A
				// null entry adds only its separator, and the flag does not merge with a
				// neighbouring null.
				if (CmdDesc == null || CmdDesc.SeparatorBefore)
					Items.Add(new TSeparator());
				if (CmdDesc == null)
					continue;

				// A glyph replaces the text as content, so the text then shows only in the
				// tooltip. With Text "Save" and Shortcut "Ctrl+S" the tooltip reads "Save
				// (Ctrl+S)".
				TButton NewButton = new TButton
				{
					Content = (CmdDesc.Glyph != null) ? CreateGlyph(CmdDesc.Glyph) : CmdDesc.Text,
					ToolTip = string.IsNullOrEmpty(CmdDesc.Shortcut) ? CmdDesc.Text : $"{CmdDesc.Text} ({CmdDesc.Shortcut})",
					Command = CmdDesc.Command,
					CommandParameter = CmdDesc.CommandParameter,
				};
				if (ItemStyle != null)
					NewButton.Style = ItemStyle;
				// The callback runs after the style is set and before the button joins the
				// collection, so it can still override anything the style or initializer set.
				OnNewItem?.Invoke(NewButton, CmdDesc);
				Items.Add(NewButton);
			}
		}

		public static RadContextMenu CreateContextMenu(this IChCommandDescription[] ARR_CmdDescs, Action<RadMenuItem, IChCommandDescription> OnNewItem = null)
		{
			// A null style leaves each menu item with its default look.
			return CreateContextMenu(ARR_CmdDescs, null, OnNewItem);
		}

		public static RadContextMenu CreateContextMenu(this IChCommandDescription[] ARR_CmdDescs, Style MenuItemStyle, Action<RadMenuItem, IChCommandDescription> OnNewItem)
		{
			RadContextMenu ContextMenu = new RadContextMenu();
			foreach (IChCommandDescription CmdDesc in ARR_CmdDescs)
			{
				if (CmdDesc == null || CmdDesc.SeparatorBefore)
					ContextMenu.Items.Add(new Separator());
				if (CmdDesc == null)
					continue;

				// Here the glyph becomes the icon and the text stays the header, unlike the
				// buttons. A null Shortcut becomes an empty gesture text.
				RadMenuItem NewMenuItem = new RadMenuItem
				{
					Header = CmdDesc.Text,
					Icon = (CmdDesc.Glyph != null) ? CreateGlyph(CmdDesc.Glyph) : null,
					Command = CmdDesc.Command,
					CommandParameter = CmdDesc.CommandParameter,
					InputGestureText = CmdDesc.Shortcut ?? string.Empty,
				};
				if (MenuItemStyle != null)
					NewMenuItem.Style = MenuItemStyle;
				OnNewItem?.Invoke(NewMenuItem, CmdDesc);
				ContextMenu.Items.Add(NewMenuItem);
			}
			return ContextMenu;
		}
	}
}
