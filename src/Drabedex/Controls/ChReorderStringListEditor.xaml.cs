/*
 * Dialog for picking and ordering a subset of strings. The active list holds the chosen items in
 * their order. The inactive list holds every other item of the full list and is re-sorted
 * alphabetically whenever an item is added to it. Per-item buttons move strings between the two
 * lists, and up and down buttons reorder the active list. Show builds an editor, fills both lists,
 * opens it near a reference control, and on confirmation returns the active items joined by a
 * separator, otherwise null.
 */
using ValvoVia;
using ValvoVia.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Drabedex.Controls
{
    public partial class ChReorderStringListEditor : ChDialogUserControl
    {
        ObservableCollection<string>? m_COLL_current;
        ObservableCollection<string>? m_COLL_inactive;
        IEnumerable<string>? m_LIST_all;
        /// <summary>
        /// Defaults limited to items in the full list; Intersect is deferred and drops duplicates,
        /// e.g. defaults [A, X, B] with all [A, B, C] give [A, B].
        /// </summary>
        IEnumerable<string>? m_LIST_default;

        FrameworkElement? m_CTRL_PositionRef = null;

        public ChReorderStringListEditor()
            => InitializeComponent();

        public void SetStringList(IList<string> AllList, IList<string> DefaultList, IList<string> CurrentList)
        {
            m_LIST_all = AllList;
            m_LIST_default = DefaultList.Intersect(AllList);
            // The current items are copied as given and not checked against the full list.
            m_COLL_current = new ObservableCollection<string>(CurrentList);
            m_COLL_inactive = GetInactiveList(m_COLL_current);

            // Sorting only matters with two or more items; null means nothing is selected
            // afterwards.
            if (m_COLL_inactive.Count > 1) SortInactiveItems(null);

            ActiveItemsListBox.ItemsSource = m_COLL_current;
            InactiveItemsListBox.ItemsSource = m_COLL_inactive;
        }

        ObservableCollection<string> GetInactiveList(IEnumerable<string> CurrentList)
        {
            // Except also drops duplicates, e.g. all [A, B, C, D] minus current [C, A] gives [B,
            // D], in full-list order.
            var coll = m_LIST_all == null ? [] : new ObservableCollection<string>(m_LIST_all.Except(CurrentList));

            coll.CollectionChanged += InactiveCollectionChanged;

            return coll;
        }

        void InactiveCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The sort is queued on the dispatcher so it runs after the current change
            // notification has finished; the first added item is then selected again.
            if (e.NewItems != null && e.NewItems.Count >= 1)
                Dispatcher.InvokeAsync(() => SortInactiveItems(e.NewItems[0] as string));
        }

        void SortInactiveItems(string? strSelected)
        {
            if (m_COLL_inactive == null) return;

            // The sorted copy is taken first because the collection is cleared next, and the
            // handler is detached so refilling does not start another sort for each Add.
            var lstNew = m_COLL_inactive.OrderBy(x => x).ToList();
            m_COLL_inactive.CollectionChanged -= InactiveCollectionChanged;
            m_COLL_inactive.Clear();
            foreach (var x in lstNew)
                m_COLL_inactive.Add(x);

            // Clearing lost the selection, so it is set again here.
            InactiveItemsListBox.SelectedItem = strSelected;
            m_COLL_inactive.CollectionChanged += InactiveCollectionChanged;
        }

        void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            // An index of 0 or no selection (-1) is skipped, so the top item never moves up.
            if (m_COLL_current != null && ActiveItemsListBox.SelectedIndex > 0)
                m_COLL_current.Move(ActiveItemsListBox.SelectedIndex, ActiveItemsListBox.SelectedIndex - 1);
        }

        void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            // The last item and the no-selection case (-1) are skipped.
            if (m_COLL_current != null && ActiveItemsListBox.SelectedIndex >= 0 && ActiveItemsListBox.SelectedIndex < m_COLL_current.Count - 1)
                m_COLL_current.Move(ActiveItemsListBox.SelectedIndex, ActiveItemsListBox.SelectedIndex + 1);
        }

        void ResetToDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            var tIterable = m_LIST_default;
            if (tIterable == null) return;

            // The new inactive list keeps full-list order until something is added to it.
            m_COLL_inactive = GetInactiveList(tIterable);

            if (m_COLL_current == null) m_COLL_current = new ObservableCollection<string>(tIterable);
            else
            {
                m_COLL_current.Clear();
                foreach (var x in tIterable) m_COLL_current.Add(x);
            }

            ActiveItemsListBox.ItemsSource = m_COLL_current;
            InactiveItemsListBox.ItemsSource = m_COLL_inactive;
        }

        void RemoveFromActiveListButton_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a list item, so its string is the content of the enclosing
            // RadListBoxItem.
            var strText = (sender as FrameworkElement)?.ParentOfType<RadListBoxItem>()?.Content as string;

            if (string.IsNullOrEmpty(strText) == false && m_COLL_current != null && m_COLL_inactive != null)
            {
                // Removing the last active item is refused with an error.
                if (m_COLL_current.Count == 1)
                {
                    ActiveItemsListBox.Focus();
                    this.ShowMsgBoxAfloat_ERROR("You cannot remove all items.");
                }
                else if (m_COLL_current.Remove(strText))
                {
                    // Adding also queues the sort, which selects this item again once sorted.
                    m_COLL_inactive.Add(strText);
                    InactiveItemsListBox.SelectedItem = strText;
                }
            }
        }

        void MoveToActiveListButton_Click(object sender, RoutedEventArgs e)
        {
            var strText = (sender as FrameworkElement)?.ParentOfType<RadListBoxItem>()?.Content as string;

            // The move happens only if the string was actually removed from the inactive list.
            if (string.IsNullOrEmpty(strText) == false && m_COLL_current != null && m_COLL_inactive != null && m_COLL_inactive.Remove(strText))
            {
                m_COLL_current.Add(strText);
                ActiveItemsListBox.SelectedItem = strText;
            }
        }

        /// <summary>
        /// No active items gives an empty string; Show uses null only for cancel.
        /// </summary>
        public string GetCurrentList(string strStringSeparator)
            => m_COLL_current != null && m_COLL_current.Count > 0 ? string.Join(strStringSeparator, m_COLL_current) : string.Empty;

        protected override void OnWindowContentLoaded(RadWindow RootWindow, ChDialogUserControl DlgUserCtrl)
        {
            base.OnWindowContentLoaded(RootWindow, DlgUserCtrl);

            // Puts the dialog's right edge 36 units past the reference control's right edge and
            // its top 24 units above the control, e.g. ref window Left 100, control right edge at
            // 300 and dialog width 360 give Left 100 + 300 − 360 + 36 = 76.
            if (m_CTRL_PositionRef != null)
            {
                var tiPositionRefWindow = Window.GetWindow(m_CTRL_PositionRef);
                var tiRefWindowPos = new Point(tiPositionRefWindow.Left, tiPositionRefWindow.Top);
                RootWindow.Left = (tiRefWindowPos + (Vector)m_CTRL_PositionRef.TranslatePoint(new Point(m_CTRL_PositionRef.ActualWidth, 0.0), tiPositionRefWindow)).X - RootWindow.ActualWidth + 36;
                RootWindow.Top = (tiRefWindowPos + (Vector)m_CTRL_PositionRef.TranslatePoint(new Point(m_CTRL_PositionRef.ActualWidth, 0.0), tiPositionRefWindow)).Y - 24;

                UIHelper.EnsureVisibleOnDesktop(RootWindow); // ensure the window is located on primary desktop at least.
            }
        }

        protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl)
        {
            RootWindow.MinWidth = 200;
            RootWindow.MinHeight = 400;
            SetWindowChromeButtons(false, false, true); // IsMinButtonVisible, IsMaxButtonVisible, IsCloseButtonVisible

            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        bool DoShow(FrameworkElement PositionRefControl, string strTitle, string[] ARR_strAll, string[] ARR_strDefault, string[] ARR_strCurrent)
        {
            InlineDialogPane.Header = strTitle;

            SetStringList(ARR_strAll, ARR_strDefault, ARR_strCurrent);
            // Stored so the window can be placed once its content has loaded and its ActualWidth
            // is known.
            m_CTRL_PositionRef = PositionRefControl;

            // Only true counts as confirmation; false or null means cancelled.
            return ShowInWindow(PositionRefControl, InlineDialogPane, 360, 480) == true;
        }

        public static string? Show(FrameworkElement PositionRefControl, string strTitle, string[] ARR_strAll, string[] ARR_strDefault, string[] ARR_strCurrent, string strStringSeparator)
        {
            var tiEditor = new ChReorderStringListEditor();

            if (tiEditor.DoShow(PositionRefControl, strTitle, ARR_strAll, ARR_strDefault, ARR_strCurrent))
                return tiEditor.GetCurrentList(strStringSeparator);

            return null;
        }
    }

}
