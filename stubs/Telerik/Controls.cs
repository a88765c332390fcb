// Stand-in for Telerik UI for WPF: buttons (drop-down and split), menus and context menus, the tool bar,
// combo box, list box, watermark and password text boxes, the auto-suggest box and the colour editor.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows;
using Telerik.Windows.Controls.AutoSuggestBox;
using static Telerik.Windows.Controls.AutoSuggestBox.AutoSuggestBox;
using Telerik.Windows.Controls.ColorEditor;

namespace Telerik.Windows.Controls
{
	public class RadButton : Button { }

	public class RadToggleButton : ToggleButton { }

	/// <summary>A button that shows <see cref="DropDownContent"/> in a popup below itself.</summary>
	public class RadDropDownButton : Button
	{
		private Popup m_Popup;

		public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(nameof(DropDownContent), typeof(object), typeof(RadDropDownButton));
		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(RadDropDownButton),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadDropDownButton)d).OnIsOpenChanged((bool)e.NewValue)));

		public object DropDownContent { get => GetValue(DropDownContentProperty); set => SetValue(DropDownContentProperty, value); }
		public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
		public PopupAnimation PopupAnimation { get; set; }
		public bool CloseOnPopupMouseLeftButtonUp { get; set; } = true;

		/// <summary>Kept for the program; the stand-in draws no drop-down arrow on this button.</summary>
		public Visibility DropDownIndicatorVisibility { get; set; }

		public event RoutedEventHandler DropDownOpening;
		public event RoutedEventHandler DropDownOpened;
		public event RoutedEventHandler DropDownClosed;

		protected override IEnumerator LogicalChildren
		{
			get
			{
				List<object> LIST_Children = new List<object>();
				for (IEnumerator e = base.LogicalChildren; e != null && e.MoveNext();)
					LIST_Children.Add(e.Current);
				if (m_Popup != null)
					LIST_Children.Add(m_Popup);
				return LIST_Children.GetEnumerator();
			}
		}

		protected override void OnClick()
		{
			base.OnClick();
			OnDropDownButtonClick();
		}

		protected virtual void OnDropDownButtonClick() => IsOpen = !IsOpen;

		private void OnIsOpenChanged(bool bOpen)
		{
			if (!bOpen)
			{
				if (DropDownContent is ContextMenu openMenu)
					openMenu.IsOpen = false;
				if (m_Popup != null)
					m_Popup.IsOpen = false;
				return;
			}
			DropDownOpening?.Invoke(this, new RoutedEventArgs(null, this));
			if (DropDownContent is ContextMenu menu)
			{
				// A context menu opens as itself, below the button.
				menu.PlacementTarget = this;
				menu.Placement = PlacementMode.Bottom;
				(menu as RadContextMenu)?.RaiseOpening(this);
				menu.Closed -= DropDown_Closed;
				menu.Closed += DropDown_Closed;
				menu.IsOpen = true;
			}
			else
			{
				if (m_Popup == null)
				{
					ContentPresenter presenter = new ContentPresenter();
					presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DropDownContent)) { Source = this });
					m_Popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
					m_Popup.Child = new Border { Background = SystemColors.WindowBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1), Child = presenter };
					m_Popup.PreviewMouseLeftButtonUp += (s, e) =>
					{
						if (CloseOnPopupMouseLeftButtonUp)
							Dispatcher.BeginInvoke(new Action(() => IsOpen = false));
					};
					m_Popup.Closed += DropDown_Closed;
					AddLogicalChild(m_Popup);
				}
				m_Popup.PopupAnimation = PopupAnimation;
				m_Popup.AllowsTransparency = (PopupAnimation != PopupAnimation.None);
				m_Popup.IsOpen = true;
			}
			DropDownOpened?.Invoke(this, new RoutedEventArgs(null, this));
		}

		private void DropDown_Closed(object sender, EventArgs e)
		{
			IsOpen = false;
			DropDownClosed?.Invoke(this, new RoutedEventArgs(null, this));
		}
	}

	/// <summary>A button with a separate arrow part that opens the drop-down content.</summary>
	[TemplatePart(Name = "PART_DropDownButton", Type = typeof(ButtonBase))]
	public class RadSplitButton : RadDropDownButton
	{
		static RadSplitButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadSplitButton), new FrameworkPropertyMetadata(typeof(RadSplitButton)));
		}

		public static readonly DependencyProperty IsToggleProperty = DependencyProperty.Register(nameof(IsToggle), typeof(bool), typeof(RadSplitButton));
		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(RadSplitButton),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public bool IsToggle { get => (bool)GetValue(IsToggleProperty); set => SetValue(IsToggleProperty, value); }
		public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("PART_DropDownButton") is ButtonBase btnDropDown)
				btnDropDown.Click += (s, e) => { e.Handled = true; IsOpen = !IsOpen; };
		}

		// The main part only clicks; the arrow part opens the drop-down.
		protected override void OnDropDownButtonClick()
		{
			if (IsToggle)
				IsChecked = !IsChecked;
		}
	}

	public class RadMenuItem : MenuItem
	{
		public static new readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadMenuItem));
		public static readonly DependencyProperty IconColumnWidthProperty = DependencyProperty.Register(nameof(IconColumnWidth), typeof(double), typeof(RadMenuItem), new PropertyMetadata(double.NaN));

		public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(nameof(IconTemplate), typeof(DataTemplate), typeof(RadMenuItem));

		// Kept for the program; the stand-in lays out the icon column as WPF's MenuItem does.
		public double IconColumnWidth { get => (double)GetValue(IconColumnWidthProperty); set => SetValue(IconColumnWidthProperty, value); }
		public DataTemplate IconTemplate { get => (DataTemplate)GetValue(IconTemplateProperty); set => SetValue(IconTemplateProperty, value); }

		public new event RadRoutedEventHandler Click
		{
			add => AddHandler(ClickEvent, value);
			remove => RemoveHandler(ClickEvent, value);
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is MenuItem || item is Separator;

		protected override void OnClick()
		{
			base.OnClick();
			RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
		}
	}

	/// <summary>A context menu set on any element through the <c>RadContextMenu.ContextMenu</c> attached property.</summary>
	public class RadContextMenu : ContextMenu
	{
		private object m_ClickedElement;

		public static readonly RoutedEvent ItemClickEvent = EventManager.RegisterRoutedEvent(nameof(ItemClick), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadContextMenu));
		public static new readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached("ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu),
			new PropertyMetadata(null, OnContextMenuChanged));

		public static RadContextMenu GetContextMenu(DependencyObject obj) => (RadContextMenu)obj.GetValue(ContextMenuProperty);
		public static void SetContextMenu(DependencyObject obj, RadContextMenu value) => obj.SetValue(ContextMenuProperty, value);

		public event RadRoutedEventHandler Opening;

		// Kept for the program; the stand-in lays out the icon column as WPF's ContextMenu does.
		public double IconColumnWidth { get; set; } = double.NaN;

		public event RadRoutedEventHandler ItemClick
		{
			add => AddHandler(ItemClickEvent, value);
			remove => RemoveHandler(ItemClickEvent, value);
		}

		public RadContextMenu()
		{
			AddHandler(RadMenuItem.ClickEvent, new RadRoutedEventHandler((s, e) => RaiseEvent(new RadRoutedEventArgs(ItemClickEvent, e.OriginalSource))));
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is MenuItem || item is Separator;

		internal void RaiseOpening(object clickedElement)
		{
			m_ClickedElement = clickedElement;
			Opening?.Invoke(this, new RadRoutedEventArgs(null, this));
		}

		/// <summary>The element (or its nearest parent of type T) that was right-clicked to open the menu.</summary>
		public T GetClickedElement<T>() where T : DependencyObject
			=> (m_ClickedElement as T) ?? (m_ClickedElement as DependencyObject)?.ParentOfType<T>();

		private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is FrameworkElement owner)
			{
				owner.ContextMenu = e.NewValue as RadContextMenu;
				owner.ContextMenuOpening -= Owner_ContextMenuOpening;
				if (e.NewValue != null)
					owner.ContextMenuOpening += Owner_ContextMenuOpening;
			}
		}

		private static void Owner_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if (sender is FrameworkElement owner && GetContextMenu(owner) is RadContextMenu menu)
			{
				menu.RaiseOpening((e.OriginalSource is Visual) ? e.OriginalSource : Mouse.DirectlyOver);
			}
		}
	}

	public class RadToolBar : ToolBar { }

	public class RadToolBarSeparator : Separator { }

	public class RadComboBox : ComboBox
	{
		/// <summary>Kept for the program (text for an empty selection); the stand-in shows WPF's combo box as it is.</summary>
		public string EmptyText { get; set; }

		protected override DependencyObject GetContainerForItemOverride() => new RadComboBoxItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadComboBoxItem;
	}

	public class RadComboBoxItem : ComboBoxItem { }

	public class RadListBox : ListBox
	{
		protected override DependencyObject GetContainerForItemOverride() => new RadListBoxItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadListBoxItem;
	}

	public class RadListBoxItem : ListBoxItem { }

	/// <summary>A text box that shows <see cref="WatermarkContent"/> while it is empty.</summary>
	public class RadWatermarkTextBox : TextBox
	{
		static RadWatermarkTextBox()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadWatermarkTextBox), new FrameworkPropertyMetadata(typeof(RadWatermarkTextBox)));
		}

		public static readonly DependencyProperty WatermarkContentProperty = DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox));

		public object WatermarkContent { get => GetValue(WatermarkContentProperty); set => SetValue(WatermarkContentProperty, value); }
	}

	/// <summary>A password box (WPF's PasswordBox is sealed, so this control hosts one).</summary>
	public class RadPasswordBox : ContentControl
	{
		private readonly PasswordBox m_PasswordBox = new PasswordBox();

		public RadPasswordBox()
		{
			Content = m_PasswordBox;
			Focusable = false;
			m_PasswordBox.PasswordChanged += (s, e) => PasswordChanged?.Invoke(this, e);
		}

		public string Password { get => m_PasswordBox.Password; set => m_PasswordBox.Password = value ?? string.Empty; }

		public event RoutedEventHandler PasswordChanged;

		public new bool Focus() => m_PasswordBox.Focus();

		public void SelectAll() => m_PasswordBox.SelectAll();

		/// <summary>The caret's position: WPF keeps the hosted password box's caret private, so it reads as the end and setting it is ignored.</summary>
		public int CaretIndex { get => m_PasswordBox.Password.Length; set { } }
	}

	/// <summary>An editable combo box that raises text-changed, query-submitted and suggestion-chosen events.</summary>
	public class RadAutoSuggestBox : ComboBox
	{
		private bool m_bUpdatingText;

		public RadAutoSuggestBox()
		{
			IsEditable = true;
			IsTextSearchEnabled = false;
			StaysOpenOnEdit = true;
			// Every text change outside a selection change is reported with the reason UserInput,
			// text set in code included, and the text change made while a suggestion is selected
			// raises no TextChanged at all; Telerik's control reports such changes with
			// ProgrammaticChange or SuggestionChosen.
			AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler((s, e) =>
			{
				if (!m_bUpdatingText)
					TextChanged?.Invoke(this, new AutoSuggestBox.AutoSuggestBox.TextChangedEventArgs(Text, TextChangeReason.UserInput));
			}));
		}

		public string TextMemberPath
		{
			get => TextSearch.GetTextPath(this);
			set { TextSearch.SetTextPath(this, value); DisplayMemberPath = value; }
		}

		public event EventHandler<AutoSuggestBox.AutoSuggestBox.TextChangedEventArgs> TextChanged;
		public event EventHandler<QuerySubmittedEventArgs> QuerySubmitted;
		public event EventHandler<SuggestionChosenEventArgs> SuggestionChosen;

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			m_bUpdatingText = true;
			try { base.OnSelectionChanged(e); }
			finally { m_bUpdatingText = false; }
			if (SelectedItem != null)
				SuggestionChosen?.Invoke(this, new SuggestionChosenEventArgs(SelectedItem));
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			// Only the Enter key submits a query here; Telerik's control also raises
			// QuerySubmitted from its query button.
			if (e.Key == Key.Enter)
				QuerySubmitted?.Invoke(this, new QuerySubmittedEventArgs(Text, SelectedItem));
		}
	}

	/// <summary>A colour editor: a swatch, red/green/blue/alpha sliders and a hexadecimal entry ("#" and a text box).</summary>
	public class RadColorEditor : ContentControl
	{
		private readonly Border m_Swatch = new Border { Height = 32, BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };
		private readonly Slider[] ARR_Sliders = new Slider[4];
		private readonly TextBox m_HexTextBox = new TextBox { MinWidth = 80 };
		private bool m_bUpdating;

		public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(RadColorEditor),
			new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadColorEditor)d).OnSelectedColorChanged((Color)e.OldValue, (Color)e.NewValue)));
		public static readonly DependencyProperty AlphaSettingsVisibilityProperty = DependencyProperty.Register(nameof(AlphaSettingsVisibility), typeof(Visibility), typeof(RadColorEditor),
			new PropertyMetadata(Visibility.Visible, (d, e) => ((FrameworkElement)((RadColorEditor)d).ARR_Sliders[3].Parent).Visibility = (Visibility)e.NewValue));

		public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }
		public Visibility AlphaSettingsVisibility { get => (Visibility)GetValue(AlphaSettingsVisibilityProperty); set => SetValue(AlphaSettingsVisibilityProperty, value); }

		public event EventHandler<ColorChangeEventArgs> SelectedColorChanged;

		public RadColorEditor()
		{
			StackPanel panel = new StackPanel { Margin = new Thickness(8), MinWidth = 220 };
			panel.Children.Add(m_Swatch);
			for (int i = 0; i < 4; i++)
			{
				ARR_Sliders[i] = new Slider { Maximum = 255, Width = 180, IsSnapToTickEnabled = true, TickFrequency = 1 };
				ARR_Sliders[i].ValueChanged += (s, e) =>
				{
					if (!m_bUpdating)
						SelectedColor = Color.FromArgb((byte)ARR_Sliders[3].Value, (byte)ARR_Sliders[0].Value, (byte)ARR_Sliders[1].Value, (byte)ARR_Sliders[2].Value);
				};
				StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
				row.Children.Add(new TextBlock { Text = "RGBA".Substring(i, 1), Width = 16 });
				row.Children.Add(ARR_Sliders[i]);
				panel.Children.Add(row);
			}
			Grid hexGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
			hexGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
			hexGrid.ColumnDefinitions.Add(new ColumnDefinition());
			hexGrid.Children.Add(new TextBlock { Text = "#", VerticalAlignment = VerticalAlignment.Center });
			Grid.SetColumn(m_HexTextBox, 1);
			hexGrid.Children.Add(m_HexTextBox);
			m_HexTextBox.LostFocus += (s, e) => ApplyHexText();
			m_HexTextBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) ApplyHexText(); };
			panel.Children.Add(hexGrid);
			Content = panel;
			UpdateParts(SelectedColor);
		}

		// "RRGGBB" keeps the alpha; "AARRGGBB" sets it too.
		private void ApplyHexText()
		{
			string strHex = m_HexTextBox.Text.Trim().TrimStart('#');
			try { SelectedColor = (Color)ColorConverter.ConvertFromString("#" + (strHex.Length == 6 ? SelectedColor.A.ToString("X2") : string.Empty) + strHex); }
			catch (FormatException) { UpdateParts(SelectedColor); }
		}

		private void UpdateParts(Color color)
		{
			m_bUpdating = true;
			(ARR_Sliders[0].Value, ARR_Sliders[1].Value, ARR_Sliders[2].Value, ARR_Sliders[3].Value) = (color.R, color.G, color.B, color.A);
			m_HexTextBox.Text = $"{color.R:X2}{color.G:X2}{color.B:X2}";
			m_Swatch.Background = new SolidColorBrush(color);
			m_bUpdating = false;
		}

		private void OnSelectedColorChanged(Color oldColor, Color newColor)
		{
			UpdateParts(newColor);
			SelectedColorChanged?.Invoke(this, new ColorChangeEventArgs(oldColor, newColor));
		}
	}
}

