// Stand-in for Telerik UI for WPF: RadTreeView and RadTreeViewItem (settable selection, in-place editing
// of an item's text, double click, dragging items within the tree) and the drag-drop helpers
// (DragDropManager, DragDropPayloadManager, TreeViewDragDropOptions) the program handles.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows;
using Telerik.Windows.Controls.TreeView;

namespace Telerik.Windows.Controls
{
	public class RadTreeView : System.Windows.Controls.TreeView
	{
		private Point m_ptDragStart;
		private RadTreeViewItem m_DragCandidate;

		public RadTreeView()
		{
			AddHandler(GotFocusEvent, new RoutedEventHandler(OnGotFocus), true);
		}

		public bool IsEditable { get; set; }
		/// <summary>
		/// Drag and drop starts switched on in this stub; Telerik's tree starts with it off until
		/// this is set to true.
		/// </summary>
		public bool IsDragDropEnabled { get; set; } = true;
		public string PathSeparator { get; set; } = "\\";
		public bool IsEditing => EditingContainer != null;
		internal RadTreeViewItem EditingContainer { get; set; }

		/// <summary>The selected item; setting it selects the item's realized container.</summary>
		public new object SelectedItem
		{
			get => base.SelectedItem;
			// Only a realized container is selected here, so an item under a collapsed or not yet
			// generated parent is silently left unselected; Telerik's tree selects the data item
			// whether or not it has a container.
			set
			{
				if (value == null)
				{
					if (SelectedContainer != null)
						SelectedContainer.IsSelected = false;
				}
				else if (FindContainer(this, value) is RadTreeViewItem container)
				{
					container.IsSelected = true;
					container.BringIntoView();
				}
			}
		}

		public RadTreeViewItem SelectedContainer => (base.SelectedItem == null) ? null : FindContainer(this, base.SelectedItem);

		public event SelectionChangedEventHandler SelectionChanged;
		public event EventHandler<RadTreeViewItemEditedEventArgs> PreviewEdited;
		public event RadRoutedEventHandler ItemDoubleClick;

		protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

		protected virtual void OnGotFocus(object sender, RoutedEventArgs e) { }

		protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
		{
			base.OnSelectedItemChanged(e);
			SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
				e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue },
				e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue }));
		}

		/// <summary>The container of type T under the given point (relative to the tree), or null.</summary>
		public T GetContainerAtPoint<T>(Point point) where T : DependencyObject
		{
			DependencyObject hit = InputHitTest(point) as DependencyObject;
			return (hit as T) ?? hit?.ParentOfType<T>();
		}

		/// <summary>Expands the items along the path (item texts joined by <see cref="PathSeparator"/>) and selects the last one.</summary>
		public void SelectItemByPath(string strPath)
		{
			ItemsControl parent = this;
			RadTreeViewItem container = null;
			foreach (string strPart in (strPath ?? string.Empty).Split(PathSeparator, StringSplitOptions.RemoveEmptyEntries))
			{
				parent.ApplyTemplate();
				parent.UpdateLayout();
				container = parent.Items.Cast<object>()
					.Select(item => parent.ItemContainerGenerator.ContainerFromItem(item) as RadTreeViewItem)
					.FirstOrDefault(c => c != null && c.GetItemText() == strPart);
				if (container == null)
					return;
				container.IsExpanded = true;
				parent = container;
			}
			if (container != null)
			{
				container.IsSelected = true;
				container.BringIntoView();
			}
		}

		internal static RadTreeViewItem FindContainer(ItemsControl parent, object item)
		{
			if (parent.ItemContainerGenerator.ContainerFromItem(item) is RadTreeViewItem direct)
				return direct;
			foreach (object child in parent.Items)
			{
				if (parent.ItemContainerGenerator.ContainerFromItem(child) is RadTreeViewItem container && FindContainer(container, item) is RadTreeViewItem found)
					return found;
			}
			return null;
		}

		internal void RaiseEdited(RadTreeViewItem container, object oldValue, object newValue)
			=> PreviewEdited?.Invoke(this, new RadTreeViewItemEditedEventArgs(container, oldValue, newValue));

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonDown(e);
			m_ptDragStart = e.GetPosition(this);
			m_DragCandidate = (e.OriginalSource as DependencyObject)?.ParentOfType<RadTreeViewItem>();
			if (e.ClickCount == 2 && m_DragCandidate != null && !IsEditing)
				ItemDoubleClick?.Invoke(this, new RadRoutedEventArgs(null, m_DragCandidate));
		}

		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			base.OnPreviewMouseMove(e);
			if (e.LeftButton != MouseButtonState.Pressed || m_DragCandidate == null || !IsDragDropEnabled || IsEditing)
				return;
			Vector delta = e.GetPosition(this) - m_ptDragStart;
			if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;

			RadTreeViewItem source = m_DragCandidate;
			m_DragCandidate = null;
			var options = new TreeViewDragDropOptions { DragSourceItem = source, DraggedItems = new[] { source.Item } };
			DataObject data = new DataObject();
			data.SetData(TreeViewDragDropOptions.Key, options);
			// The stub only starts a WPF drag with the options attached. It never moves the
			// dragged item itself and draws no drag cue or drop-position marker, whereas Telerik's
			// tree shows both and reorders its items on drop.
			System.Windows.DragDrop.DoDragDrop(this, data, DragDropEffects.Move | DragDropEffects.Copy);
		}

		// Keeps the drop target of the drag options up to date before the program's handlers run.
		private void UpdateDropTarget(System.Windows.DragEventArgs e)
		{
			if (e.Data.GetDataPresent(TreeViewDragDropOptions.Key) && e.Data.GetData(TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options)
				options.DropTargetItem = (e.OriginalSource as DependencyObject)?.ParentOfType<RadTreeViewItem>();
		}

		protected override void OnPreviewDragEnter(System.Windows.DragEventArgs e) { UpdateDropTarget(e); base.OnPreviewDragEnter(e); }
		protected override void OnPreviewDragOver(System.Windows.DragEventArgs e) { UpdateDropTarget(e); base.OnPreviewDragOver(e); }
		protected override void OnPreviewDrop(System.Windows.DragEventArgs e) { UpdateDropTarget(e); base.OnPreviewDrop(e); }
	}

	/// <summary>A tree item whose text can be edited in place (BeginEdit, CommitEdit, CancelEdit).</summary>
	public class RadTreeViewItem : TreeViewItem
	{
		private DataTemplate m_SavedHeaderTemplate;
		private TextBox m_EditTextBox;
		private object m_OldValue;

		public RadTreeView ParentTreeView => this.ParentOfType<RadTreeView>();

		/// <summary>The data item shown by this container.</summary>
		public object Item => ParentItemsControl?.ItemContainerGenerator.ItemFromContainer(this) is object item && item != DependencyProperty.UnsetValue ? item : this;

		public ItemsControl ParentItemsControl => ItemsControlFromItemContainer(this);

		public bool IsInEditMode => m_EditTextBox != null;

		/// <summary>The previous visible item in the tree (the previous sibling's last expanded descendant, or the parent).</summary>
		public RadTreeViewItem PreviousItem
		{
			get
			{
				ItemsControl parent = ParentItemsControl;
				int iIndex = parent?.ItemContainerGenerator.IndexFromContainer(this) ?? -1;
				if (iIndex <= 0)
					return parent as RadTreeViewItem;
				RadTreeViewItem prev = parent.ItemContainerGenerator.ContainerFromIndex(iIndex - 1) as RadTreeViewItem;
				while (prev != null && prev.IsExpanded && prev.Items.Count > 0)
					prev = prev.ItemContainerGenerator.ContainerFromIndex(prev.Items.Count - 1) as RadTreeViewItem ?? prev;
				return prev;
			}
		}

		/// <summary>The next visible item in the tree.</summary>
		public RadTreeViewItem NextItem
		{
			get
			{
				if (IsExpanded && Items.Count > 0 && ItemContainerGenerator.ContainerFromIndex(0) is RadTreeViewItem first)
					return first;
				for (RadTreeViewItem current = this; current != null; current = current.ParentItemsControl as RadTreeViewItem)
				{
					ItemsControl parent = current.ParentItemsControl;
					int iIndex = parent?.ItemContainerGenerator.IndexFromContainer(current) ?? -1;
					if (parent != null && iIndex >= 0 && iIndex + 1 < parent.Items.Count)
						return parent.ItemContainerGenerator.ContainerFromIndex(iIndex + 1) as RadTreeViewItem;
				}
				return null;
			}
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.F2 && !IsInEditMode && ParentTreeView?.IsEditable == true)
			{
				e.Handled = BeginEdit();
				return;
			}
			base.OnKeyDown(e);
		}

		/// <summary>The text edited in place: the value at the tree's TextSearch.TextPath or DisplayMemberPath, else the header's text.</summary>
		internal string GetItemText()
		{
			object item = Item;
			if (GetItemTextProperty(item) is PropertyInfo prop)
				return prop.GetValue(item)?.ToString();
			return Header as string ?? this.FindChildByType<TextBlock>()?.Text ?? Header?.ToString();
		}

		private PropertyInfo GetItemTextProperty(object item)
		{
			RadTreeView tree = ParentTreeView;
			string strPath = (tree == null ? null : TextSearch.GetTextPath(tree)) is { Length: > 0 } p ? p : tree?.DisplayMemberPath;
			return string.IsNullOrEmpty(strPath) ? null : item?.GetType().GetProperty(strPath, BindingFlags.Public | BindingFlags.Instance);
		}

		/// <summary>The edited value: for a bound item, a copy of the item whose text property holds the new text (the item itself is left as it is), else the text.</summary>
		private object GetEditedValue(string strNewValue)
		{
			object item = Item;
			if (item == this || GetItemTextProperty(item) is not { CanWrite: true } prop)
				return strNewValue;
			object itemCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(item, null);
			prop.SetValue(itemCopy, strNewValue);
			return itemCopy;
		}

		public bool BeginEdit()
		{
			RadTreeView tree = ParentTreeView;
			if (IsInEditMode || tree == null || !tree.IsEditable)
				return false;

			m_OldValue = GetItemText();
			m_SavedHeaderTemplate = HeaderTemplate;
			HeaderTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TextBox)) };
			ApplyTemplate();
			UpdateLayout();
			m_EditTextBox = this.FindChildByType<TextBox>();
			if (m_EditTextBox == null)
			{
				HeaderTemplate = m_SavedHeaderTemplate;
				return false;
			}
			tree.EditingContainer = this;
			m_EditTextBox.Text = m_OldValue as string ?? string.Empty;
			m_EditTextBox.SelectAll();
			m_EditTextBox.Focus();
			m_EditTextBox.PreviewKeyDown += EditTextBox_PreviewKeyDown;
			m_EditTextBox.LostKeyboardFocus += (s, e) => CommitEdit();
			return true;
		}

		private void EditTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.Escape)
			{
				e.Handled = true;
				if (e.Key == Key.Enter)
					CommitEdit();
				else
					CancelEdit();
			}
		}

		public bool CommitEdit()
		{
			if (!IsInEditMode)
				return false;
			string strNewValue = m_EditTextBox.Text;
			EndEdit();
			if (!Equals(strNewValue, m_OldValue))
				ParentTreeView?.RaiseEdited(this, m_OldValue, GetEditedValue(strNewValue));
			return true;
		}

		public void CancelEdit() => EndEdit();

		private void EndEdit()
		{
			if (!IsInEditMode)
				return;
			RadTreeView tree = ParentTreeView;
			m_EditTextBox = null;
			HeaderTemplate = m_SavedHeaderTemplate;
			if (tree != null)
				tree.EditingContainer = null;
			Focus();
		}
	}

	public class RadTreeViewItemEditedEventArgs : RadRoutedEventArgs
	{
		public RadTreeViewItemEditedEventArgs(RadTreeViewItem container, object oldValue, object newValue)
			: base(null, container)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}

		public object OldValue { get; }
		public object NewValue { get; }
	}
}

