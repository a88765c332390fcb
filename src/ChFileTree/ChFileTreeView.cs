using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValvoVia;
using Telerik.Windows.Controls.AutoSuggestBox;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Threading;
using System;
using System.Threading.Tasks;
using ValvoVia.Terminal.Session;
using System.Linq;

namespace Drabedex.Controls
{
    /// <summary>
    /// ChFileTreeView는 폴더/파일 트리뷰 컨트롤입니다.
    /// 상단의 검색 박스와 하단 분할 영역을 제공합니다.
    /// </summary>
    public class ChFileTreeView : RadTreeView
    {
        #region 노드 추가 등

        ObservableCollection<IChFileTreeItem> m_COLL_ItemsSource = new ObservableCollection<IChFileTreeItem>();
        Func<IList<IChFileTreeItem>, Task> m_FUNC_RefreshItemsAsync = IChFileTreeItem.EmptyList;

        public ChFileTreeView()
        {
            DefaultStyleKey = typeof(ChFileTreeView);
        }

        /// <summary>
        /// 트리뷰 목록 Reload 콜백을 설치합니다.
        /// 목록을 패치하기 위한 콜백이므로 반드시 설치가 되어야 정상적으로 동작합니다.
        /// </summary>
        /// <param name="RefreshItemsAsyncFunc">
        /// 파라미터로 전달된 목록에 직접 데이터를 넣어서 원하는 트리노드를 구성하기만 하면됩니다.
        /// </param>
        public void SetRefreshItemsCallback(Func<IList<IChFileTreeItem>, Task> RefreshItemsAsyncFunc)
        {
            m_FUNC_RefreshItemsAsync = RefreshItemsAsyncFunc;
        }

        /// <summary>
        /// 목록을 Reload를 할 때마다  SetRefreshItemsCallback 에 전달된 파라미터로 지정된 콜백이 수행되며 m_COLL_ItemsSource 목록을 전달해줍니다.
        /// </summary>
        /// <returns></returns>
        Task RefreshItemsAsync()
        {
            return m_FUNC_RefreshItemsAsync(m_COLL_ItemsSource);
        }
        #endregion

        #region UI(이벤트 및 로직)

        /// <summary>
        /// 포커스를 얻게되면 아이템이 선택된 상태가 되도록 보정합니다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OnGotFocus(object sender, RoutedEventArgs e)
        {
            base.OnGotFocus(sender, e);
            if (IsEditing)
            {
                // Handling a change of the focus while in editing mode:
                if (e.OriginalSource != null &&
                    SelectedContainer != null &&
                    e.OriginalSource != SelectedContainer.FindChildByType<TextBox>())
                {
                    SelectedContainer.CommitEdit();
                }
            }
            else if (e.OriginalSource == this)
            {
                EnsureSelectedContainer();
            }
        }

        /// <summary>
        /// 스크롤 바가 나타나서 폭이 변경되는걸 방지합니다.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            //스크롤 바가 나타나서 폭이 변경되는걸 방지합니다.
        }