namespace Telerik.Windows.Controls.ColorEditor
{
	public class ColorChangeEventArgs : EventArgs
	{
		public ColorChangeEventArgs(Color oldColor, Color newColor) { OldColor = oldColor; NewColor = newColor; }
		public Color OldColor { get; }
		public Color NewColor { get; }
	}
}

namespace Telerik.Windows.Controls.AutoSuggestBox
{
	/// <summary>Holds the event argument types of <see cref="RadAutoSuggestBox"/>.</summary>
	public static class AutoSuggestBox
	{
		public enum TextChangeReason
		{
			UserInput,
			ProgrammaticChange,
			SuggestionChosen,
		}

		public class TextChangedEventArgs : EventArgs
		{
			public TextChangedEventArgs(string strText, TextChangeReason enReason) { Text = strText; Reason = enReason; }
			public string Text { get; }
			public TextChangeReason Reason { get; }
		}

		public class QuerySubmittedEventArgs : EventArgs
		{
				public QuerySubmittedEventArgs(string strQueryText, object suggestion) { QueryText = strQueryText; Suggestion = suggestion; }
			public string QueryText { get; }
			public object Suggestion { get; }
		}

		public class SuggestionChosenEventArgs : EventArgs
		{
			public SuggestionChosenEventArgs(object suggestion) { Suggestion = suggestion; }
			public object Suggestion { get; }
		}
	}
}