namespace Telerik.Windows.Controls.TreeView
{
	public enum DropAction { None, Move, Copy }

	/// <summary>What is being dragged within a tree view and where it would drop; carried in the drag data under <see cref="Key"/>.</summary>
	public class TreeViewDragDropOptions
	{
		public const string Key = "TreeViewDragDropOptions";

		public object DragSourceItem { get; set; }
		public object DropTargetItem { get; set; }
		public IEnumerable<object> DraggedItems { get; set; }
		public DropAction DropAction { get; set; } = DropAction.Move;
	}
}

namespace Telerik.Windows.DragDrop
{
	public delegate void DragEventHandler(object sender, DragEventArgs e);

	/// <summary>The WPF drag event's arguments, as passed to the handlers added through <see cref="DragDropManager"/>.</summary>
	public class DragEventArgs : RoutedEventArgs
	{
		private readonly System.Windows.DragEventArgs m_Args;

		public DragEventArgs(System.Windows.DragEventArgs args) : base(args.RoutedEvent, args.Source) { m_Args = args; }

		public IDataObject Data => m_Args.Data;
		public DragDropEffects AllowedEffects => m_Args.AllowedEffects;
		public DragDropEffects Effects { get => m_Args.Effects; set => m_Args.Effects = value; }
		public Point GetPosition(IInputElement relativeTo) => m_Args.GetPosition(relativeTo);
	}

	public static class DragDropManager
	{
		// The stand-in's drag and drop never captures the mouse, so there is nothing to allow or refuse.
		public static void SetAllowCapturedDrag(DependencyObject obj, bool value) { }

		private static void AddHandler(UIElement element, RoutedEvent routedEvent, DragEventHandler handler, bool bHandledEventsToo)
		{
			element.AddHandler(routedEvent, new System.Windows.DragEventHandler((s, e) =>
			{
				var args = new DragEventArgs(e) { Handled = e.Handled };
				handler(s, args);
				e.Handled = args.Handled;
			}), bHandledEventsToo);
		}

		public static void AddPreviewDragEnterHandler(UIElement element, DragEventHandler handler, bool bHandledEventsToo = false)
			=> AddHandler(element, System.Windows.DragDrop.PreviewDragEnterEvent, handler, bHandledEventsToo);
		public static void AddDragOverHandler(UIElement element, DragEventHandler handler, bool bHandledEventsToo = false)
			=> AddHandler(element, System.Windows.DragDrop.DragOverEvent, handler, bHandledEventsToo);
		public static void AddDropHandler(UIElement element, DragEventHandler handler, bool bHandledEventsToo = false)
			=> AddHandler(element, System.Windows.DragDrop.DropEvent, handler, bHandledEventsToo);
	}

	public static class DragDropPayloadManager
	{
		public static object GetDataFromObject(IDataObject data, string strFormat)
			=> (data != null && data.GetDataPresent(strFormat)) ? data.GetData(strFormat) : null;
	}
}
