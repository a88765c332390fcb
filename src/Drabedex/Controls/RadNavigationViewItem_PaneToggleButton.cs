/*
 * A navigation-view item that opens or closes the enclosing RadNavigationView's pane on click and
 * keeps a chevron icon and tooltip in step with the pane state.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;

namespace Drabedex.Controls
{
	public class RadNavigationViewItem_PaneToggleButton : RadNavigationViewItem
	{
		private const string _CONST_StrToolTip_ShowLabels = "Show labels";
		private const string _CONST_StrToolTip_HideLabels = "Hide labels";
		private const string _CONST_strChevronRightIcon = "\uEA5B";
		private const string _CONST_strChevronLeftIcon = "\uEA49";

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Defaults apply only when markup set neither content nor an icon.
			if (Content == null && Icon == null)
			{
				Icon = _CONST_strChevronRightIcon;
				ToolTip = _CONST_StrToolTip_ShowLabels;
			}
		}

		protected override void OnClick()
		{
			// Without a RadNavigationView ancestor nothing toggles, but base.OnClick still runs.
			RadNavigationView navigationView = ParentOfTypeExtensions.GetVisualParent<RadNavigationView>(this);

			if (navigationView != null)
			{
				navigationView.IsPaneOpen = !navigationView.IsPaneOpen;

				// The icon and tooltip are swapped only while both still hold the built-in values,
				// so a custom icon or tooltip is left alone.
				if (_CONST_strChevronRightIcon.Equals(Icon) || _CONST_strChevronLeftIcon.Equals(Icon))
				{
					if (_CONST_StrToolTip_ShowLabels.Equals(ToolTip) || _CONST_StrToolTip_HideLabels.Equals(ToolTip))
					{
						if (navigationView.IsPaneOpen)
						{
							Icon = _CONST_strChevronLeftIcon;
							ToolTip = _CONST_StrToolTip_HideLabels;
						}
						else
						{
							Icon = _CONST_strChevronRightIcon;
							ToolTip = _CONST_StrToolTip_ShowLabels;
						}
					}
				}
			}

			base.OnClick();
		}
	}
}
