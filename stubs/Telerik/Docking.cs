// Stand-in for Telerik UI for WPF docking: RadDocking holds split containers, pane groups and panes in a
// plain layout (docked containers round the document host; floating ones in tool windows; unpinned panes
// in auto-hide areas at the docking's edges), raises the docking events the program handles and saves or
// loads the layout as XML, where the RadDocking.SerializationTag attached property names the elements for the program.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows.Controls
{
	public enum DockState { DockedLeft, DockedTop, DockedRight, DockedBottom, FloatingDockable, FloatingOnly }

	public enum ActivationMode { Default, First, Last }

	public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

	/// <summary>The children of a docking element; the element lays them out again when they change.</summary>
	public class DockingItemCollection : ObservableCollection<object> { }

	/// <summary>A dockable pane: a tab of a <see cref="RadPaneGroup"/> with a header, a pin button and a close button.</summary>
	[TemplatePart(Name = "PART_PinButton", Type = typeof(ButtonBase))]
	[TemplatePart(Name = "PART_CloseButton", Type = typeof(ButtonBase))]
	public class RadPane : TabItem
	{
		static RadPane()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadPane), new FrameworkPropertyMetadata(typeof(RadPane)));
		}

		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(object), typeof(RadPane));
		public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(nameof(IsHidden), typeof(bool), typeof(RadPane),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadPane)d).OnIsHiddenChanged((bool)e.NewValue)));
		public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.Register(nameof(IsPinned), typeof(bool), typeof(RadPane),
			new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadPane)d).Docking?.OnPinnedChanged((RadPane)d)));
		public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(RadPane),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadPane)d).OnIsActiveChanged((bool)e.NewValue)));

		public object Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public bool IsHidden { get => (bool)GetValue(IsHiddenProperty); set => SetValue(IsHiddenProperty, value); }
		public bool IsPinned { get => (bool)GetValue(IsPinnedProperty); set => SetValue(IsPinnedProperty, value); }
		public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
		public bool IsDockable { get; set; } = true;
		public bool IsFloatingOnly { get; internal set; }
		public RadPaneGroup PaneGroup => Parent as RadPaneGroup;
		public bool IsFloating => DockingLogicalTreeHelper.GetParentToolWindow(this) != null;

		internal RadDocking Docking => DockingLogicalTreeHelper.GetParentDocking(this) ?? DockingLogicalTreeHelper.GetParentToolWindow(this)?.Docking;

		// The title follows the header unless it is set on its own.
		protected override void OnHeaderChanged(object oldHeader, object newHeader)
		{
			base.OnHeaderChanged(oldHeader, newHeader);
			if (ReadLocalValue(TitleProperty) == DependencyProperty.UnsetValue || Equals(Title, oldHeader))
				SetCurrentValue(TitleProperty, newHeader);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("PART_PinButton") is ButtonBase btnPin)
				btnPin.Click += (s, e) => { e.Handled = true; IsPinned = !IsPinned; };
			if (GetTemplateChild("PART_CloseButton") is ButtonBase btnClose)
				btnClose.Click += (s, e) => { e.Handled = true; Docking?.ClosePane(this); };
		}

		private void OnIsHiddenChanged(bool bHidden)
		{
			RadDocking docking = Docking;
			if (!bHidden)
				docking?.RaisePreviewShow(this);
			Visibility = (bHidden ? Visibility.Collapsed : Visibility.Visible);
			IsSelected = !bHidden;
			if (bHidden)
				IsActive = false;
			PaneGroup?.UpdateVisibility();
			(Parent as AutoHideArea)?.UpdateShown();
			DockingLogicalTreeHelper.GetParentToolWindow(this)?.UpdateShown();
			docking?.RaisePaneStateChange(this);
		}

		private void OnIsActiveChanged(bool bActive)
		{
			if (Docking is RadDocking docking)
			{
				if (bActive)
				{
					IsSelected = true;
					docking.ActivePane = this;
				}
				else if (docking.ActivePane == this)
					docking.ActivePane = null;
			}
			(Parent as AutoHideArea)?.UpdateShown();
		}

		/// <summary>Moves the pane into a tool window of its own that can be docked again.</summary>
		public void MakeFloatingDockable() => Docking?.MakeFloating(this, DockState.FloatingDockable);

		/// <summary>Moves the pane into a tool window of its own that stays floating.</summary>
		public void MakeFloatingOnly() => Docking?.MakeFloating(this, DockState.FloatingOnly);

		public void RemoveFromParent() => PaneGroup?.Items.Remove(this);
	}

	/// <summary>A tabbed group of panes; a right click on its tabs lists the panes.</summary>
	public class RadPaneGroup : TabControl, ISplitItem
	{
		private readonly ContextMenu m_DropDownMenu = new ContextMenu { Placement = PlacementMode.MousePoint };

		public RadPaneGroup()
		{
			Items.CollectionChanged += (s, e) => MirrorItems();
			m_DropDownMenu.Closed += (s, e) => DropDownClosed?.Invoke(this, new DropDownEventArgs(EnumeratePanes().ToList()));
		}

		public new DockingItemCollection Items { get; } = new DockingItemCollection();
		public RadPane SelectedPane => SelectedItem as RadPane;
		/// <summary>
		/// Stored only, since nothing here reads it, so the tab headers show whatever it holds; in
		/// Telerik's docking, false hides the group's pane header.
		/// </summary>
		public bool IsPaneHeaderVisible { get; set; } = true;
		public bool IsInToolWindow => DockingLogicalTreeHelper.GetParentToolWindow(this) != null;

		public event EventHandler<DropDownEventArgs> DropDownClosed;

		public IEnumerable<RadPane> EnumeratePanes() => Items.OfType<RadPane>();

		/// <summary>The group's own list mirrors into the TabControl's items, but for unpinned panes (they are in the docking's auto-hide areas).</summary>
		internal void MirrorItems()
		{
			List<object> LIST_Shown = Items.Where(i => (i as RadPane)?.IsPinned != false).ToList();
			if (LIST_Shown.SequenceEqual(base.Items.Cast<object>()))
				return;
			base.Items.Clear();
			foreach (object item in LIST_Shown)
				base.Items.Add(item);
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadPane();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadPane;

		protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			UpdateVisibility();
		}

		// The selected pane becomes active when the keyboard focus enters the group.
		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnIsKeyboardFocusWithinChanged(e);
			if (IsKeyboardFocusWithin && SelectedPane != null)
				SelectedPane.IsActive = true;
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (IsKeyboardFocusWithin && SelectedPane != null)
				SelectedPane.IsActive = true;
		}

		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseRightButtonUp(e);
			if (e.Handled || !(e.OriginalSource is DependencyObject d) || d.ParentOfType<TabPanel>() == null)
				return;
			e.Handled = true;
			m_DropDownMenu.Items.Clear();
			foreach (RadPane pane in EnumeratePanes().Where(p => !p.IsHidden))
			{
				MenuItem item = new MenuItem { Header = pane.Title ?? pane.Header, IsChecked = pane.IsSelected };
				item.Click += (s, args) => pane.IsActive = true;
				m_DropDownMenu.Items.Add(item);
			}
			m_DropDownMenu.PlacementTarget = this;
			m_DropDownMenu.IsOpen = true;
		}

		internal void UpdateVisibility()
		{
			Visibility = EnumeratePanes().Any(p => !p.IsHidden && p.IsPinned) ? Visibility.Visible : Visibility.Collapsed;
			if (SelectedPane == null || SelectedPane.IsHidden)
				SelectedItem = EnumeratePanes().FirstOrDefault(p => !p.IsHidden && p.IsPinned);
			DockingLogicalTreeHelper.GetParentSplitContainer(this)?.UpdateVisibility();
		}
	}

	/// <summary>Lays out its pane groups and split containers side by side (Horizontal) or one above the other, with splitters.</summary>
	public class RadSplitContainer : ContentControl, ISplitItem
	{
		private readonly Grid m_Grid = new Grid();

		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(RadSplitContainer),
			new PropertyMetadata(Orientation.Horizontal, (d, e) => ((RadSplitContainer)d).Relayout()));
		public static readonly DependencyProperty InitialPositionProperty = DependencyProperty.Register(nameof(InitialPosition), typeof(DockState), typeof(RadSplitContainer),
			new PropertyMetadata(DockState.DockedLeft, (d, e) => DockingLogicalTreeHelper.GetParentDocking(d)?.Relayout()));

		public RadSplitContainer()
		{
			Content = m_Grid;
			Items.CollectionChanged += (s, e) => Relayout();
		}

		public DockingItemCollection Items { get; } = new DockingItemCollection();
		public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public DockState InitialPosition { get => (DockState)GetValue(InitialPositionProperty); set => SetValue(InitialPositionProperty, value); }
		public bool IsInToolWindow => DockingLogicalTreeHelper.GetParentToolWindow(this) != null;

		public IEnumerable<RadPaneGroup> EnumeratePaneGroups()
			=> Items.SelectMany(item => (item as RadSplitContainer)?.EnumeratePaneGroups() ?? (item is RadPaneGroup g ? new[] { g } : Enumerable.Empty<RadPaneGroup>()));

		public IEnumerable<RadPane> EnumeratePanes() => EnumeratePaneGroups().SelectMany(g => g.EnumeratePanes());

		// One star-sized cell per child, with a splitter between neighbours.
		private void Relayout()
		{
			m_Grid.Children.Clear();
			m_Grid.RowDefinitions.Clear();
			m_Grid.ColumnDefinitions.Clear();
			int iCell = 0;
			foreach (UIElement child in Items.OfType<UIElement>())
			{
				RadDocking.DetachFromParent(child);
				if (iCell > 0)
					AddCell(new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext, HorizontalAlignment = HorizontalAlignment.Stretch }, iCell++, new GridLength(4));
				AddCell(child, iCell++, new GridLength(1, GridUnitType.Star));
			}
			UpdateVisibility();
		}

		private void AddCell(UIElement element, int iCell, GridLength length)
		{
			if (Orientation == Orientation.Horizontal)
			{
				m_Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
				Grid.SetColumn(element, iCell);
			}
			else
			{
				m_Grid.RowDefinitions.Add(new RowDefinition { Height = length });
				Grid.SetRow(element, iCell);
			}
			m_Grid.Children.Add(element);
		}

		// Hidden when nothing in it is visible, except as the document host.
		internal void UpdateVisibility()
		{
			bool bVisible = Items.OfType<UIElement>().Any(e => e.Visibility == Visibility.Visible) || DockingLogicalTreeHelper.GetParentDocking(this)?.DocumentHost == this;
			Visibility = bVisible ? Visibility.Visible : Visibility.Collapsed;
			DockingLogicalTreeHelper.GetParentSplitContainer(this)?.UpdateVisibility();
		}
	}

	public class RadDocking : ContentControl
	{
		private readonly DockPanel m_DockPanel = new DockPanel();
		private readonly Dictionary<object, ToolWindow> m_DICT_ToolWindows = new Dictionary<object, ToolWindow>();
		private readonly AutoHideArea[] m_ARR_AutoHideAreas = new[] { Dock.Left, Dock.Top, Dock.Right, Dock.Bottom }.Select(d => new AutoHideArea { TabStripPlacement = d }).ToArray();
		private RadPane m_ActivePane;

		public static readonly DependencyProperty SerializationTagProperty = DependencyProperty.RegisterAttached("SerializationTag", typeof(string), typeof(RadDocking));
		public static readonly DependencyProperty FloatingLocationProperty = DependencyProperty.RegisterAttached("FloatingLocation", typeof(Point), typeof(RadDocking), new PropertyMetadata(new Point(double.NaN, double.NaN)));
		public static readonly DependencyProperty FloatingSizeProperty = DependencyProperty.RegisterAttached("FloatingSize", typeof(Size), typeof(RadDocking), new PropertyMetadata(new Size(400, 300)));
		public static readonly DependencyProperty DocumentHostProperty = DependencyProperty.Register(nameof(DocumentHost), typeof(object), typeof(RadDocking),
			new PropertyMetadata(null, (d, e) => ((RadDocking)d).Relayout()));

		public static string GetSerializationTag(DependencyObject obj) => (string)obj.GetValue(SerializationTagProperty);
		public static void SetSerializationTag(DependencyObject obj, string value) => obj.SetValue(SerializationTagProperty, value);
		public static Point GetFloatingLocation(DependencyObject obj) => (Point)obj.GetValue(FloatingLocationProperty);
		public static void SetFloatingLocation(DependencyObject obj, Point value) => obj.SetValue(FloatingLocationProperty, value);
		public static Size GetFloatingSize(DependencyObject obj) => (Size)obj.GetValue(FloatingSizeProperty);
		public static void SetFloatingSize(DependencyObject obj, Size value) => obj.SetValue(FloatingSizeProperty, value);

		public RadDocking()
		{
			Content = m_DockPanel;
			m_DockPanel.SetBinding(MarginProperty, new System.Windows.Data.Binding(nameof(Padding)) { Source = this });
			Items.CollectionChanged += (s, e) => Relayout();
			Loaded += (s, e) => Relayout();
		}

		public DockingItemCollection Items { get; } = new DockingItemCollection();
		public object DocumentHost { get => GetValue(DocumentHostProperty); set => SetValue(DocumentHostProperty, value); }
		public ActivationMode PaneActivationMode { get; set; }
		public bool IsLayoutChanging { get; private set; }

		public event EventHandler<ActivePangeChangedEventArgs> ActivePaneChanged;
		public event EventHandler<ElementCreatedEventArgs> PaneGroupCreated, ToolWindowCreated;
		public event EventHandler LayoutChangeStarted, LayoutChangeEnded;
		public event EventHandler<LayoutSerializationSavingEventArgs> ElementLayoutSaving;
		public event EventHandler<LayoutSerializationLoadingEventArgs> ElementLoading;
		public event EventHandler<LayoutSerializationEventArgs> ElementLoaded;
		public event RadRoutedEventHandler PaneStateChange;
		public event EventHandler<StateChangeEventArgs> PreviewShow, PreviewClose, Close, Pin, Unpin;

		/// <summary>The root elements: the items, then the document host.</summary>
		private IEnumerable<object> RootElements => (DocumentHost == null || Items.Contains(DocumentHost)) ? Items : Items.Append(DocumentHost);

		public IEnumerable<RadSplitContainer> SplitContainers => RootElements.OfType<RadSplitContainer>().SelectMany(AllSplitContainers);

		private static IEnumerable<RadSplitContainer> AllSplitContainers(RadSplitContainer split)
			=> split.Items.OfType<RadSplitContainer>().SelectMany(AllSplitContainers).Prepend(split);

		public IEnumerable<RadPaneGroup> EnumeratePaneGroups()
			=> RootElements.SelectMany(item => (item as RadSplitContainer)?.EnumeratePaneGroups() ?? (item is RadPaneGroup g ? new[] { g } : Enumerable.Empty<RadPaneGroup>()));

		/// <summary>Every pane of the layout, hidden ones too.</summary>
		public IEnumerable<RadPane> Panes => EnumeratePaneGroups().SelectMany(g => g.EnumeratePanes());

		public RadPane ActivePane
		{
			get => m_ActivePane;
			set
			{
				if (m_ActivePane == value)
					return;
				RadPane paneOld = m_ActivePane;
				m_ActivePane = value;
				if (paneOld != null)
					paneOld.IsActive = false;
				if (value != null)
					value.IsActive = true;
				ActivePaneChanged?.Invoke(this, new ActivePangeChangedEventArgs(paneOld, value));
			}
		}

		internal void RaisePreviewShow(RadPane pane) => PreviewShow?.Invoke(this, new StateChangeEventArgs(pane));
		internal void RaisePaneStateChange(RadPane pane) => PaneStateChange?.Invoke(this, new RadRoutedEventArgs(null, pane));

		internal void OnPinnedChanged(RadPane pane)
		{
			UpdateAutoHideAreas();
			(pane.IsPinned ? Pin : Unpin)?.Invoke(this, new StateChangeEventArgs(pane));
			RaisePaneStateChange(pane);
		}

		/// <summary>Closing a pane hides it, unless a PreviewClose handler handles the request.</summary>
		internal void ClosePane(RadPane pane)
		{
			var args = new StateChangeEventArgs(pane);
			PreviewClose?.Invoke(this, args);
			if (!args.Handled)
			{
				pane.IsHidden = true;
				Close?.Invoke(this, new StateChangeEventArgs(pane));
			}
		}

		internal void MakeFloating(RadPane pane, DockState enState)
		{
			pane.IsFloatingOnly = (enState == DockState.FloatingOnly);
			if (pane.IsFloating)
				return;
			IsLayoutChanging = true;
			LayoutChangeStarted?.Invoke(this, EventArgs.Empty);
			pane.RemoveFromParent();
			RadPaneGroup group = new RadPaneGroup();
			group.Items.Add(pane);
			RadSplitContainer split = new RadSplitContainer { InitialPosition = enState };
			split.Items.Add(group);
			PaneGroupCreated?.Invoke(this, new ElementCreatedEventArgs(pane, group));
			Items.Add(split);
			IsLayoutChanging = false;
			LayoutChangeEnded?.Invoke(this, EventArgs.Empty);
		}

		internal static void DetachFromParent(UIElement element)
		{
			if (LogicalTreeHelper.GetParent(element) is Panel panel)
				panel.Children.Remove(element);
			else if (LogicalTreeHelper.GetParent(element) is ContentControl cc && cc.Content == element)
				cc.Content = null;
		}

		/// <summary>Docks the items at the sides given by their initial positions round the document host, and shows floating ones in tool windows.</summary>
		internal void Relayout()
		{
			m_DockPanel.Children.Clear();
			foreach (AutoHideArea area in m_ARR_AutoHideAreas)
			{
				DockPanel.SetDock(area, area.TabStripPlacement);
				m_DockPanel.Children.Add(area);
			}
			UpdateAutoHideAreas();
			foreach (FrameworkElement element in Items.OfType<FrameworkElement>().Where(i => i != DocumentHost))
			{
				DockState enPosition = (element as RadSplitContainer)?.InitialPosition ?? DockState.DockedLeft;
				if (enPosition >= DockState.FloatingDockable)
				{
					EnsureToolWindow(element);
					continue;
				}
				DetachFromParent(element);
				DockPanel.SetDock(element, (Dock)enPosition);
				m_DockPanel.Children.Add(element);
			}
			UIElement docHost = (DocumentHost as UIElement) ?? new Border();
			DetachFromParent(docHost);
			m_DockPanel.Children.Add(docHost);

			// Tool windows whose container left the items close.
			foreach (object item in m_DICT_ToolWindows.Keys.Where(k => !Items.Contains(k)).ToList())
			{
				m_DICT_ToolWindows[item].Close();
				m_DICT_ToolWindows.Remove(item);
			}
		}

		/// <summary>Unpinned panes leave their groups' tabs for the auto-hide area at the side where their group docks; pinned ones go back.</summary>
		private void UpdateAutoHideAreas()
		{
			List<RadPane> LIST_Panes = Panes.ToList();
			foreach (AutoHideArea area in m_ARR_AutoHideAreas)
				foreach (RadPane pane in area.Items.OfType<RadPane>().Where(p => p.IsPinned || !LIST_Panes.Contains(p)).ToList())
					area.Items.Remove(pane);
			foreach (RadPaneGroup group in EnumeratePaneGroups())
			{
				group.MirrorItems();
				DockState enPosition = RootElements.OfType<RadSplitContainer>().FirstOrDefault(s => s.EnumeratePaneGroups().Contains(group))?.InitialPosition ?? DockState.DockedLeft;
				foreach (RadPane pane in group.EnumeratePanes().Where(p => !p.IsPinned && p.Parent == null))
					m_ARR_AutoHideAreas[enPosition >= DockState.FloatingDockable ? 0 : (int)enPosition].Items.Add(pane);
			}
		}

		private void EnsureToolWindow(FrameworkElement element)
		{
			if (m_DICT_ToolWindows.ContainsKey(element) || !IsLoaded)
				return;
			DetachFromParent(element);
			Point location = GetFloatingLocation(element);
			ToolWindow toolWindow = new ToolWindow(this) { Content = element, Left = location.X, Top = location.Y, Owner = this };
			m_DICT_ToolWindows[element] = toolWindow;
			ToolWindowCreated?.Invoke(this, new ElementCreatedEventArgs(element, toolWindow));
			toolWindow.ShowTool(GetFloatingSize(element));
		}

		#region Layout serialization

		private const string _CONST_strProperty = "Property";

		public void SaveLayout(Stream destination, bool bIndent = false)
		{
			using XmlWriter writer = XmlWriter.Create(destination, new XmlWriterSettings { Indent = bIndent, CloseOutput = false });
			writer.WriteStartDocument();
			bool bWritten = WriteElement(writer, this, () =>
			{
				if (DocumentHost is DependencyObject docHost)
				{
					writer.WriteStartElement(nameof(DocumentHost));
					WriteChild(writer, docHost);
					writer.WriteEndElement();
				}
				writer.WriteStartElement(nameof(Items));
				foreach (object item in Items.Where(i => i != DocumentHost))
					WriteChild(writer, item);
				writer.WriteEndElement();
			});
			if (!bWritten)
				writer.WriteElementString(nameof(RadDocking), string.Empty);
			writer.WriteEndDocument();
		}

		private void WriteChild(XmlWriter writer, object item)
		{
			switch (item)
			{
			case RadSplitContainer split:
				WriteElement(writer, split, () => split.Items.ToList().ForEach(child => WriteChild(writer, child)),
					("Orientation", split.Orientation.ToString()), ("InitialPosition", split.InitialPosition.ToString()),
					("FloatingLocation", GetFloatingLocation(split).ToString(CultureInfo.InvariantCulture)),
					("FloatingSize", GetFloatingSize(split).ToString(CultureInfo.InvariantCulture)));
				break;
			case RadPaneGroup group:
				WriteElement(writer, group, () => group.EnumeratePanes().ToList().ForEach(pane => WriteChild(writer, pane)),
					("SelectedIndex", group.SelectedIndex.ToString(CultureInfo.InvariantCulture)));
				break;
			case RadPane pane:
				WriteElement(writer, pane, null, ("Header", pane.Header as string), ("Title", pane.Title as string), ("IsHidden", pane.IsHidden.ToString()),
					("IsPinned", pane.IsPinned.ToString()), ("IsFloatingOnly", pane.IsFloatingOnly.ToString()));
				break;
			}
		}

		/// <summary>Raises ElementLayoutSaving and, unless cancelled, writes the element with its tag, attributes, properties and children.</summary>
		private bool WriteElement(XmlWriter writer, DependencyObject element, Action writeChildren, params (string strName, string strValue)[] ARR_Attributes)
		{
			var args = new LayoutSerializationSavingEventArgs(element);
			ElementLayoutSaving?.Invoke(this, args);
			if (args.Cancel)
				return false;
			writer.WriteStartElement(element is RadDocking ? nameof(RadDocking) : element.GetType().Name);
			foreach (var (strName, strValue) in ARR_Attributes.Prepend(("SerializationTag", GetSerializationTag(element))))
				if (strValue != null)
					writer.WriteAttributeString(strName, strValue);
			foreach (var kvp in args.ElementProperties)
			{
				writer.WriteStartElement(_CONST_strProperty);
				writer.WriteAttributeString("Key", kvp.Key);
				writer.WriteAttributeString("Value", kvp.Value ?? string.Empty);
				writer.WriteEndElement();
			}
			writeChildren?.Invoke();
			writer.WriteEndElement();
			return true;
		}

		public void LoadLayout(Stream source)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(source);
			XmlElement root = doc.DocumentElement;
			if (root?.Name != nameof(RadDocking))
				throw new XmlException("The layout has no RadDocking root element.");

			IsLayoutChanging = true;
			LayoutChangeStarted?.Invoke(this, EventArgs.Empty);
			try
			{
				ActivePane = null;
				Items.Clear();
				DocumentHost = null;
				LoadElement(root, this);
				if (root[nameof(DocumentHost)]?.ChildNodes.OfType<XmlElement>().FirstOrDefault() is XmlElement docElement)
					DocumentHost = ReadChild(docElement);
				foreach (XmlElement child in root[nameof(Items)]?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
					if (ReadChild(child) is object item)
						Items.Add(item);
			}
			finally
			{
				IsLayoutChanging = false;
				LayoutChangeEnded?.Invoke(this, EventArgs.Empty);
			}
		}

		private object ReadChild(XmlElement element)
		{
			string Attribute(string strName, string strDefault) => element.GetAttribute(strName) is { Length: > 0 } strValue ? strValue : strDefault;
			IEnumerable<object> Children() => element.ChildNodes.OfType<XmlElement>().Select(ReadChild).Where(c => c != null).ToList();

			switch (element.Name)
			{
			case nameof(RadSplitContainer):
				RadSplitContainer split = new RadSplitContainer
				{
					Orientation = Enum.Parse<Orientation>(Attribute("Orientation", nameof(Orientation.Horizontal))),
					InitialPosition = Enum.Parse<DockState>(Attribute("InitialPosition", nameof(DockState.DockedLeft))),
				};
				SetFloatingLocation(split, Point.Parse(Attribute("FloatingLocation", "NaN,NaN")));
				SetFloatingSize(split, Size.Parse(Attribute("FloatingSize", "400,300")));
				LoadElement(element, split);
				foreach (object child in Children())
					split.Items.Add(child);
				return split;

			case nameof(RadPaneGroup):
				RadPaneGroup group = (RadPaneGroup)LoadElement(element, new RadPaneGroup());
				foreach (object child in Children())
					group.Items.Add(child);
				if (int.TryParse(Attribute("SelectedIndex", "-1"), out int iSelected) && iSelected >= 0 && iSelected < group.Items.Count)
					group.SelectedIndex = iSelected;
				return group;

			case nameof(RadPane):
				RadPane pane = new RadPane
				{
					Header = Attribute("Header", null),
					IsHidden = Attribute("IsHidden", null) == bool.TrueString,
					IsPinned = Attribute("IsPinned", null) != bool.FalseString,
					IsFloatingOnly = Attribute("IsFloatingOnly", null) == bool.TrueString,
				};
				if (Attribute("Title", null) is string strTitle)
					pane.Title = strTitle;
				return LoadElement(element, pane);

			default:
				return null;
			}
		}

		/// <summary>For an element with a serialization tag, raises ElementLoading (a handler may supply the element) and ElementLoaded.</summary>
		private DependencyObject LoadElement(XmlElement element, DependencyObject target)
		{
			string strTag = element.GetAttribute("SerializationTag");
			if (string.IsNullOrEmpty(strTag))
				return target;
			Dictionary<string, string> DICT_Properties = element.ChildNodes.OfType<XmlElement>().Where(e => e.Name == _CONST_strProperty)
				.GroupBy(e => e.GetAttribute("Key")).ToDictionary(g => g.Key, g => g.Last().GetAttribute("Value"));

			var argsLoading = new LayoutSerializationLoadingEventArgs(strTag, DICT_Properties);
			ElementLoading?.Invoke(this, argsLoading);
			if (argsLoading.AffectedElement is DependencyObject supplied && supplied.GetType() == target.GetType())
				target = supplied;
			SetSerializationTag(target, strTag);
			ElementLoaded?.Invoke(this, new LayoutSerializationEventArgs(target, strTag, DICT_Properties));
			return target;
		}

		#endregion
	}
}

