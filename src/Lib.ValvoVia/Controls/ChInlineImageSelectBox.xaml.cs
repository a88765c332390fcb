/*
 * Lets the user browse image files under a root folder and pick one, returning its path relative
 * to that root. The caller sets the root folder, starting sub-folder, extension filter and title
 * through Init, and the first listing loads once the control has loaded. Each refresh rebuilds one
 * observable list of wrapped storage items: an "up" entry when inside a sub-folder, then the
 * sub-folders, then the matching files, each loading its thumbnail in the background. Clicking an
 * entry or pressing Enter opens a folder, goes up, or records the file's path and closes the
 * dialog with Ok.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace ValvoVia.Controls
{
    public partial class ChInlineImageSelectBox
        : ChDialogUserControl
    {
        /// <summary>
        /// Default extension filter, split on commas into three entries whenever no filter was
        /// given.
        /// </summary>
        private const string _CONST_strImageFileExt = ".jpg,.jpeg,.png";

        // Class for wrapping Windows.Storage.IStorageItem class
        private class IChStorageItem
            : IChNotifyPropertyChanged
        {
            /// <summary>
            /// Null only for the "up" entry that DoRefreshAsync adds, and AcceptItemAsSelected
            /// relies on this to tell that entry apart.
            /// </summary>
            public IStorageItem? Source { get; private set; }
            private string m_strDisplayName = string.Empty;

            public string Icon { get; private set; }
            /// <summary>
            /// True for a null Source as well as for folders, so the "up" entry counts as a folder
            /// too.
            /// </summary>
            public bool IsFolder => Source?.IsOfType(StorageItemTypes.File) != true;

            private ImageSource? m_Thumbnail;
            public ImageSource? Thumbnail
            {
                get => m_Thumbnail;
                set
                {
                    if (m_Thumbnail != value)
                    {
                        m_Thumbnail = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// The "up" entry has no Source, so it shows the display name passed in, which is
            /// empty.
            /// </summary>
            public string Name => Source?.Name ?? m_strDisplayName;

            /// <summary>
            /// The thumbnail load is started but not awaited, so the item is returned at once and
            /// Thumbnail fills in later through change notification.
            /// </summary>
            public IChStorageItem(IStorageItem? SourceStorageItem, string? strDisplayName = null, string? strIcon = null)
            {
                Source = SourceStorageItem;
                Icon = strIcon ?? string.Empty;
                m_strDisplayName = strDisplayName ?? string.Empty;

                LoadThumbnailAfloat();
            }

            /// <summary>
            /// Runs fire-and-forget; any failure is swallowed and leaves Thumbnail null, while Icon
            /// may already have been set.
            /// </summary>
            private async void LoadThumbnailAfloat()
            {
                try
                {
                    if (string.IsNullOrEmpty(Icon))
                    {
                        // Picks the file glyph for files and the folder glyph otherwise, and only
                        // when the caller supplied no icon.
                        Icon = (Source?.IsOfType(StorageItemTypes.File) ?? false) ? "\xEB9F" : "\xF12B";
                        NotifyPropertyChanged(nameof(Icon));
                    }

                    StorageFile? sf = (Source?.IsOfType(StorageItemTypes.File) ?? false)
                        ? (Source as StorageFile)
                        : null;
                    // Folders and the "up" entry get no thumbnail.
                    if (sf is null)
                        return;

                    BitmapImage bitmap = new();

                    var ThumbnailMageSource = await sf.GetThumbnailAsync(ThumbnailMode.PicturesView);

                    try
                    {
                        bitmap.BeginInit();
                        bitmap.StreamSource = ThumbnailMageSource.AsStreamForRead();
                        // OnLoad makes the bitmap read the whole stream during EndInit, which is
                        // why the stream can be disposed right after in the finally block.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                    }
                    finally
                    {
                        ThumbnailMageSource?.Dispose();
                    }

                    // Assigning through the property raises PropertyChanged so the bound list
                    // shows the image.
                    Thumbnail = bitmap;
                    bitmap = null;
                }
                catch
                {

                }
            }
        }

        /// =========================================================
        /// = Constructor
        /// =========================================================

        public ChInlineImageSelectBox()
        {
            this.InitializeComponent();

            this.ImgListBox.PreviewMouseLeftButtonDown += ImgListBox_PreviewMouseLeftButtonDown;
            // The first listing waits for the Loaded event rather than running here, so Init has
            // already set the root folder before DoRefreshAsync reads it.
            this.OneTimeEvent_Loaded(RefreshAfloat);
        }

        /// =========================================================
        /// = Event handlers
        /// =========================================================

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            switch (e.Key)
            {
                case Key.Enter:
                    // Enter acts like a click on the current selection: it opens a folder, goes
                    // up, or accepts a file.
                    AcceptItemAsSelected(this.ImgListBox.SelectedItem as IChStorageItem);
                    break;
                // Backspace goes up one folder, and does nothing at the root.
                case Key.Back:
                    OpenParentFolder();
                    break;
                case Key.F5:
                    RefreshAfloat();
                    break;
            }
        }

        private void ImgListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBox LBox = (ListBox)sender;
            Point ptTouchedPos = e.GetPosition(LBox);
            // Finds the list item under the pointer, so a click on empty space yields null and is
            // ignored.
            ListBoxItem lbItem = LBox.GetContainerAtPoint<ListBoxItem>(ptTouchedPos);

            IChStorageItem? item = lbItem?.Content as IChStorageItem;

            if (item is null)
                return;

            // A single click both selects the item and accepts it, with no double-click needed.
            this.ImgListBox.SelectedItem = item;

            AcceptItemAsSelected(this.ImgListBox.SelectedItem as IChStorageItem);
        }


        /// =========================================================
        /// = Overrides
        /// =========================================================

        protected override bool OnCommit_OK()
        {
            m_strSelectedFilePath = null;

            return base.OnCommit_OK();
        }

        protected override bool OnCommit_CANCEL()
        {
            m_strSelectedFilePath = null;

            return base.OnCommit_CANCEL();
        }


        /// =========================================================
        /// = Methods
        /// =========================================================

        private bool OpenParentFolder()
        {
            // An empty sub-path means the list is at the root, so there is nothing to go up to and
            // false is returned.
            if (!string.IsNullOrEmpty(m_strSubFolderPath))
            {
                this.m_strSubFolderPath = SharedUtil.RemoveLastPathItem(this.m_strSubFolderPath);

                RefreshAfloat();

                return true;
            }

            return false;
        }

        private bool AcceptItemAsSelected(IChStorageItem? SelectedItem)
        {
            if (SelectedItem is null)
            {
                return false;
            }

            // A null Source marks the "up" entry, while folders are descended into. Neither one
            // closes the dialog.
            if ((SelectedItem.Source is null) || (SelectedItem.IsFolder))
            {
                if (SelectedItem.Source is null)
                {
                    OpenParentFolder();
                }
                else
                {
                    // Descends one level, for example sub-path "A" plus folder "B" gives "A\B",
                    // and from the root "" plus "B" gives "B".
                    this.m_strSubFolderPath = Path.Combine(m_strSubFolderPath, SelectedItem.Source.Name);

                    RefreshAfloat();
                }
            }
            else
            {
                // Let SelectedFilePath have the path of the file relative to the root folder
                this.m_strSelectedFilePath = Path.Combine(m_strSubFolderPath, SelectedItem.Source.Name);

                // Closes only for a file and after the relative path has been stored.
                this.Close(ChCommitButtonsBar.EnumCommit.Ok);
            }

            return true;
        }


        /// =========================================================
        /// = Host-specific commands
        /// =========================================================

        private async void RefreshAfloat()
        {
            await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            // The list is unbound while it reloads, so the view does not follow every Clear and
            // Add.
            InlineDialogPane.ShowProgressRing(true);
            this.ImgListBox.ItemsSource = null;

            try
            {
                // Errors from the listing are swallowed, and whatever items were added before the
                // failure are still shown.
                await DoRefreshAsync();
            }
            catch { }

            InlineDialogPane.ShowProgressRing(false);
            this.ImgListBox.ItemsSource = this.m_COLL_StorageItems;

            // The "no images" message shows only when the list is fully empty. Inside a sub-folder
            // the "up" entry keeps the count above zero.
            this.NoImgMsgTextBlock.Visibility = m_COLL_StorageItems.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private async Task DoRefreshAsync()
        {
            // Scrolls back to the top so a newly opened folder does not keep the old scroll
            // position.
            this.ImgListBox.FindChildByType<ScrollViewer>()?.ScrollToVerticalOffset(0);
            this.m_COLL_StorageItems.Clear();

            StorageFolder storageFolder = await StorageFolder.GetFolderFromPathAsync(this.m_strRootFolderPath);

            if (!string.IsNullOrEmpty(m_strSubFolderPath))
            {
                // The "up" entry is added before the sub-folder is resolved, so a missing
                // sub-folder still leaves a way back.
                this.m_COLL_StorageItems.Add(new IChStorageItem(null, string.Empty, "\xE74A"));

                IStorageItem? si = await storageFolder.TryGetItemAsync(m_strSubFolderPath);

                // If the sub-path does not exist or names a file, the list ends with just the "up"
                // entry.
                if ((si is null) || (!si.IsOfType(StorageItemTypes.Folder)))
                    return;

                storageFolder = (StorageFolder)si;
            }

            // Add folder item
            IReadOnlyList<StorageFolder> storageSubFolders = await storageFolder.CreateFolderQuery(CommonFolderQuery.DefaultQuery).GetFoldersAsync();
            // Folders are added before files, so they appear first in the list.
            for (int i = 0; i < storageSubFolders.Count; i++)
            {
                this.m_COLL_StorageItems.Add(new IChStorageItem(storageSubFolders[i]));
            }

            // Add file item
            if ((m_ARR_strImageFilesFilter is null) || (this.m_ARR_strImageFilesFilter.Length is 0))
                this.m_ARR_strImageFilesFilter = _CONST_strImageFileExt.Split(',');

            // Only files whose type matches one of the filter entries are returned.
            QueryOptions commonFileQuery = new QueryOptions(CommonFileQuery.DefaultQuery, this.m_ARR_strImageFilesFilter);
            IReadOnlyList<StorageFile> storageFiles = await storageFolder.CreateFileQueryWithOptions(commonFileQuery).GetFilesAsync();

            for (int i = 0; i < storageFiles.Count; i++)
            {
                this.m_COLL_StorageItems.Add(new IChStorageItem(storageFiles[i]));
            }
        }


        /// =========================================================
        /// = Public Methods
        /// =========================================================

        private ObservableCollection<IChStorageItem> m_COLL_StorageItems = new ObservableCollection<IChStorageItem>();
        /// <summary>
        /// Absolute folder that every relative path in this control is measured from.
        /// </summary>
        private string m_strRootFolderPath = string.Empty;
        /// <summary>
        /// Path relative to the root, and empty means the root itself.
        /// </summary>
        private string m_strSubFolderPath = string.Empty;
        private string[]? m_ARR_strImageFilesFilter;
        /// <summary>
        /// Stays null until a file is accepted, and SelectedFilePath turns null into an empty
        /// string.
        /// </summary>
        private string? m_strSelectedFilePath;

        public string SelectedFilePath => m_strSelectedFilePath ?? string.Empty;


        protected void Init(string strRootFolderPath, string? strSubFolderPath, string? strImageFileExt, string? strTitle)
        {
            // The list is split on commas without trimming. For example ".gif,.bmp" gives two
            // entries, and null falls back to the default filter on the next refresh.
            this.m_ARR_strImageFilesFilter = strImageFileExt?.Split(',');
            this.m_strRootFolderPath = strRootFolderPath;
            this.m_strSubFolderPath = strSubFolderPath ?? string.Empty;

            this.InlineDialogPane.Header = strTitle ?? string.Empty;
            this.InlineDialogPane.OkButtonContent = "Cancel";
        }
    
        public async Task<string> ShowAsync(Grid LayoutRootGrid, string strRootFolderPath, string? strSubFolderPath = null, string? strImageFileExt = null, string? strTitle = null)
        {
            Init(strRootFolderPath, strSubFolderPath, strImageFileExt, strTitle);

            await DoShowAsync(LayoutRootGrid);

            // Empty when no file was accepted.
            return this.SelectedFilePath;
        }

        public static string ShowInWindow(FrameworkElement PositionRefControl, string strRootFolderPath, string? strSubFolderPath = null, string? strImageFileExt = null, string? strTitle = null)
        {
            ChInlineImageSelectBox objInlineDialog = new ChInlineImageSelectBox();

            objInlineDialog.Init(strRootFolderPath, strSubFolderPath, strImageFileExt, strTitle);
            // Shows the dialog in its own window at 600 by 480, positioned with reference to
            // PositionRefControl.
            objInlineDialog.ShowInWindow(PositionRefControl, objInlineDialog.InlineDialogPane, 600.0, 480.0);

            return objInlineDialog.SelectedFilePath;
        }
    }
}