        /// <summary>
        /// 키보드가 다른 곳에 포커스가 있는 상태에서 마우스로 이 컨트롤이 클릭된면 SelectedItem 을 해제해서 뷰상의 CurrentItem이 보이지 않도록 합니다.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (UIHelper.IsChildFocused(this))
                SelectedItem = null;
        }

        /// <summary>
        /// 검색 기능 이벤트 등을 설치하고 다양한 파츠를 찾아옵니다.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // AutoSuggestBox 설치 등
            m_CTRL_SearchBox = UIHelper.FindChildByName(this, "PART_AutoSuggestBox") as RadAutoSuggestBox;
            if (m_CTRL_SearchBox != null)
            {
                m_CTRL_SearchBox.TextMemberPath = "DisplayName";
                m_CTRL_SearchBox.TextChanged += SearchBox_TextChanged;
                m_CTRL_SearchBox.QuerySubmitted += SearchBox_QuerySubmitted;
                m_CTRL_SearchBox.SuggestionChosen += SearchBox_SuggestionChosen;
                m_CTRL_SearchBox.LostKeyboardFocus += SearchBox_LostKeyboardFocus;
            }

            //트리가 자식폴더 폴딩/펼침 시에 데이터가 초기화되었다가 다시 복원됩니다. 
            //이때 고정으로 표시되어야 하는 것은 m_COLL_ItemsSource를 별도로 유지해두어서 목록을 초기화하지 않고 그대로 두도록 합니다.
            if (base.ItemsSource == null)
                ReloadItems();

            // Bottom Splitter의 Close 버튼을 처리합니다.
            GridSplitter CTRL_splitter = this.FindChildByType<GridSplitter>();
            if (CTRL_splitter != null)
            {
                CTRL_splitter.SizeChanged += GridSplitter_SizeChanged;    //Close 버튼을 찾으면 한번만 처리하도록 그때 해제함.
                Grid CTRL_grid_parent = CTRL_splitter.ParentOfType<Grid>();
                if (CTRL_grid_parent != null)
                {
                    m_CTRL_SplitBottomRowDefinition = CTRL_grid_parent.RowDefinitions[Grid.GetRow(CTRL_splitter) + 1];
                    if (SplitBottomVisibility == Visibility.Visible && m_dSplitBottomContentHeight > 0)
                        m_CTRL_SplitBottomRowDefinition.Height = new GridLength(m_dSplitBottomContentHeight);
                }
            }
        }

        /// <summary>
        /// XAML에서 설정되지 않고 코드에서 Visibility를 설정하는 경우를 대비해서 프로퍼티 변경이 있을 경우 대응합니다.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == SplitBottomVisibilityProperty && this.m_CTRL_SplitBottomRowDefinition != null)
            {
                if (SplitBottomVisibility == Visibility.Visible)
                {
                    //작아진 채 그대로 펼색지면 작아진 크기대로 보여짐. 따라서 예전 크기로 반영해야 함.
                    if (m_CTRL_SplitBottomRowDefinition.Height.IsAuto && m_dSplitBottomContentHeight > 0)
                        this.m_CTRL_SplitBottomRowDefinition.Height = new GridLength(m_dSplitBottomContentHeight);
                }
                else if (!m_CTRL_SplitBottomRowDefinition.Height.IsAuto)
                {
                    //현재 크기 저장
                    m_dSplitBottomContentHeight = m_CTRL_SplitBottomRowDefinition.Height.Value;
                    m_CTRL_SplitBottomRowDefinition.Height = GridLength.Auto;
                }

                //이벤트로 Visibility가 변경된 것을 알려줌
                EventHandler handler = SplitBottomVisibilityChanged;
                if (handler != null)
                    UIHelper.SafeEventHandlerCall(handler, this, null);
            }
        }

        private void GridSplitter_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GridSplitter CTRL_splitter = (GridSplitter)sender;
            RadButton CTRL_close = UIHelper.FindChildByName(CTRL_splitter, "PART_CloseButton") as RadButton;
            if (CTRL_close != null)
            {
                CTRL_splitter.SizeChanged -= GridSplitter_SizeChanged;  //한번만 되도록 해제함,
                CTRL_close.Click += OnSplitBottomCloseClick;
            }
        }

        private void OnSplitBottomCloseClick(object sender, RoutedEventArgs e)
        {
            SplitBottomVisibility = Visibility.Collapsed;
        }

        public async void ReloadItems()
        {
            if (!IsEnabled)
                return;
            IsEnabled = false;
            string strLastSelectedPath = (this.SelectedItem as IChFileTreeItem)?.UrlPath ?? string.Empty;

            if (ItemsSource != null)
            {
                ItemsSource = null;
                m_COLL_ItemsSource.Clear();
                m_COLL_ItemsSource = new ObservableCollection<IChFileTreeItem>();
            }
            await RefreshItemsAsync();
            ItemsSource = m_COLL_ItemsSource;

            if (!string.IsNullOrEmpty(strLastSelectedPath))
                ExpandToPath(strLastSelectedPath, false);
            IsEnabled = true;
            EnsureSelectedContainer(IsKeyboardFocused);        //Reload가 완료되면 컨트롤이 포커스를 습득
        }

        #region 검색기능 관련
        RadAutoSuggestBox m_CTRL_SearchBox;
        DispatcherTimer m_TIMER_SearchBox;
        private void SearchBox_TextChanged(object sender, AutoSuggestBox.TextChangedEventArgs e)
        {
            if (m_CTRL_SearchBox == null)
                return;

            if (e.Reason == AutoSuggestBox.TextChangeReason.UserInput)
            {
                if (!m_CTRL_SearchBox.IsDropDownOpen)
                    m_CTRL_SearchBox.ItemsSource = null;

                //찾기
                SearchBox_SetFilterTimer();
            }
        }

        private void SearchBox_QuerySubmitted(object sender, AutoSuggestBox.QuerySubmittedEventArgs e)
        {
            if (m_CTRL_SearchBox == null)
                return;

            m_TIMER_SearchBox?.Stop();

            m_CTRL_SearchBox.IsDropDownOpen = false;

            IChFileTreeItem ITEM_sel = e.Suggestion as IChFileTreeItem;
            if (ITEM_sel != null)
            {
                m_CTRL_SearchBox.Text = String.Empty;
                ExpandToPath(ITEM_sel.UrlPath);
            }
        }

        private void SearchBox_SetFilterTimer()
        {
            if (m_TIMER_SearchBox == null)
            {
                m_TIMER_SearchBox = new DispatcherTimer();
                m_TIMER_SearchBox.Interval = TimeSpan.FromMilliseconds(750);
                m_TIMER_SearchBox.Tick += SearchBox_OnUpdateTimerTick;
            }
            m_TIMER_SearchBox.Start();
        }

        /// <summary>
        /// 타이머에서 이벤트 발생. 검색 결과를 갱신하고 결과가 있으면 드롭다운을 엽니다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchBox_OnUpdateTimerTick(object sender, EventArgs e)
        {
            m_TIMER_SearchBox?.Stop();

            //실제 필터링
            if (m_CTRL_SearchBox != null)
                m_CTRL_SearchBox.IsDropDownOpen = SearchBox_UpdateFilter();
        }

        /// <summary>
        /// 검색어를 표시 이름에 포함하는 아이템 목록을 검색 박스의 ItemsSource로 설정합니다.
        /// </summary>
        private bool SearchBox_UpdateFilter()
        {
            if (m_CTRL_SearchBox == null)
                return false;

            string strSearch = m_CTRL_SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(strSearch))
            {
                m_CTRL_SearchBox.ItemsSource = null;   //전체 표시
                return false;
            }

            var ITEMS_result = SortHelper.Traverse<IChFileTreeItem>(m_COLL_ItemsSource, x => x.SubItems)
                .Where(x => x.DisplayName.Contains(strSearch, StringComparison.OrdinalIgnoreCase));

            m_CTRL_SearchBox.ItemsSource = ITEMS_result;
            return ITEMS_result.Any();
        }

        private void SearchBox_SuggestionChosen(object sender, AutoSuggestBox.SuggestionChosenEventArgs e)
        {
            IChFileTreeItem ITEM_sel = e.Suggestion as IChFileTreeItem;
            if (ITEM_sel != null)
                SelectItemByPath(ITEM_sel.UrlPath);
        }

        private void SearchBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (m_CTRL_SearchBox != null)
                m_CTRL_SearchBox.Text = String.Empty;
        }
        #endregion

        /// <summary>
        /// 키보드 포커스가 컨트롤이 보유한 상태에서 미리보기 이벤트로 키다운을 처리합니다.
        /// PreviewKeyDown를 설치해서 사용하여야 키보드 이벤트를 중복 처리하지 않고 트리 컨트롤이 사용합니다.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.F3 || e.SystemKey == Key.F || e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (!IsEditing)
                    m_CTRL_SearchBox?.Focus();
                e.Handled = true;
                return;
            }

            //텍스트 박스에서 키 입력을 하는 경우면 패스함
            if (e.OriginalSource is TextBox && e.Key != Key.Escape)
                return;

            switch (e.Key)
            {
                case Key.Up:
                    if (m_CTRL_SearchBox?.IsKeyboardFocusWithin != true)
                    {
                        SelectPreviousItem();
                        e.Handled = true;
                    }
                    break;

                case Key.Down:
                    if (m_CTRL_SearchBox?.IsKeyboardFocusWithin != true)
                    {
                        SelectNextItem();
                        e.Handled = true;
                    }
                    break;

                case Key.Escape:
                    if (!IsEditing)
                    {
                        EnsureSelectedContainer();
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// 리스트에서 키보드로 입력될 때 이전 아이템을 선택합니다.
        /// </summary>
        private void SelectPreviousItem()
        {
            RadTreeViewItem CTRL_prev = this.SelectedContainer?.PreviousItem;
            while (CTRL_prev != null && (!CTRL_prev.IsEnabled || CTRL_prev.Visibility != Visibility.Visible))
                CTRL_prev = CTRL_prev.PreviousItem;
            SetSelectedContainer(CTRL_prev);
        }

        /// <summary>
        /// 리스트에서 키보드로 선택됨 때 다음 아이템을 선택합니다.
        /// </summary>
        private void SelectNextItem()
        {
            RadTreeViewItem CTRL_next = this.SelectedContainer?.NextItem;
            while (CTRL_next != null && (!CTRL_next.IsEnabled || CTRL_next.Visibility != Visibility.Visible))
                CTRL_next = CTRL_next.NextItem;
            SetSelectedContainer(CTRL_next);
        }

        /// <summary>
        /// 선택 하고자 하는 아이템으로 선택하며 포커스를 가져오도록 합니다.
        /// </summary>
        /// <param name="itemContainer"></param>
        private void SetSelectedContainer(RadTreeViewItem itemContainer)
        {
            if (itemContainer == null)
            {
                EnsureSelectedContainer();
                return;
            }
            SelectedItem = itemContainer.Item;
            itemContainer.Focus();
        }

        /// <summary>
        /// 리스트가 포커스를 보유하도록하면서 SelectedItem이 없으면 첫번째 항목을 선택합니다.
        /// 컨트롤이 초기화가 완료되어서 포커스를 씌울 준비가 될 때까지 반드시 시간이 필요하며 UpdateLayout + 기타 Invoke 콜백을 사용하여 상태 반영 병목이 있기 때문에 다른 밧업을 사용합니다.
        /// 다만, @ http://www.telerik.com/forums/focus-and-keyboard-handling-for-radtreeview 다음 문구를 발견하였는데 UpdateLayout을 하면 Focus를 마치 최초 초기화 할 필요없이 구동할 수 있는 것 같습니다.
        /// </summary>
        /// <param name="bFocus"></param>
        private void EnsureSelectedContainer(bool bFocus = true)
        {
            //최초 시작 시 현재 아이템이 없다면 첫번째 아이템을 선택합니다.
            if (SelectedItem == null && m_COLL_ItemsSource.Count > 0)
                this.SelectedItem = m_COLL_ItemsSource[0];

            if (bFocus)
            {
                UpdateLayout();
                if (SelectedContainer != null)
                    SelectedContainer.Focus();
                else
                    Focus();
            }
        }
        #endregion

        #region 아이템 조작
        public void UpdateName(IChFileTreeItem SelectedItem, string strName)
        {
            var sub_item_source = SelectedItem.Parent?.SubItems ?? m_COLL_ItemsSource;
            //원래 위치를 찾아서 바뀐 위치로 보정하도록 합니다.
            int nIdxTop = IChFileTreeItem.BinarySearch(sub_item_source, SelectedItem, 0, -1);

            //만일 못찾으면 중지합니다.
            if (nIdxTop < 0)
                return;

            SelectedItem.SetName(strName);

            if (nIdxTop > 0)
            {
                int nIdxNew = IChFileTreeItem.BinarySearch(sub_item_source, SelectedItem, 0, nIdxTop - 1);
                if (nIdxNew < 0)
                    nIdxNew = ~nIdxNew;

                //찾으면 항목 이동
                if (nIdxNew < nIdxTop)
                {
                    sub_item_source.RemoveAt(nIdxTop);
                    sub_item_source.Insert(nIdxNew, SelectedItem);
                    sub_item_source = null;
                }
            }

            if (sub_item_source != null && nIdxTop + 1 < sub_item_source.Count)
            {
                int nIdxBottom = IChFileTreeItem.BinarySearch(sub_item_source, SelectedItem, nIdxTop + 1, sub_item_source.Count - 1);
                if (nIdxBottom < 0)
                    nIdxBottom = ~nIdxBottom;

                if (nIdxBottom > nIdxTop)
                {
                    sub_item_source.RemoveAt(nIdxTop);
                    sub_item_source.Insert(nIdxBottom - 1, SelectedItem);
                }
            }

            //선택된 항목이 없이 이름을 업데이트 했다면 선택된 항목을 잡아 냅니다.
            if (this.SelectedItem == null)
            {
                this.SelectedItem = SelectedItem;
                EnsureSelectedContainer(true);
            }
        }


        /// <summary>
        /// 이 트리뷰의 현재 선택된 아이템에 이름 변경 요청을 합니다.
        /// </summary>
        public void BeginSelectedItemEdit()
        {
            if (SelectedContainer != null && !SelectedContainer.IsLoaded)
                UIHelper.OneTimeEvent_Loaded(SelectedContainer, () => SelectedContainer?.BeginEdit());
            else
                UIHelper.DispatchToUI(this, () => SelectedContainer?.BeginEdit());
        }

        /// <summary>
        /// 선택된 주소록을 주소록 목록에서 제거합니다. 인덱싱은 반드시 정렬이 되어 있어야 하는데 정렬이 잘못된 경우 검색을 못할 수 있습니다.
        /// </summary>
        /// <returns></returns>
        public void RemoveItem(IChFileTreeItem SelectedItem)
        {
            var ITEM_new_sel = SelectedItem.Parent;
            var ITEM_coll_sub = SelectedItem.Parent?.SubItems ?? m_COLL_ItemsSource;
            int n = ITEM_coll_sub.IndexOf(SelectedItem);
            ITEM_coll_sub.Remove(SelectedItem);

            //인덱스를 넘어서는 "< 0"는 None이라는 의미이기 때문에 선택된 것이 들어갈 수 없습니다.
            if (n >= ITEM_coll_sub.Count)
                n = ITEM_coll_sub.Count - 1;

            if (n >= 0 && n < ITEM_coll_sub.Count)
                ITEM_new_sel = ITEM_coll_sub[n];

            //어떺든 새로운 선택 노드가 생성되어야 합니다.
            if (ITEM_new_sel != null)
            {
                this.SelectedItem = ITEM_new_sel;
                EnsureSelectedContainer();
            }
        }

        public void MoveItem(IChFileTreeItem SelectedItem, IChFileTreeItem MoveToTargetItem)
        {
            SelectedItem.MoveTo(MoveToTargetItem, m_COLL_ItemsSource);
            this.SelectedItem = SelectedItem;
            ExpandToItem();
        }
        #endregion


        #region 자식노드 펼치기 등
        /// <summary>
        /// 목록에서 주어진 주소 항목이 표시될 수 있도록 상위 트리 경로를 펼친 상태로 만듭니다. (Item이 null인 경우 현재 선택된 아이템을 대상으로 합니다.)
        /// </summary>
        /// <param name="Item"></param>
        /// <param name="bFocusToSelectedItem"></param>
        public void ExpandToItem(IChFileTreeItem Item = null, bool bFocusToSelectedItem = true)
        {
            if (Item == null)
            {
                Item = SelectedItem as IChFileTreeItem;
                if (Item == null)
                    return;
            }
            ExpandToPath(Item.UrlPath, bFocusToSelectedItem);
        }

        public void ExpandToPath(string strItemPath, bool bFocusToSelectedItem = true)
        {
            AppUIHelper.ExpandToPath<IChFileTreeItem>(this, strItemPath, bFocusToSelectedItem);
        }
        #endregion

        #region 파일/폴더 관련

        #region Create 메서드
        /// <summary>
        /// 지정한 홈 폴더 하위에 폴더를 생성합니다.
        /// </summary>
        /// <param name="enHomeFolder"></param>
        /// <param name="strNewName"></param>
        /// <param name="LayoutRootGrid"></param>
        /// <returns></returns>
        public async Task CreateFolderAsync(IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strNewName, Grid LayoutRootGrid)
        {
            string strCurrentFolderPath = string.Empty;
            //현재 선택된 폴더 목록에 폴더를 추가합니다.
            IChFileTreeItem ITEM_sel = this.SelectedItem as IChFileTreeItem;
            if (ITEM_sel != null)
            {
                ExpandToItem(ITEM_sel);    //나중에 추가 될 것이니 펼쳐 놓습니다.
                strCurrentFolderPath = ITEM_sel.IsFolder ? ITEM_sel.FullNamePath : ((ITEM_sel = ITEM_sel.Parent) != null ? ITEM_sel.FullNamePath : string.Empty);
            }

            strNewName = await App.HomeFolderManager.CreateFolderAsync(enHomeFolder, strCurrentFolderPath, strNewName, LayoutRootGrid);
            if (!string.IsNullOrEmpty(strNewName))
            {
                //Reload 대신 목록에 폴더를 추가합니다.
                var ITEM_new = IChFileTreeItem.AddSubItem(ITEM_sel, strNewName, true, m_COLL_ItemsSource);
                SelectedItem = ITEM_new;
                ExpandToPath(ITEM_new.UrlPath);
                BeginSelectedItemEdit();
            }
        }

        /// <summary>
        /// 파일을 생성합니다.
        /// </summary>
        /// <param name="enHomeFolder"></param>
        /// <param name="strNewNameWithExt"></param>
        /// <param name="LayoutRootGrid"></param>
        /// <returns></returns>
        public async Task CreateFileAsync(IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strNewNameWithExt, Grid LayoutRootGrid)
        {
            string strCurrentFolderPath = string.Empty;
            //현재 선택된 폴더 목록에 파일을 추가합니다.
            IChFileTreeItem ITEM_sel = this.SelectedItem as IChFileTreeItem;
            if (ITEM_sel != null)
            {
                ExpandToItem(ITEM_sel);    //나중에 추가 될 것이니 펼쳐 놓습니다.
                strCurrentFolderPath = ITEM_sel.IsFolder ? ITEM_sel.FullNamePath : ((ITEM_sel = ITEM_sel.Parent) != null ? ITEM_sel.FullNamePath : string.Empty);
            }

            strNewNameWithExt = await App.HomeFolderManager.CreateFileAsync(enHomeFolder, strCurrentFolderPath, strNewNameWithExt, LayoutRootGrid);
            if (!string.IsNullOrEmpty(strNewNameWithExt))
            {
                //Reload 대신 목록에 파일을 추가합니다.
                var ITEM_new = IChFileTreeItem.AddSubItem(ITEM_sel, strNewNameWithExt, false, m_COLL_ItemsSource);
                SelectedItem = ITEM_new;
                ExpandToPath(ITEM_new.UrlPath);
                BeginSelectedItemEdit();
            }
        }
        #endregion
        /// <summary>
        /// 선택된 항목의 이름을 변경합니다.
        /// </summary>
        /// <param name="LayoutRootGrid">
        /// 사용자에게 UI를 표시할 LayoutRoot 어떤 전체 창에 레이아웃 루트를 지정해주어야 합니다.
        /// </param>
        public async Task RenameSelectedAsync(IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strNewDisplayName, Grid LayoutRootGrid)
        {
            if (!(SelectedItem is IChFileTreeItem ITEM_sel))
                return;
            ExpandToItem(ITEM_sel);    //저쪽에서 선택했을 수 있으니 내쪽에서도 처리합니다.

            strNewDisplayName = await App.HomeFolderManager.RenameAsync(enHomeFolder, ITEM_sel.FullNamePath, ITEM_sel.IsFolder, strNewDisplayName, LayoutRootGrid);

            //이름을 변경하였다면 ItemsSource에는 리스트가 지속 유지중이기 때문에 Reload 하지 않고 ItemSource에 이름을 바로 알려줌
            if (!string.IsNullOrEmpty(strNewDisplayName))
                UpdateName(ITEM_sel, strNewDisplayName);
        }

        public async Task CloneSelectedAsync(IChHomeFolderManager.EnumHomeFolder enHomeFolder, Grid LayoutRootGrid)
        {
            if (!(SelectedItem is IChFileTreeItem ITEM_sel))
                return;

            ExpandToItem(ITEM_sel);    //저쪽에서 선택했을 수 있으니 내쪽에서도 처리합니다.
            var strNewDisplayName = await App.HomeFolderManager.CloneAsync(enHomeFolder, ITEM_sel.FullNamePath, ITEM_sel.IsFolder, LayoutRootGrid);
            if (!string.IsNullOrEmpty(strNewDisplayName))
            {
                var ITEM_new = IChFileTreeItem.AddSubItem(ITEM_sel.Parent, strNewDisplayName, ITEM_sel.IsFolder, m_COLL_ItemsSource);
                SelectedItem = ITEM_new;
                ExpandToPath(ITEM_new.UrlPath);
                BeginSelectedItemEdit();
            }
        }

        /// <summary>
        /// 선택된 파일/폴더 아이템을 포함한 하위 항목을 삭제합니다.
        /// </summary>
        public async Task DeleteSelectedAsync(IChHomeFolderManager.EnumHomeFolder enHomeFolder, Grid LayoutRootGrid)
        {
            if (!(SelectedItem is IChFileTreeItem ITEM_sel))
                return;
            ExpandToItem(ITEM_sel);    //저쪽에서 선택했을 수 있으니 내쪽에서도 처리합니다.

            bool bOK = await App.HomeFolderManager.DeleteAsync(enHomeFolder, ITEM_sel.FullNamePath, ITEM_sel.IsFolder, LayoutRootGrid, ITEM_sel.DisplayName);
            if (bOK)
                RemoveItem(ITEM_sel);
            this.SelectedContainer?.Focus();
        }

        #endregion
        #region 하단 Visibility 영역 처리
        public static readonly DependencyProperty SearchBoxWatermarkTextProperty =
                DependencyProperty.Register(nameof(SearchBoxWatermarkText), typeof(string), typeof(ChFileTreeView));
        /// <summary>
        /// 트리뷰 상단의 검색 창의 WaterMark 텍스트를 지정합니다.
        /// </summary>
        public string SearchBoxWatermarkText
        {
            get => (string)GetValue(SearchBoxWatermarkTextProperty);
            set => SetValue(SearchBoxWatermarkTextProperty, value);
        }

        public static readonly DependencyProperty SearchBoxCornerRadiusProperty =
            DependencyProperty.Register(nameof(SearchBoxCornerRadius), typeof(CornerRadius), typeof(ChFileTreeView));
        /// <summary>
        /// 트리뷰 상단의 검색박스의 CornerRadius를 설정합니다.
        /// 일반적으로 RadTreeView 스타일에서 각각 설치해준 AutoSuggestBoxStyle의 CornerRadius를 선택하면됩니다.
        /// </summary>
        public CornerRadius SearchBoxCornerRadius
        {
            get => (CornerRadius)GetValue(SearchBoxCornerRadiusProperty);
            set => SetValue(SearchBoxCornerRadiusProperty, value);
        }

        public static readonly DependencyProperty SplitterTemplateProperty =
            DependencyProperty.Register(nameof(SplitterTemplate), typeof(ControlTemplate), typeof(ChFileTreeView));
        /// <summary>
        /// 상단과 하단 사이의 Splitter 영역에서 Close 버튼 등을 스타일링할 목적으로 지정합니다.
        /// 단, 하단 Splitter의 Close 버튼 이벤트 처리를 이 클래스에서 하기 때문에 "PART_CloseButton" 이름의 Button 목록을 찾아서 Close 이벤트 처리 코드를 합연시킵니다.
        /// 스타일로 지정된 GridSplitter의 ControlTemplate 유무는 구애받지 않지만 3개의 RowDefinition을 가분할해야 합니다.
        /// 원활한 sizing을 위해 Grid의 1행의 *, 2행의 높이는 Auto, 3행의 *로 지정해야 합니다.
        /// Close 버튼은 스타일링에서 Visibility를 Visible로 표시되도록 할당해두어야 버튼 처리가 정상적으로 수행됩니다.
        /// Row1 : 상단 TreeView 컨트롤
        /// Row2 : SplitBottomVisibility가 Visible일 경우 컨트롤이 표시되지만 Close 버튼이 표시되며 하 방향으로 확장(상단~하단까지 꽉채우기)을 할 수 있음
        /// Row3 : SplitBottomVisibility가 Visible이고 Close 버튼을 누르면 Close 되면서 포지션이 이동되고 하 방향으로 확장(상단~하단까지 꽉채우기)을 할 수 있음
        /// </summary>
        public ControlTemplate SplitterTemplate
        {
            get => (ControlTemplate)GetValue(SplitterTemplateProperty);
            set => SetValue(SplitterTemplateProperty, value);
        }

        public static readonly DependencyProperty SplitBottomContentProperty =
            DependencyProperty.Register(nameof(SplitBottomContent), typeof(object), typeof(ChFileTreeView));
        /// <summary>
        /// Splitter 하단 영역에 표시할 컨텐츠를 지정합니다.
        /// </summary>
        public object SplitBottomContent
        {
            get => GetValue(SplitBottomContentProperty);
            set => SetValue(SplitBottomContentProperty, value);
        }

        public static readonly DependencyProperty SplitBottomBackgroundProperty =
            DependencyProperty.Register(nameof(SplitBottomBackground), typeof(Brush), typeof(ChFileTreeView));
        public Brush SplitBottomBackground
        {
            get => (Brush)GetValue(SplitBottomBackgroundProperty);
            set => SetValue(SplitBottomBackgroundProperty, value);
        }

        public static readonly DependencyProperty SplitBottomVisibilityProperty =
            DependencyProperty.Register("SplitBottomVisibility", typeof(Visibility), typeof(ChFileTreeView), new PropertyMetadata(Visibility.Collapsed));
        /// <summary>
        /// Splitter 하단 컨트롤 영역을 숨기고 표시합니다. (단, SplitterTemplate로 지정된 GridSplitter에 특정한 ControlTemplate 템플릿으로 구성되어야 합니다.)
        /// 기본은 Collapsed이기 때문에 표시하고 싶다면 XAML에서 설정하거나 컨트롤이 로드된 상태에서 Visible로 변경시키면 됩니다.
        /// </summary>
        public Visibility SplitBottomVisibility
        {
            get => (Visibility)GetValue(SplitBottomVisibilityProperty);
            set => SetValue(SplitBottomVisibilityProperty, value);
        }

        /// <summary>
        /// 하단 컨트롤의 Visibility 가 변경되었을 때 발생합니다.
        /// </summary>
        public event EventHandler SplitBottomVisibilityChanged;


        RowDefinition m_CTRL_SplitBottomRowDefinition;
        /// <summary>
        /// Collapsed에서 다시 돌아왔을 때는 예전 높이로 표시되어야 합니다.
        /// </summary>
        private double m_dSplitBottomContentHeight;
        /// <summary>
        /// 하단 컨트롤의 Height 확장 값을 변경합니다.
        /// SplitBottomVisibility가 Visible일 때만 적용됩니다.
        /// </summary>
        public double SplitBottomContentHeight
        {
            get
            {
                if (m_CTRL_SplitBottomRowDefinition != null && !m_CTRL_SplitBottomRowDefinition.Height.IsAuto)
                    return m_CTRL_SplitBottomRowDefinition.Height.Value;
                return m_dSplitBottomContentHeight;
            }
            set
            {
                m_dSplitBottomContentHeight = value;
                if (m_CTRL_SplitBottomRowDefinition != null
                    && !m_CTRL_SplitBottomRowDefinition.Height.IsAuto
                    && m_CTRL_SplitBottomRowDefinition.Height.Value != m_dSplitBottomContentHeight)
                {
                    m_CTRL_SplitBottomRowDefinition.Height = new GridLength(m_dSplitBottomContentHeight);
                }
            }
        }
        #endregion
    }
}