namespace Telerik.Windows.Controls.Docking
{
	/// <summary>A pane group or split container in the docking layout.</summary>
	public interface ISplitItem
	{
		IEnumerable<RadPane> EnumeratePanes();
	}

	/// <summary>The tab strip of unpinned panes at an edge of the docking; a click on a tab activates its pane, and the
	/// selected pane slides out beside the strip (PART_Popup) while it is active.</summary>
	[TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
	public class AutoHideArea : TabControl
	{
		static AutoHideArea()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoHideArea), new FrameworkPropertyMetadata(typeof(AutoHideArea)));
		}

		private Popup m_Popup;

		public AutoHideArea()
		{
			// After the tab's own handling (it marks the click handled) and the program's preview handlers.
			AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) =>
			{
				if ((e.OriginalSource as DependencyObject)?.ParentOfType<RadPane>() is RadPane pane && pane.Parent == this && !pane.IsActive)
					pane.IsActive = true;
			}), true);
		}

		public bool AllowDragReorder { get; set; }
		public RadPane SelectedPane => SelectedItem as RadPane;

		public new event RadSelectionChangedEventHandler SelectionChanged;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			m_Popup = GetTemplateChild("PART_Popup") as Popup;
			UpdateShown();
		}

		protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			UpdateShown();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			UpdateShown();
			SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
		}

		/// <summary>Shown while it holds a visible pane; the selected pane slides out while it is active.</summary>
		internal void UpdateShown()
		{
			Visibility = Items.OfType<RadPane>().Any(p => !p.IsHidden) ? Visibility.Visible : Visibility.Collapsed;
			if (m_Popup != null)
				m_Popup.IsOpen = SelectedPane is RadPane pane && pane.IsActive && !pane.IsHidden;
		}
	}

	/// <summary>The window of a floating split container; closing it hides its panes.</summary>
	public class ToolWindow : WindowBase
	{
		static ToolWindow()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolWindow), new FrameworkPropertyMetadata(typeof(ToolWindow)));
		}

		private bool m_bClosingByDocking;

		internal ToolWindow(RadDocking docking) { Docking = docking; }

		internal RadDocking Docking { get; }

		internal void ShowTool(Size size)
		{
			EnsureHostWindow(size).Closing += (s, e) =>
			{
				if (!m_bClosingByDocking)
				{
					e.Cancel = true;
					foreach (RadPane pane in ((Content as RadSplitContainer)?.EnumeratePanes() ?? Enumerable.Empty<RadPane>()).Where(p => !p.IsHidden).ToList())
						Docking.ClosePane(pane);
				}
			};
			UpdateShown();
		}

		/// <summary>Shows the window while it holds a visible pane, hides it otherwise.</summary>
		internal void UpdateShown()
		{
			if ((Content as RadSplitContainer)?.EnumeratePanes().Any(p => !p.IsHidden) == true)
				m_HostWindow?.Show();
			else
				m_HostWindow?.Hide();
		}

		public override void Close()
		{
			m_bClosingByDocking = true;
			base.Close();
		}
	}

	public static class DockingLogicalTreeHelper
	{
		// Logical parents first: a pane's content is the pane's logical child but is shown by its group.
		private static T ParentOfType<T>(DependencyObject element) where T : DependencyObject
		{
			while (element != null)
			{
				element = LogicalTreeHelper.GetParent(element) ?? ParentOfTypeExtensions.GetParent(element);
				if (element is T found)
					return found;
			}
			return null;
		}

		public static RadPane GetParentPane(DependencyObject element) => (element as RadPane) ?? ParentOfType<RadPane>(element);
		public static RadPaneGroup GetParentPaneGroup(DependencyObject element) => ParentOfType<RadPaneGroup>(element);
		public static RadSplitContainer GetParentSplitContainer(DependencyObject element) => ParentOfType<RadSplitContainer>(element);
		public static RadDocking GetParentDocking(DependencyObject element) => ParentOfType<RadDocking>(element);
		public static ToolWindow GetParentToolWindow(DependencyObject element) => ParentOfType<ToolWindow>(element);
	}

	public class StateChangeEventArgs : RadRoutedEventArgs
	{
		public StateChangeEventArgs(params RadPane[] ARR_Panes) { Panes = ARR_Panes; }
		public IEnumerable<RadPane> Panes { get; }
	}

	public class ActivePangeChangedEventArgs : EventArgs
	{
		public ActivePangeChangedEventArgs(RadPane oldPane, RadPane newPane) { OldPane = oldPane; NewPane = newPane; }
		public RadPane OldPane { get; }
		public RadPane NewPane { get; }
	}

	public class ElementCreatedEventArgs : EventArgs
	{
		public ElementCreatedEventArgs(DependencyObject sourceElement, DependencyObject createdElement) { SourceElement = sourceElement; CreatedElement = createdElement; }
		public DependencyObject SourceElement { get; }
		public DependencyObject CreatedElement { get; }
	}

	public class DropDownEventArgs : EventArgs
	{
		public DropDownEventArgs(IEnumerable dropDownItemsSource) { DropDownItemsSource = dropDownItemsSource; }
		public IEnumerable DropDownItemsSource { get; }
	}

	public class LayoutSerializationEventArgs : EventArgs
	{
		public LayoutSerializationEventArgs(DependencyObject affectedElement, string strTag, Dictionary<string, string> elementProperties)
		{
			AffectedElement = affectedElement;
			AffectedElementSerializationTag = strTag;
			ElementProperties = elementProperties;
		}

		public DependencyObject AffectedElement { get; set; }
		public string AffectedElementSerializationTag { get; }
		public Dictionary<string, string> ElementProperties { get; }
	}

	public class LayoutSerializationSavingEventArgs : LayoutSerializationEventArgs
	{
		public LayoutSerializationSavingEventArgs(DependencyObject affectedElement)
			: base(affectedElement, RadDocking.GetSerializationTag(affectedElement), new Dictionary<string, string>()) { }

		public bool Cancel { get; set; }
	}

	public class LayoutSerializationLoadingEventArgs : LayoutSerializationEventArgs
	{
		public LayoutSerializationLoadingEventArgs(string strTag, Dictionary<string, string> elementProperties) : base(null, strTag, elementProperties) { }
	}
}
