using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using ValvoVia.Controls;

namespace ValvoVia
{
	// The visual-tree, focus, dispatching and small control helpers the UI calls (most also as extensions).
	public static class UIHelper
	{
		/// <summary>
		/// Sizes in points. InitFontSizeComboBox adds the current size to these, so the list needs
		/// no gaps for it.
		/// </summary>
		private static readonly double[] _CONST_ARR_dFontSizes = { 8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

		#region Dispatching and events

		// Runs the action on the element's UI thread once the current work (layout included) is done.
		public static void DispatchToUI(this DispatcherObject Target, Action FuncToDispatch)
		{
			// BeginInvoke returns at once, so the action never runs inside the caller, even on the
			// UI thread. Input priority is lower than Render and Loaded, so pending layout and
			// render work goes first.
			Target.Dispatcher.BeginInvoke(DispatcherPriority.Input, FuncToDispatch);
		}

		// Runs the action once, when the element is loaded (now if it already is).
		public static void OneTimeEvent_Loaded(this FrameworkElement Target, Action OnLoaded)
		{
			// Loaded has already fired, so waiting for it would stall until a later reload.
			if (Target.IsLoaded)
			{
				OnLoaded();
				return;
			}

			// Declared before it is assigned so the lambda can refer to itself to unsubscribe.
			RoutedEventHandler handler = null;
			handler = (sender, e) =>
			{
				// Unsubscribed before the call, so a reload or a throwing action cannot run it
				// twice.
				Target.Loaded -= handler;
				OnLoaded();
			};
			Target.Loaded += handler;
		}

		public static void SafeEventHandlerCall(EventHandler Handler, object Sender, EventArgs e = null)
		{
			// A null e becomes EventArgs.Empty. No subscribers means nothing happens.
			Handler?.Invoke(Sender, e ?? EventArgs.Empty);
		}

		public static void SafeEventHandlerCall<T>(EventHandler<T> Handler, object Sender, T e)
		{
			Handler?.Invoke(Sender, e);
		}

		#endregion

		#region Tree search

		private static DependencyObject GetParent(DependencyObject Child)
		{
			// VisualTreeHelper.GetParent throws for content elements that are neither Visual nor
			// Visual3D. Those, and visuals without a visual parent, fall back to the logical
			// parent.
			DependencyObject Parent = (Child is Visual || Child is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(Child) : null;
			return Parent ?? LogicalTreeHelper.GetParent(Child);
		}

		// The nearest parent of type T (visual tree first, then logical).
		public static T FindParent<T>(this DependencyObject Child) where T : DependencyObject
		{
			// The search starts at the parent, so Child itself is never returned, even when it is
			// a T. A null child gives null.
			for (DependencyObject Parent = (Child == null ? null : GetParent(Child)); Parent != null; Parent = GetParent(Parent))
			{
				if (Parent is T Found)
					return Found;
			}
			return null;
		}

		public static Window GetParentWindow(this DependencyObject Child) => Child == null ? null : (Window.GetWindow(Child) ?? FindParent<Window>(Child));

		public static RadPane GetParentPane(this DependencyObject Child) => DockingLogicalTreeHelper.GetParentPane(Child);

		public static RadDocking GetParentDocking(this DependencyObject Child) => DockingLogicalTreeHelper.GetParentDocking(Child);

		public static ToolWindow GetParentToolWindow(this DependencyObject Child) => DockingLogicalTreeHelper.GetParentToolWindow(Child);

		// The dialog that hosts the element (or the element itself).
		public static ChDialogUserControl GetHostDialog(DependencyObject Child) => Child as ChDialogUserControl ?? FindParent<ChDialogUserControl>(Child);

		// Breadth-first: the first visual child of type T (with the given name and meeting the condition when given).
		public static T FindFirstVisualTreeChild<T>(this DependencyObject Parent, string strName = null, Predicate<T> Condition = null, bool bIncludeParent = false) where T : DependencyObject
		{
			if (Parent == null)
				return null;

			Queue<DependencyObject> QUEUE_Items = new Queue<DependencyObject>();
			QUEUE_Items.Enqueue(Parent);
			while (QUEUE_Items.Count > 0)
			{
				DependencyObject Current = QUEUE_Items.Dequeue();
				// The parent itself is skipped unless bIncludeParent. With a name given, only a
				// FrameworkElement can match.
				if ((Current != Parent || bIncludeParent) && Current is T Found
						&& (strName == null || (Found as FrameworkElement)?.Name == strName) && (Condition == null || Condition(Found)))
					return Found;

				// Expands a template that has not been applied yet. Otherwise its parts are not
				// visual children and would be missed.
				if (Current is FrameworkElement CurrentElement)
					CurrentElement.ApplyTemplate();
				// Only visuals have visual children. A content element ends its branch.
				if (Current is Visual || Current is System.Windows.Media.Media3D.Visual3D)
				{
					for (int i = 0, iCount = VisualTreeHelper.GetChildrenCount(Current); i < iCount; i++)
						QUEUE_Items.Enqueue(VisualTreeHelper.GetChild(Current, i));
				}
			}
			return null;
		}

		public static FrameworkElement FindChildByName(this DependencyObject Parent, string strName)
		{
			// The name-scope lookup covers named elements that the visual walk missed. The parent
			// itself is never matched by the walk.
			return FindFirstVisualTreeChild<FrameworkElement>(Parent, strName) ?? (Parent as FrameworkElement)?.FindName(strName) as FrameworkElement;
		}

		public static T FindFocusableChild<T>(DependencyObject Parent) where T : UIElement
		{
			return FindFirstVisualTreeChild<T>(Parent, null, ctrl => ctrl.Focusable && ctrl.IsVisible && ctrl.IsEnabled);
		}

		// The item container (or its part of type T) under the point of the items control.
		public static T GetContainerAtPoint<T>(this ItemsControl ItemsCtrl, Point ptPosition) where T : DependencyObject
		{
			// The point is in the items control's coordinates. When nothing is hit,
			// FindParent(null) gives null.
			DependencyObject HitElement = ItemsCtrl.InputHitTest(ptPosition) as DependencyObject;
			return HitElement as T ?? FindParent<T>(HitElement);
		}

		public static bool IsOnPopup(this FrameworkElement Element, out Popup ctrlPopup)
		{
			DependencyObject Root = Element;
			// Climbs to the top of the visual tree. The popup is found only when that root's
			// logical Parent is a Popup.
			for (DependencyObject Parent = Root; Parent != null; Parent = VisualTreeHelper.GetParent(Parent))
				Root = Parent;

			ctrlPopup = (Root as FrameworkElement)?.Parent as Popup;
			return ctrlPopup != null;
		}

		// Whether a popup (a drop-down, a menu, a tooltip) is open in the application.
		public static bool IsPopupOpened()
		{
			// Each open popup has its own HwndSource, so its root is checked here.
			return PresentationSource.CurrentSources.OfType<HwndSource>()
				.Any(Source => (Source.RootVisual as FrameworkElement)?.Parent is Popup ctrlPopup && ctrlPopup.IsOpen);
		}

		// Whether a message box window (ChInlineMsgBox.ShowInWindow) is open.
		public static bool IsRadAlertPrompt()
		{
			// Without a current Application this gives false.
			return Application.Current?.Windows.OfType<RadWindow>().Any(win => win.Content is ChInlineMsgBox) == true;
		}

		#endregion

		#region Focus

		/// <summary>
		/// True only when focus is on a descendant, not on the element itself.
		/// </summary>
		public static bool IsChildFocused(UIElement Element) => Element.IsKeyboardFocusWithin && !Element.IsKeyboardFocused;

		// Focuses the selected item of the list (else its first item, else the list).
		public static void FocusWithin(ItemsControl ItemsCtrl)
		{
			object objItem = (ItemsCtrl as Selector)?.SelectedItem ?? (ItemsCtrl.Items.Count > 0 ? ItemsCtrl.Items[0] : null);
			// ContainerFromItem gives null for an item without a generated container (a
			// virtualized one), and Focus fails on a control that is not focusable. Both fall back
			// to the list.
			if (objItem != null && ItemsCtrl.ItemContainerGenerator.ContainerFromItem(objItem) is UIElement Container && Container.Focus())
				return;
			ItemsCtrl.Focus();
		}

		// The next (or previous) tab stop inside the root after the source element, wrapping around.
		public static UIElement FindNextControlToFocus(DependencyObject Root, object Source, bool bPrevious)
		{
			List<UIElement> LIST_TabStops = new List<UIElement>();
			// The stops are in visual-tree order. TabIndex is not used.
			CollectTabStops(Root, LIST_TabStops);
			if (LIST_TabStops.Count == 0)
				return null;

			// Source may be a part inside a stop, such as the text field of a combo box, so a stop
			// that contains it matches.
			int iIndex = LIST_TabStops.FindIndex(ctrl => ctrl == Source || (Source is DependencyObject d && ctrl.IsAncestorOf(d)));
			if (iIndex < 0)
				return bPrevious ? LIST_TabStops[LIST_TabStops.Count - 1] : LIST_TabStops[0];
			// Adding Count keeps the index from going negative: going back from 0 of 5 stops gives
			// (0 - 1 + 5) % 5 = 4.
			iIndex = (iIndex + (bPrevious ? -1 : 1) + LIST_TabStops.Count) % LIST_TabStops.Count;
			return LIST_TabStops[iIndex];
		}

		private static void CollectTabStops(DependencyObject Parent, List<UIElement> LIST_TabStops)
		{
			for (int i = 0, iCount = VisualTreeHelper.GetChildrenCount(Parent); i < iCount; i++)
			{
				DependencyObject Child = VisualTreeHelper.GetChild(Parent, i);
				// Hidden or disabled subtrees are skipped whole.
				if (Child is UIElement Element && (!Element.IsVisible || !Element.IsEnabled))
					continue;
				if (Child is Control ctrl && ctrl.Focusable && ctrl.IsTabStop)
				{
					LIST_TabStops.Add(ctrl);
					// Text boxes and lists count as one stop, and their inner parts are not
					// collected. Other stops are still searched, so a container and its children
					// can both be listed.
					if (ctrl is TextBoxBase || ctrl is ItemsControl)
						continue;
				}
				CollectTabStops(Child, LIST_TabStops);
			}
		}

		#endregion

		#region Progress ring

		// The busy overlay that ShowProgressRing places over a layout grid.
		private class IChProgressRing : Border
		{
			public UIElement RestoreFocusToCtrl;

			public IChProgressRing()
			{
				// Alpha 0x40, about a quarter, lets the content show through. A Border with a
				// background also takes the mouse clicks meant for the covered controls.
				Background = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
				// Focusable so keyboard focus can be moved off the covered controls.
				Focusable = true;
				Child = new ProgressBar { IsIndeterminate = true, Width = 120, Height = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			}
		}

		public static void ShowProgressRing(this Grid LayoutRootGrid, bool bShow, UIElement RestoreFocusToCtrl = null)
		{
			// At most one overlay per grid. Showing it again does nothing and keeps the first
			// restore target.
			IChProgressRing ProgressRing = LayoutRootGrid.Children.OfType<IChProgressRing>().FirstOrDefault();
			if (bShow)
			{
				if (ProgressRing != null)
					return;
				ProgressRing = new IChProgressRing { RestoreFocusToCtrl = RestoreFocusToCtrl };
				// A grid with no definitions still has one implicit row and column, hence at least
				// 1.
				Grid.SetRowSpan(ProgressRing, Math.Max(1, LayoutRootGrid.RowDefinitions.Count));
				Grid.SetColumnSpan(ProgressRing, Math.Max(1, LayoutRootGrid.ColumnDefinitions.Count));
				Panel.SetZIndex(ProgressRing, int.MaxValue);
				LayoutRootGrid.Children.Add(ProgressRing);
				// Focus is set after the overlay is added to the grid.
				ProgressRing.Focus();
			}
			else if (ProgressRing != null)
			{
				LayoutRootGrid.Children.Remove(ProgressRing);
				(RestoreFocusToCtrl ?? ProgressRing.RestoreFocusToCtrl)?.Focus();
			}
		}

		public static bool IsProgressRingVisible(Grid LayoutRootGrid) => LayoutRootGrid.Children.OfType<IChProgressRing>().Any();

		#endregion

		#region Layout

		public static bool IsUniformThickness(this Thickness Value, double dUniformLength)
		{
			// Exact double comparison: 0.9999 is not 1.
			return Value.Left == dUniformLength && Value.Top == dUniformLength && Value.Right == dUniformLength && Value.Bottom == dUniformLength;
		}

		// The element's bounds in the coordinates of the container.
		public static Rect GetBoundRect(FrameworkElement Element, Visual Container)
		{
			// TransformToAncestor throws when Container is not an ancestor of Element.
			return Element.TransformToAncestor(Container).TransformBounds(new Rect(0, 0, Element.ActualWidth, Element.ActualHeight));
		}

		public static bool CanScrollDownOrLeft(object ScrollSource)
		{
			return ScrollSource is ScrollViewer Viewer && (Viewer.VerticalOffset < Viewer.ScrollableHeight || Viewer.HorizontalOffset > 0);
		}

		/// <summary>
		/// Sequential layout so the structs match the Win32 memory layout for RECT and MONITORINFO.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct RECT { public int Left, Top, Right, Bottom; }

		[StructLayout(LayoutKind.Sequential)]
		private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

		[DllImport("user32.dll")]
		private static extern IntPtr MonitorFromRect(ref RECT lprc, uint dwFlags);

		[DllImport("user32.dll")]
		private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

		// The work area of the screen nearest to the window's bounds (the primary one when the position is unknown).
		private static Rect GetNearestWorkArea(Window Target, double dWidth, double dHeight)
		{
			// Left and Top are NaN until a position is set.
			if (double.IsNaN(Target.Left) || double.IsNaN(Target.Top))
				return SystemParameters.WorkArea;
			DpiScale Dpi = VisualTreeHelper.GetDpi(Target);
			// WPF units are 1/96 inch. Win32 wants device pixels: Left 100 at 150% scale is 150
			// px.
			RECT rcWindow = new RECT { Left = (int)(Target.Left * Dpi.DpiScaleX), Top = (int)(Target.Top * Dpi.DpiScaleY) };
			rcWindow.Right = rcWindow.Left + (int)(dWidth * Dpi.DpiScaleX);
			rcWindow.Bottom = rcWindow.Top + (int)(dHeight * Dpi.DpiScaleY);
			// GetMonitorInfo requires cbSize to be set before the call.
			MONITORINFO Info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
			// "Nearest" maps a rectangle that is off every screen to a monitor, too.
			if (!GetMonitorInfo(MonitorFromRect(ref rcWindow, 2 /* MONITOR_DEFAULTTONEAREST */), ref Info))
				return SystemParameters.WorkArea;
			// Back to WPF units: a work area 1920 px wide at 150% is 1280 units.
			return new Rect(Info.rcWork.Left / Dpi.DpiScaleX, Info.rcWork.Top / Dpi.DpiScaleY,
				(Info.rcWork.Right - Info.rcWork.Left) / Dpi.DpiScaleX, (Info.rcWork.Bottom - Info.rcWork.Top) / Dpi.DpiScaleY);
		}

		// Moves the window back onto the nearest screen's work area.
		public static void EnsureVisibleOnDesktop(Window Target)
		{
			// Width is NaN when the window sizes to its content. ActualWidth is 0 before the first
			// layout.
			double dWidth = double.IsNaN(Target.Width) ? Target.ActualWidth : Target.Width;
			double dHeight = double.IsNaN(Target.Height) ? Target.ActualHeight : Target.Height;
			Rect rcWorkArea = GetNearestWorkArea(Target, dWidth, dHeight);
			if (!double.IsNaN(Target.Left))
				Target.Left = Math.Max(rcWorkArea.Left, Math.Min(Target.Left, rcWorkArea.Right - dWidth));
			if (!double.IsNaN(Target.Top))
				Target.Top = Math.Max(rcWorkArea.Top, Math.Min(Target.Top, rcWorkArea.Bottom - dHeight));
		}

		// The last column keeps its width but leaves the other columns their minimum (star) or actual widths.
		public static void AutoAdjustLastGridColumnWidth(Grid LayoutRootGrid)
		{
			if (LayoutRootGrid.ColumnDefinitions.Count < 2)
				return;
			ColumnDefinition LastColumn = LayoutRootGrid.ColumnDefinitions[LayoutRootGrid.ColumnDefinitions.Count - 1];
			// Star columns count at their minimum, all others at their actual width.
			double dOthers = LayoutRootGrid.ColumnDefinitions.Where(col => col != LastColumn).Sum(col => col.Width.IsStar ? col.MinWidth : col.ActualWidth);
			// With grid 800, others 500 and last column 400, the last column becomes 300 (never
			// below its MinWidth). It becomes a fixed pixel width.
			LastColumn.Width = new GridLength(Math.Max(LastColumn.MinWidth, Math.Min(LastColumn.ActualWidth, LayoutRootGrid.ActualWidth - dOthers)));
		}

		// Limits the element's height to what the scroll viewer around the grid shows, less the grid's other rows.
		public static void AutoMaxHeightToParentScrollViewer(FrameworkElement Element, Grid ParentGrid)
		{
			ScrollViewer Viewer = FindParent<ScrollViewer>(ParentGrid ?? (DependencyObject)Element);
			if (Viewer == null || ParentGrid == null)
				return;
			// Every child in another row adds its height, including two children sharing one row.
			// With a viewport of 600 and others totalling 150, MaxHeight is 450, and never below
			// 0.
			double dOthers = ParentGrid.Children.OfType<FrameworkElement>().Where(ctrl => ctrl != Element && Grid.GetRow(ctrl) != Grid.GetRow(Element)).Sum(ctrl => ctrl.ActualHeight);
			Element.MaxHeight = Math.Max(0, Viewer.ViewportHeight - dOthers);
		}

		#endregion

		#region Lists

		private static GridView GetGridView(FrameworkElement Element)
		{
			ListView ctrlListView = Element as ListView ?? FindFirstVisualTreeChild<ListView>(Element);
			return ctrlListView?.View as GridView;
		}

		public static void SetListViewColumnWidths(this FrameworkElement Element, double[] ARR_dColumnWidths)
		{
			GridView View = GetGridView(Element);
			if (View == null || ARR_dColumnWidths == null)
				return;
			for (int i = 0; i < View.Columns.Count && i < ARR_dColumnWidths.Length; i++)
			{
				// A width of 0 or less leaves that column as it is. Extra widths are ignored.
				if (ARR_dColumnWidths[i] > 0)
					View.Columns[i].Width = ARR_dColumnWidths[i];
			}
		}

		// Reads the column widths back; true when they differ from the given ones.
		public static bool UpdateListViewColumnWidths(this FrameworkElement Element, ref double[] ARR_dColumnWidths)
		{
			GridView View = GetGridView(Element);
			if (View == null)
				return false;
			double[] ARR_dCurrent = View.Columns.Select(col => col.ActualWidth).ToArray();
			// An exact comparison of every width. A null array always counts as changed and is
			// replaced.
			if (ARR_dColumnWidths != null && ARR_dCurrent.SequenceEqual(ARR_dColumnWidths))
				return false;
			ARR_dColumnWidths = ARR_dCurrent;
			return true;
		}

		public static void ScrollSelectedItemIntoView(ListBox ctrlList)
		{
			if (ctrlList.SelectedItem != null)
				ctrlList.ScrollIntoView(ctrlList.SelectedItem);
		}

		public static List<T> CloneSelectedItems<T>(ListBox ctrlList)
		{
			return ctrlList.SelectedItems.OfType<T>().ToList();
		}

		// The item after (or before) the current one; with bWrapAround the last one is followed by the first.
		public static T GetNextItem<T>(this IEnumerable<T> Items, T Current, bool bWrapAround, bool bNext) where T : class
		{
			List<T> LIST_Items = Items.ToList();
			int iIndex = LIST_Items.IndexOf(Current);
			// An empty list gives null. A current item not in the list gives the first item.
			if (LIST_Items.Count == 0 || iIndex < 0)
				return LIST_Items.FirstOrDefault();

			iIndex += bNext ? 1 : -1;
			if (iIndex < 0 || iIndex >= LIST_Items.Count)
			{
				if (!bWrapAround)
					return null;
				// With 3 items, -1 wraps to 2 and 3 wraps to 0. A single item wraps to itself.
				iIndex = (iIndex + LIST_Items.Count) % LIST_Items.Count;
			}
			return LIST_Items[iIndex];
		}

		#endregion

		#region Docking

		// The visible panes of the docking that are shown on the given window (null: the window of the source).
		public static IEnumerable<RadPane> EnumeratePanesOnWindow(this DependencyObject Source, Window winTarget = null)
		{
			// The docking is the source itself, its parent docking, or the docking above its
			// floating tool window.
			RadDocking Docking = Source as RadDocking ?? DockingLogicalTreeHelper.GetParentDocking(Source)
				?? DockingLogicalTreeHelper.GetParentToolWindow(Source)?.FindParent<RadDocking>();
			if (Docking == null)
				return Enumerable.Empty<RadPane>();

			winTarget ??= GetParentWindow(Source);
			// A floating pane lives in its own window, so only panes on the target window are
			// kept. ToList returns a snapshot.
			return Docking.Panes.Where(pane => !pane.IsHidden && GetParentWindow(pane) == winTarget).ToList();
		}

		// The panes before and after the current one (among those whose content is a T), wrapping around when asked.
		public static void FindPane<T>(IEnumerable<RadPane> Panes, RadPane paneCurrent, out RadPane panePrev, bool bFindPrev, out RadPane paneNext, bool bFindNext, bool bWrapAround)
		{
			List<RadPane> LIST_Panes = Panes.Where(pane => pane.Content is T).ToList();
			// When paneCurrent is not among the T panes, both results are the first of them.
			panePrev = bFindPrev ? GetNextItem(LIST_Panes, paneCurrent, bWrapAround, false) : null;
			paneNext = bFindNext ? GetNextItem(LIST_Panes, paneCurrent, bWrapAround, true) : null;
		}

		// Activates the next (or previous) visible pane of the pane's group.
		public static void ActivateNextPaneWithinGroup(this RadPane paneCurrent, bool bNext)
		{
			RadPaneGroup Group = paneCurrent?.PaneGroup;
			if (Group == null)
				return;
			RadPane paneNext = GetNextItem(Group.Items.OfType<RadPane>().Where(pane => !pane.IsHidden), paneCurrent, true, bNext);
			// With one visible pane, the wrap returns the current pane, and nothing is activated.
			if (paneNext != null && paneNext != paneCurrent)
				paneNext.IsActive = true;
		}

		#endregion

		#region Text and fonts

		public static void ClearUndoHistory(this TextBoxBase ctrlTextBox)
		{
			// Turning undo off clears the undo stack. Turning it back on starts a new, empty one.
			ctrlTextBox.IsUndoEnabled = false;
			ctrlTextBox.IsUndoEnabled = true;
		}

		/// <summary>
		/// 96 pixels per inch and 72 points per inch: 12 pt is 16 px.
		/// </summary>
		public static double GetFontPointSizeInPixels(double dPointSize) => dPointSize * 96.0 / 72.0;

		// Fills the combo box with the usual font sizes (and the current one) and selects the current one.
		public static void InitFontSizeComboBox(RadComboBox ctrlComboBox, int iFontSize)
		{
			if (ctrlComboBox == null)
				return;
			// Distinct drops the current size when it is already in the list.
			ctrlComboBox.ItemsSource = _CONST_ARR_dFontSizes.Append(iFontSize).Distinct().OrderBy(d => d).ToList();
			// The items are boxed doubles, and a boxed int would equal none of them.
			ctrlComboBox.SelectedItem = (double)iFontSize;
		}

		#endregion

		#region Shell

		// Opens a URL, a file or a folder with the shell; with bIgnoreError a failure only returns false.
		public static bool OpenUrl(this string strUrl, bool bIgnoreError = false)
		{
			try
			{
				// UseShellExecute is needed to open a URL or a document through the shell. Without
				// it, the string would be run as a program.
				Process.Start(new ProcessStartInfo(strUrl) { UseShellExecute = true });
				return true;
			}
			catch when (bIgnoreError)
			{
				return false;
			}
		}

		// Asks for a folder; null when the user cancels.
		public static string SelectFolderPath(string strInitFolderPath)
		{
			Microsoft.Win32.OpenFolderDialog Dialog = new Microsoft.Win32.OpenFolderDialog();
			// A folder that does not exist leaves the dialog at its default start.
			if (!string.IsNullOrEmpty(strInitFolderPath) && System.IO.Directory.Exists(strInitFolderPath))
				Dialog.InitialDirectory = strInitFolderPath;
			return Dialog.ShowDialog() == true ? Dialog.FolderName : null;
		}

		public static string SelectFolderPath(Environment.SpecialFolder enInitFolder) => SelectFolderPath(Environment.GetFolderPath(enInitFolder));

		#endregion
	}
}
