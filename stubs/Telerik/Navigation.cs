// Stand-in for Telerik UI for WPF: RadNavigationView (a pane of navigation items with a footer, beside
// its content) and RadNavigationViewItem (a clickable item with an icon).
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.Navigation;

namespace Telerik.Windows.Controls
{
	public class RadNavigationView : ItemsControl
	{
		static RadNavigationView()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadNavigationView), new FrameworkPropertyMetadata(typeof(RadNavigationView)));
		}

		public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(object), typeof(RadNavigationView));
		public static readonly DependencyProperty PaneFooterProperty = DependencyProperty.Register(nameof(PaneFooter), typeof(object), typeof(RadNavigationView));
		public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(nameof(IsPaneOpen), typeof(bool), typeof(RadNavigationView),
			new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty OpenPaneWidthProperty = DependencyProperty.Register(nameof(OpenPaneWidth), typeof(double), typeof(RadNavigationView),
			new PropertyMetadata(240d));
		public static readonly DependencyProperty CompactPaneWidthProperty = DependencyProperty.Register(nameof(CompactPaneWidth), typeof(double), typeof(RadNavigationView),
			new PropertyMetadata(48d));
		/// <summary>
		/// The display mode only changes when it is set directly. Telerik's RadNavigationView
		/// switches between its modes on its own as the control's width crosses its threshold
		/// widths.
		/// </summary>
		public static readonly DependencyProperty DisplayModeProperty = DependencyProperty.Register(nameof(DisplayMode), typeof(NavigationViewDisplayMode), typeof(RadNavigationView),
			new PropertyMetadata(NavigationViewDisplayMode.Expanded));
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(RadNavigationView),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty PaneToggleButtonVisibilityProperty = DependencyProperty.Register(nameof(PaneToggleButtonVisibility), typeof(Visibility), typeof(RadNavigationView),
			new PropertyMetadata(Visibility.Visible));

		public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		public object PaneFooter { get => GetValue(PaneFooterProperty); set => SetValue(PaneFooterProperty, value); }
		public bool IsPaneOpen { get => (bool)GetValue(IsPaneOpenProperty); set => SetValue(IsPaneOpenProperty, value); }
		public double OpenPaneWidth { get => (double)GetValue(OpenPaneWidthProperty); set => SetValue(OpenPaneWidthProperty, value); }
		public double CompactPaneWidth { get => (double)GetValue(CompactPaneWidthProperty); set => SetValue(CompactPaneWidthProperty, value); }
		public NavigationViewDisplayMode DisplayMode { get => (NavigationViewDisplayMode)GetValue(DisplayModeProperty); set => SetValue(DisplayModeProperty, value); }
		public Visibility PaneToggleButtonVisibility { get => (Visibility)GetValue(PaneToggleButtonVisibilityProperty); set => SetValue(PaneToggleButtonVisibilityProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

		protected override DependencyObject GetContainerForItemOverride() => new RadNavigationViewItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadNavigationViewItem;
	}

	public class RadNavigationViewItem : Button
	{
		static RadNavigationViewItem()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadNavigationViewItem), new FrameworkPropertyMetadata(typeof(RadNavigationViewItem)));
		}

		public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(RadNavigationViewItem));

		public object Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

		protected override void OnClick()
		{
			// An item of the pane (not of the footer) becomes the selected item.
			if (ItemsControl.ItemsControlFromItemContainer(this) is RadNavigationView navigationView)
				navigationView.SelectedItem = navigationView.ItemContainerGenerator.ItemFromContainer(this);
			base.OnClick();
		}
	}
}

namespace Telerik.Windows.Controls.Navigation
{
	public enum NavigationViewDisplayMode
	{
		Minimal,
		Compact,
		Expanded,
	}
}
