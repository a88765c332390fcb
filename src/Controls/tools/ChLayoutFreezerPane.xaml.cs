/*
 * Shows a dialog listing the saved ".layout" files in the layout-freezer home folder, each with an
 * optional JPG preview of the same base name, and returns the file name of the item the user
 * confirms. The static Show method creates the pane with a screenshot target and a save callback,
 * then runs it modally through DoShow. The constructor binds IChSettings as DataContext and starts
 * loading the file list on a background task. Add, Rename and Delete reach OnCommand_CanExecute
 * and OnCommand_Executed either from the relay command or from keyboard shortcuts. Each action
 * changes the files on disk through IChLayoutItem and then updates the sorted collection the
 * ListBox shows.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Terminal.Session;
using ValvoVia.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Telerik.Windows.Controls;

namespace Drabedex.Controls
{
    public partial class ChLayoutFreezerPane : ChDialogUserControl
    {
        /// <summary>
        /// One saved layout, identified only by its file name with extension. Full paths for the
        /// layout file and its sibling ".jpg" are rebuilt from the layout-freezer folder on each
        /// use.
        /// </summary>
        private class IChLayoutItem
        {
            private string m_strFileNameWithExt;
            /// <summary>
            /// Cached preview image. It stays null until a load succeeds, so a missing or
            /// unreadable JPG is tried again on every Thumbnail read.
            /// </summary>
            private ImageSource? m_Thumbnail;

            public string FileNameWithExt { get { return m_strFileNameWithExt; } }
            public string FileName { get { return SharedUtil.AlterFileNameExt(m_strFileNameWithExt); } }
            public ImageSource? Thumbnail { get { return GetThumbnail(); } }
            
            public IChLayoutItem(string strFileNameWithExt)
            {
                m_strFileNameWithExt = strFileNameWithExt;
            }

            private ImageSource? GetThumbnail()
            {
                if (m_Thumbnail == null)
                {
                    try
                    {
                        // The preview shares the layout's base name and uses a ".jpg" extension in
                        // the same folder.
                        string strAbsFilePath = Path.Combine(App.HomeFolderManager.DIRPATH_LayoutFreezer, SharedUtil.AlterFileNameExt(m_strFileNameWithExt, ".jpg"));
                        if (File.Exists(strAbsFilePath))
                        {
                            using (var fs = new FileStream(strAbsFilePath, FileMode.Open, FileAccess.Read))
                            {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.StreamSource = fs;
                                // OnLoad makes the image decode completely during EndInit, so the
                                // bitmap still works after the using block closes the stream. The
                                // JPG is also not held open, which lets rename and delete move or
                                // remove it.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.EndInit();
                                m_Thumbnail = bitmap;
                            }
                        }
                    }
                    catch { /* nothing we can do */ }
                }
                return m_Thumbnail;
            }

            /// <summary>
            /// Returns false and changes nothing when the new name matches the current one.
            /// Otherwise it moves the layout file first and the JPG only if one exists. File.Move
            /// throws if the target already exists, and the caller shows that exception in an error
            /// box. Example: "Home" becomes "Home.layout" and "Home.jpg".
            /// </summary>
            public bool RenameFile(string strNewFileName)
            {
                string strNewFileNameWithExt = strNewFileName + ".layout";
                if (m_strFileNameWithExt == strNewFileNameWithExt)
                    return false;

                string strDirPath = App.HomeFolderManager.DIRPATH_LayoutFreezer;
                string strOldLinkAbsPath = Path.Combine(strDirPath, m_strFileNameWithExt);
                string strNewLinkAbsPath = Path.Combine(strDirPath, strNewFileNameWithExt);
                File.Move(strOldLinkAbsPath, strNewLinkAbsPath);

                string strOldScreenshotAbsPath = Path.Combine(strDirPath, SharedUtil.AlterFileNameExt(m_strFileNameWithExt, ".jpg"));
                if (File.Exists(strOldScreenshotAbsPath))
                {
                    string strNewScreenshotAbsPath = Path.Combine(strDirPath, strNewFileName + ".jpg");
                    File.Move(strOldScreenshotAbsPath, strNewScreenshotAbsPath);
                }

                // The stored name is updated only after the moves have succeeded, so a failed
                // layout move leaves the item pointing at the file that is still there.
                m_strFileNameWithExt = strNewFileNameWithExt;
                return true;
            }

            /// <summary>
            /// File.Delete does not throw for a missing file. A failure such as a locked file
            /// propagates to DeleteSelectedAfloat.
            /// </summary>
            public void DeleteFile()
            {
                string strDirPath = App.HomeFolderManager.DIRPATH_LayoutFreezer;

                string strLinkAbsPath = Path.Combine(strDirPath, m_strFileNameWithExt);
                File.Delete(strLinkAbsPath);

                string strScreenshotAbsPath = Path.Combine(strDirPath, SharedUtil.AlterFileNameExt(m_strFileNameWithExt, ".jpg"));
                if (File.Exists(strScreenshotAbsPath))
                {
                    File.Delete(strScreenshotAbsPath);
                }
            }

            /// <summary>
            /// Orders items by FileName. AddLayoutItem's binary search relies on this comparison to
            /// keep the collection sorted.
            /// </summary>
            public static int Compare(IChLayoutItem Item_1, IChLayoutItem Item_2)
            {
                return StringUtil.NaturalFileNameComparer(Item_1.FileName, Item_2.FileName);
            }
        }

        /// <summary>
        /// Serves as the DataContext. It holds the relay command and the collection the ListBox
        /// binds to, and AddLayoutItem keeps that collection sorted by IChLayoutItem.Compare.
        /// </summary>
        private class IChSettings : IChNotifyPropertyChanged
        {
            private readonly ObservableCollection<IChLayoutItem> m_COLL_LayoutItems = new ObservableCollection<IChLayoutItem>();
            private IChRelayCommand m_RelayCommand;

            public ObservableCollection<IChLayoutItem> LayoutItems { get { return m_COLL_LayoutItems; } }
            public IChRelayCommand RelayCommand { get { return m_RelayCommand; } }

            public IChSettings(Action<object?> ExecuteFunc, Predicate<object?> CanExecuteFunc)
            {
                m_RelayCommand = new IChRelayCommand(ExecuteFunc, CanExecuteFunc);
            }

            /// <summary>
            /// A negative search result is treated as the bitwise complement of the insertion
            /// point, and ~ turns it back into that index. An equal name inserts at the found
            /// index, so duplicates sit next to each other. When a dispatcher is given, the insert
            /// runs synchronously on the UI thread, but the search still runs on the calling
            /// thread.
            /// </summary>
            public IChLayoutItem AddLayoutItem(IChLayoutItem NewItem, System.Windows.Threading.Dispatcher? UIDispatcher = null)
            {
                int iIdx = SortHelper.BinarySearch(m_COLL_LayoutItems, NewItem, IChLayoutItem.Compare);
                if (iIdx < 0)
                    iIdx = ~iIdx;
                if (UIDispatcher != null)
                    UIDispatcher.Invoke(() => m_COLL_LayoutItems.Insert(iIdx, NewItem));
                else
                    m_COLL_LayoutItems.Insert(iIdx, NewItem);
                return NewItem;
            }

            public IChLayoutItem AddLayoutItem(string strFileNameWithExt, System.Windows.Threading.Dispatcher? UIDispatcher = null)
            {
                return AddLayoutItem(new IChLayoutItem(strFileNameWithExt), UIDispatcher);
            }
        }

        private IChSettings m_SETTINGS;
        private FrameworkElement? m_CTRL_ScreenshotTarget;
        /// <summary>
        /// Set by Show. SaveLayout throws ArgumentNullException if it was never set.
        /// </summary>
        private Action<string>? m_FUNC_SaveLayout; // strFileNameWithExt as first arg

        public ChLayoutFreezerPane()
        {
            InitializeComponent();

            m_SETTINGS = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);
            DataContext = m_SETTINGS;
            // OK stays disabled until MainListBox_SelectionChanged sees a selection.
            InlineDialogPane.IsOkButtonEnabled = false;
            MainListBox.SelectionChanged += MainListBox_SelectionChanged;
            MainListBox.MouseDoubleClick += MainListBox_MouseDoubleClick;

            SetKeyboardShortcutCommands();
            // This is async void, so the constructor returns before the list has finished loading.
            RefreshLayoutItemsAfloat();
        }

        private void SaveLayout(string strFileNameWithExt)
        {
            ArgumentNullException.ThrowIfNull(m_FUNC_SaveLayout);
            m_FUNC_SaveLayout(strFileNameWithExt);
        }

        /// <summary>
        /// Acts only when the double-click lands on a container that holds a layout item, so
        /// double-clicking empty space does nothing.
        /// </summary>
        private void MainListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var ctrlListBoxItem = UIHelper.GetContainerAtPoint<ListBoxItem>(MainListBox, e.GetPosition(MainListBox));
            if ((ctrlListBoxItem != null) && (ctrlListBoxItem.Content is IChLayoutItem))
                KeyToCommitButtonClick_ENTER(true);
        }

        private void MainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rename and Delete depend on the selection, so their enabled state is re-evaluated
            // here.
            m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
            InlineDialogPane.IsOkButtonEnabled = MainListBox.SelectedItem != null;
        }

        /// <summary>
        /// The ListBox is detached while items are inserted from the background task and rebound
        /// once at the end. Clear runs on the UI thread before the task starts. If enumeration
        /// throws, for example because the folder is missing, the exception is swallowed and the
        /// list shows whatever was added before the failure.
        /// </summary>
        private async void RefreshLayoutItemsAfloat()
        {
            ShowProgressRing(true); // no parent ref because we are refreshing content directly in this screen

            MainListBox.ItemsSource = null;
            m_SETTINGS.LayoutItems.Clear();

            try { await Task.Run(DoRefreshLayoutItems); }
            catch { /* nothing we can do */ }

            MainListBox.ItemsSource = m_SETTINGS.LayoutItems;
            ShowProgressRing(false);
        }

        /// <summary>
        /// Runs on a thread-pool thread and scans the top directory only. Each file name goes
        /// through AddLayoutItem with the pane's Dispatcher, because the bound ObservableCollection
        /// must be changed on the UI thread.
        /// </summary>
        private void DoRefreshLayoutItems()
        {
            // easier to handle items one by one (instead of adding the whole new collected list)
            foreach (var strAbsFilePath in Directory.EnumerateFiles(App.HomeFolderManager.DIRPATH_LayoutFreezer, "*.layout", SearchOption.TopDirectoryOnly))
            {
                m_SETTINGS.AddLayoutItem(SharedUtil.GetLastPathItem(strAbsFilePath), Dispatcher);
            }
        }

        /// <summary>
        /// Rename and Delete need at least one selected item. Add, other commands and non-enum
        /// parameters are always allowed.
        /// </summary>
        private bool OnCommand_CanExecute(object? parameter)
        {
            if (parameter is EnumCommonCommand enumCommonCommand)
            {
                if ((enumCommonCommand == EnumCommonCommand.Rename) || (enumCommonCommand == EnumCommonCommand.Delete))
                {
                    return MainListBox.SelectedItems.Count > 0;
                }
            }
            return true;
        }

        /// <summary>
        /// An unrecognised parameter still moves focus into the list but runs no action. The chosen
        /// action is handed to DispatchToUI rather than called directly.
        /// </summary>
        private void OnCommand_Executed(object? parameter)
        {
            Action? ACT_DoCommand = null;
            if (parameter is EnumCommonCommand enumCommonCommand)
            {
                switch (enumCommonCommand)
                {
                    case EnumCommonCommand.Add: ACT_DoCommand = SaveCurrentLayoutAfloat; break;
                    case EnumCommonCommand.Rename: ACT_DoCommand = RenameSelectedAfloat; break;
                    case EnumCommonCommand.Delete: ACT_DoCommand = DeleteSelectedAfloat; break;
                }
            }
            UIHelper.FocusWithin(MainListBox); // context menu items executing don't give focus to the listbox
            if (ACT_DoCommand != null)
                UIHelper.DispatchToUI(this, ACT_DoCommand);
        }

        /// <summary>
        /// Returns without changes when the input is empty, was cancelled (null) or matches the
        /// current name.
        /// </summary>
        private async void RenameSelectedAfloat()
        {
            if (MainListBox.SelectedItem is not IChLayoutItem ITEM_selected)
                return;

            string? strNewFileName = await ChInlineUserInputBox.GetSingleInputAsync(LayoutRootGrid, "new file name", ITEM_selected.FileName);
            if (string.IsNullOrEmpty(strNewFileName) || (strNewFileName == ITEM_selected.FileName))
                return;

            try
            {
                if (ITEM_selected.RenameFile(strNewFileName))
                {
                    // update ui listbox
                    // easier to remove/reinsert than alter the data item because observablecollection would update listbox with selection notified before re-sorting helper...
                    m_SETTINGS.LayoutItems.Remove(ITEM_selected);
                    // Re-adding places the renamed item at its new sorted position before it is
                    // selected again.
                    m_SETTINGS.AddLayoutItem(ITEM_selected);

                    MainListBox.SelectedItem = ITEM_selected;
                    UIHelper.DispatchToUI(this, ScrollSelectedIntoView);
                }
            }
            catch (Exception exc)
            {
                ShowMsgBoxAfloat_ERROR(exc);
            }
        }

        /// <summary>
        /// After removal the same index stays selected, so the following item takes focus. Example:
        /// with three items, deleting index 2 leaves a count of 2, so 2 &gt;= 2 and the index steps
        /// back to 1. Deleting the only item gives -1, and the method returns with nothing
        /// selected.
        /// </summary>
        private async void DeleteSelectedAfloat()
        {
            if (MainListBox.SelectedItem is not IChLayoutItem ITEM_selected)
                return;
            
            if (await ChInlineMsgBox.ShowAsync(LayoutRootGrid, "Are you sure you want to delete '" + ITEM_selected.FileName + "'?", string.Empty, MessageBoxImage.Warning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;

            try
            {
                int iIdx = MainListBox.SelectedIndex;
                // The file is deleted before the item is removed, so if deletion throws, the item
                // stays listed and the error is shown.
                ITEM_selected.DeleteFile();
                m_SETTINGS.LayoutItems.Remove(ITEM_selected);
                if (iIdx >= MainListBox.Items.Count)
                {
                    if (--iIdx < 0)
                        return;
                }
                MainListBox.SelectedIndex = iIdx;
                UIHelper.DispatchToUI(this, ScrollSelectedIntoView);
            }
            catch (Exception exc)
            {
                ShowMsgBoxAfloat_ERROR(exc);
            }
        }

        private async void SaveCurrentLayoutAfloat()
        {
            try
            {
                // CreateFileAsync supplies the name of a new file in the layout-freezer folder,
                // starting from "New.layout".
                string strNewFileNameWithExt = await App.HomeFolderManager.CreateFileAsync(IChHomeFolderManager.EnumHomeFolder.LayoutFreezer, App.HomeFolderManager.DIRPATH_LayoutFreezer, "New.layout", LayoutRootGrid);
                // If the callback throws, including when it was never set, no screenshot is
                // written and no item is added. The error box reports the failure.
                SaveLayout(strNewFileNameWithExt);  // callback func
                string strAbsFilePath = Path.Combine(App.HomeFolderManager.DIRPATH_LayoutFreezer, strNewFileNameWithExt);
                SaveScreenshotAsJpg(SharedUtil.AlterFileNameExt(strAbsFilePath, ".jpg"), 90);

                // No dispatcher is passed because this code already runs on the UI thread.
                MainListBox.SelectedItem = m_SETTINGS.AddLayoutItem(SharedUtil.GetLastPathItem(strNewFileNameWithExt));
                UIHelper.DispatchToUI(this, ScrollSelectedIntoView);
            }
            catch (Exception exc)
            {
                ShowMsgBoxAfloat_ERROR(exc);
            }
        }

        /// <summary>
        /// just scroll to view last item & center to selected item
        /// </summary>
        private void ScrollSelectedIntoView()
        {
            if (MainListBox.SelectedItem is IChLayoutItem ITEM_selected)
            {
                MainListBox.ScrollIntoView(MainListBox.Items[MainListBox.Items.Count - 1]);
                MainListBox.UpdateLayout();
                var ctrlListBoxItem = MainListBox.ItemContainerGenerator.ContainerFromItem(ITEM_selected) as FrameworkElement;
                MainListBox.ScrollIntoView(ITEM_selected);
                MainListBox.UpdateLayout();
                ctrlListBoxItem?.Focus();
            }
        }

        /// <summary>
        /// FileMode.Create overwrites any existing JPG with that name. JpegBitmapEncoder accepts a
        /// QualityLevel from 1 to 100, and the only caller passes 90. The target must have been set
        /// by Show, or ArgumentNullException is thrown.
        /// </summary>
        private void SaveScreenshotAsJpg(string strAbsFilePath, int iQualityLevel = 85)
        {
            ArgumentNullException.ThrowIfNull(m_CTRL_ScreenshotTarget);
            var screenshot = SharedUtil.TakeScreenshot(m_CTRL_ScreenshotTarget, 240);

            var encoder = new JpegBitmapEncoder() { QualityLevel = iQualityLevel };
            encoder.Frames.Add(BitmapFrame.Create(screenshot));

            using (var fileStream = new FileStream(strAbsFilePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }

        private void SetKeyboardShortcutCommands()
        {
            // Rename and Delete share one handler, which maps each command back to
            // EnumCommonCommand by its Name.
            CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.Rename, OnKeyboardShortcutCommand));
            CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.Delete, OnKeyboardShortcutCommand));
        }

        private void OnKeyboardShortcutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            EnumCommonCommand? enumCommand = SharedUtil.GetEnumFromName<EnumCommonCommand>((e.Command as RoutedCommand)?.Name);
            // The event is marked handled even when the command does not run, so the shortcut
            // stops here.
            e.Handled = true;
            // Shortcuts pass the same CanExecute check as the relay command, so Rename and Delete
            // need a selection either way.
            if ((enumCommand != null) && OnCommand_CanExecute(enumCommand))
                OnCommand_Executed(enumCommand);
        }

        protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl)
        {
            RootWindow.MinHeight = 300;
            SetWindowChromeButtons(false, false, true);
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        private string? DoShow(FrameworkElement? PositionRefControl)
        {
            // Returns a name only when the dialog result is true and a layout item is selected. A
            // cancelled dialog, a null result or an empty selection gives null.
            if ((ShowInWindow(PositionRefControl, InlineDialogPane, 400, 480) == true) && (MainListBox.SelectedItem is IChLayoutItem ITEM_Selected))
                return ITEM_Selected.FileNameWithExt;
            return null;
        }

        /// <summary>
        /// The object initializer sets both fields after the constructor has already started
        /// loading the list. That is fine because only Add uses the two fields. The result is the
        /// chosen file's name with extension, not a full path.
        /// </summary>
        public static string? Show(FrameworkElement? PositionRefControl, FrameworkElement ctrlScreenshotTarget, Action<string> SaveLayoutCallback)
        {
            var ctrlPane = new ChLayoutFreezerPane() { m_CTRL_ScreenshotTarget = ctrlScreenshotTarget, m_FUNC_SaveLayout = SaveLayoutCallback };
            return ctrlPane.DoShow(PositionRefControl);
        }
    }
}
