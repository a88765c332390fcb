/*
 * Edits a color scheme stored as a file in the home folder's color-map area. LoadColorMapAfloat
 * sets the file name and reads the file on a background task into the nested data source. It then
 * binds that source to the property grid and the sample box. The grid's template selector picks an
 * editor for each row by its binding path, and FieldLoaded points each terminal color editor at
 * its own color item. The data source's IsModified flag is set by change events, cleared after
 * load, save or discard, and checked by OnClosing. OK writes the file only when that flag is set.
 */
#nullable enable

using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Animation;
using Telerik.Windows.Controls.Data.PropertyGrid;

using ValvoVia;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using static ValvoVia.Terminal.IChColorMap;
using ValvoVia.Controls;


namespace Drabedex
{
    public partial class ColorMapWindow : RadWindow, ChCommitButtonsBar.IIChCommitButtonsHandler
    {
        /// <summary>
        /// Holds the file name, the screen colors and the 16-color palette that the grid and the
        /// sample box bind to. Change events from either color object mark it modified.
        /// </summary>
        private class IChDataSource : IChNotifyPropertyChanged
        {
            public bool IsModified { get; set; } = false;
            public string FileName { get; set; } = string.Empty;

            /// <summary>
            /// These are get-only, so the grid paths and the constructor's event subscriptions
            /// always refer to the same instances; LoadColors copies into them instead of replacing
            /// them.
            /// </summary>
            public IChScreenColors ScreenColors { get; } = new IChScreenColors();
            public IChColor16 TerminalColors { get; } = new IChColor16();

            public IChDataSource()
            {
                ScreenColors.PropertyChanged += this.ScreenColors_PropertyChanged;
                TerminalColors.ColorChanged += this.TerminalColors_ColorChanged;
            }

            /// <summary>
            /// Reads the file into a temporary color map and copies it into the existing objects.
            /// IsModified is cleared after the copies, so loading by itself never leaves the source
            /// marked as edited.
            /// </summary>
            public void LoadColors()
            {
                IChColorMap ColorMap = new IChColorMap();
                // FileName is resolved against the home folder manager's ColorMap folder. A read
                // or parse failure throws here and reaches the catch in LoadColorMapAfloat.
                ColorMap.LoadFromFile(App.HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.ColorMap, FileName));

                ScreenColors.CopyFrom(ColorMap.ScreenColors);
                TerminalColors.CopyFrom(ColorMap);
                IsModified = false;
            }

            private void ScreenColors_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                IsModified = true;
            }
            /// <summary>
            /// Besides marking the source modified, this raises a change notification for
            /// TerminalColors, forwarding the original sender. Bindings on the whole palette, such
            /// as the sample box, then refresh.
            /// </summary>
            private void TerminalColors_ColorChanged(object? sender, EventArgs e)
            {
                IsModified = true;
                NotifyPropertyChanged(sender, nameof(TerminalColors));
            }
        }

        //-------------------------------------------------

        private IChDataSource m_DataSource = new IChDataSource();


        //-------------------------------------------------

        public bool UseBoldFontStyle
        {
            get { return m_bUseBoldFontStyle; }

            private set
            {
                // The sample box is updated only on a real change. Callers can assign the same
                // value repeatedly without touching the control.
                if (m_bUseBoldFontStyle != value)
                {
                    m_bUseBoldFontStyle = value;
                    ColorMapSampleBox.UseBoldFontStyle = value;
                }
            }
        }
        private bool m_bUseBoldFontStyle = true;

        /// <summary>
        /// This tells the caller whether the file on disk was written. It is set true only by the
        /// OK path after SaveColorMap, and it is separate from the data source's own flag.
        /// </summary>
        public bool IsModified
        {
            get; private set;
        }


        //-------------------------------------------------

        public ColorMapWindow()
        {
            InitializeComponent();

            // The file name is still empty here, so the title is generic until LoadColorMapAfloat
            // refreshes it.
            UpdateWindowTitle();
            InitPropertyGrid();
            IsModified = false;

            HideMinimizeButton = true;
        }

        /// <summary>
        /// The bold flag goes through UseBoldFontStyle, so the sample box and the context menu
        /// check mark both follow it.
        /// </summary>
        public void SetSampleTextFont(string strFonrName, double dFontSizeInPoints, bool bUseBoldFontStyle)
        {
            ColorMapSampleBox.FontFamily = new System.Windows.Media.FontFamily(strFonrName);
            ColorMapSampleBox.FontSizeInPoints = dFontSizeInPoints;
            UseBoldFontStyle = bUseBoldFontStyle;
        }

        //-------------------------------------------------

        private void ShowProgressRing(bool bShow)
        {
            UIHelper.ShowProgressRing(LayoutRootGrid, bShow);
        }


        //-------------------------------------------------

        public static string FormatWindowTitle(string strTitle)
        {
            return AppTextAssets.UIDisplayText.FormatWindowTitle(strTitle, "Color Scheme");
        }

        private string GetWindowTitle()
        {
            return FormatWindowTitle(m_DataSource.FileName);
        }

        private void UpdateWindowTitle()
        {
            Header = GetWindowTitle();
        }


        private void ShowMsgBoxAfloat_ERROR(Exception exError)
        {
            ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, exError);
        }

        /// <summary>
        /// An XmlException gets a fixed message, and any other error is formatted by Win32Helper.
        /// The window waits for the user to dismiss the box, then closes with DialogResult false.
        /// </summary>
        private async void ShowErrorAndClose(Exception exError)
        {
            string strEror;

            if (exError is System.Xml.XmlException)
            {
                strEror = "Selected item includes unsupported options or its source file is corrupted.";
            }
            else
            {
                strEror = Win32Helper.GetErrorMessage(exError);
            }

            await ChInlineMsgBox.ShowAsync(LayoutRootGrid, strEror, String.Empty,
                MessageBoxImage.Error, MessageBoxButton.OK);

            DialogResult = false;
            Close();
        }

        /// <summary>
        /// When the scheme has unsaved edits, the close is held back and a discard prompt is shown
        /// instead. If the user confirms, the flag is cleared before Close, so this check lets the
        /// second attempt through.
        /// </summary>
        protected override bool OnClosing()
        {
            if (m_DataSource.IsModified)
            {
                ConfirmDiscardingChangesAfloat();
                return false;
            }

            return base.OnClosing();
        }

        private async void ConfirmDiscardingChangesAfloat()
        {
            // Repeated close requests while a message box is already shown do not stack a second
            // prompt.
            if (ChInlineMsgBox.IsShown(LayoutRootGrid))
            {
                return;
            }

            if (await ChInlineMsgBox.ShowAsync(LayoutRootGrid, "Are you sure you want to discard the changes?", String.Empty,
                MessageBoxImage.Warning, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // Clearing the flag first makes the following Close pass OnClosing instead of
                // prompting again.
                m_DataSource.IsModified = false;
                DialogResult = false;
                Close();
            }
        }

        //-------------------------------------------------

        private void InitPropertyGrid()
        {
            // Rows are defined by hand because AutoGenerateBindingPaths is off. Each path string
            // must match the keys in GetResourceKey and the switch in MainPropGrid_FieldLoaded, or
            // the row gets the default editor and no color item.
            AnimationManager.SetIsAnimationEnabled(MainPropGrid, false);
            MainPropGrid.PropertyDefinitions.Clear();

            MainPropGrid.EditorTemplateSelector = new ColorMapDataTemplateSelector(Resources);

            MainPropGrid.FieldLoaded += MainPropGrid_FieldLoaded;

            AppUIHelper.DisableHorizontalScroll(MainPropGrid);
            MainPropGrid.AutoGenerateBindingPaths = false;
            AppUIHelper.AddPropertyItems(MainPropGrid, "Base Colors", [
                // -----
                new IChPropertyNewItem("Text color",   "ScreenColors.Text"),
                new IChPropertyNewItem("Background color",   "ScreenColors.Background"),
                new IChPropertyNewItem("Background opacity",  "ScreenColors.BackgroundOpacity"),
                new IChPropertyNewItem("Cursor/Caret color",  "ScreenColors.Cursor"),
                new IChPropertyNewItem("Selection color",  "ScreenColors.Selection")
                // -----
            ]);

            // The first entry has an empty name and a null path. GetResourceKey maps it to the
            // label template, so it shows as a label row above the palette. Captions and property
            // names differ, and binding goes only by the path string.
            AppUIHelper.AddPropertyItems(MainPropGrid, "Terminal Colors", [
                // -----
                new IChPropertyNewItem(String.Empty, null),
                new IChPropertyNewItem("Color 1  •  Black", "TerminalColors.Black"),
                new IChPropertyNewItem("Color 2  •  Red", "TerminalColors.Maroon"),
                new IChPropertyNewItem("Color 3  •  Green", "TerminalColors.Green"),
                new IChPropertyNewItem("Color 4  •  Yellow", "TerminalColors.Olive"),
                new IChPropertyNewItem("Color 5  •  Blue", "TerminalColors.Navy"),
                new IChPropertyNewItem("Color 6  •  Purple", "TerminalColors.Purple"),
                new IChPropertyNewItem("Color 7  •  Cyan", "TerminalColors.Teal"),
                new IChPropertyNewItem("Color 8  •  White", "TerminalColors.Gray")
                // -----
            ]);
        }

        /// <summary>
        /// For the eight palette rows, the editor content's DataContext becomes the IChColorItem
        /// itself, so the template binds to that item rather than to the data source. Other rows,
        /// and editors whose Content is not a FrameworkElement, are left untouched.
        /// </summary>
        private void MainPropGrid_FieldLoaded(object? sender, FieldEventArgs e)
        {
            if (e.Field is not ContentControl ctrlEditor ||
                ctrlEditor.DataContext is not PropertyDefinition propdefData)
            {
                return;
            }

            IChColorMap.IChColorItem? colitem = null;
            switch (propdefData.AutoGeneratedPath)
            {
            case "TerminalColors.Black": colitem = m_DataSource.TerminalColors.Black; break;
            case "TerminalColors.Maroon": colitem = m_DataSource.TerminalColors.Maroon; break;
            case "TerminalColors.Green": colitem = m_DataSource.TerminalColors.Green; break;
            case "TerminalColors.Olive": colitem = m_DataSource.TerminalColors.Olive; break;
            case "TerminalColors.Navy": colitem = m_DataSource.TerminalColors.Navy; break;
            case "TerminalColors.Purple": colitem = m_DataSource.TerminalColors.Purple; break;
            case "TerminalColors.Teal": colitem = m_DataSource.TerminalColors.Teal; break;
            case "TerminalColors.Gray": colitem = m_DataSource.TerminalColors.Gray; break;
            }

            if (colitem != null && ctrlEditor.Content is FrameworkElement element)
            {
                element.DataContext = colitem;
            }
        }

        //-------------------------------------------------
        
        private class ColorMapDataTemplateSelector : DataTemplateSelector
        {
            private ResourceDictionary m_DIC_DataTemplateSource;

            public ColorMapDataTemplateSelector(ResourceDictionary DataTemplateSource)
            {
                m_DIC_DataTemplateSource = DataTemplateSource;
            }

            /// <summary>
            /// Any item that is not a PropertyDefinition gives a null path, which maps to the label
            /// template. A path with no case, such as "ScreenColors.Other", returns null and falls
            /// back to the base selector.
            /// </summary>
            public override DataTemplate? SelectTemplate(object item, DependencyObject container)
            {
                if (GetResourceKey((item as PropertyDefinition)?.AutoGeneratedPath) is {} strResourceKey)
                {
                    return m_DIC_DataTemplateSource[strResourceKey] as DataTemplate;
                }
                return base.SelectTemplate(item, container);
            }

            private string? GetResourceKey(string? strBindingPath)
            {
                if (String.IsNullOrEmpty(strBindingPath))
                {
                    return "ColorMapLabel_EditorTemplate";
                }

                switch (strBindingPath)
                {
                case "ScreenColors.Text":
                case "ScreenColors.Background":
                case "ScreenColors.Cursor":
                case "ScreenColors.Selection":
                    return "Color_EditorTemplate";

                case "ScreenColors.BackgroundOpacity":
                    return "Opacity_EditorTemplate";

                case "TerminalColors.Navy":
                case "TerminalColors.Teal":
                case "TerminalColors.Gray":
                case "TerminalColors.Black":
                case "TerminalColors.Green":
                case "TerminalColors.Olive":
                case "TerminalColors.Maroon":
                case "TerminalColors.Purple":
                    return "ColorMap_EditorTemplate";

                default:
                    return null;
                }
            }
        }

        //-------------------------------------------------

        private void ColorMapSampleBox_ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Each time the menu opens, the check mark on its first item is synced with
            // UseBoldFontStyle. The code expects item 0 to be a RadMenuItem.
            if (sender is not RadContextMenu ctxtMenu)
            {
                return;
            }
            (ctxtMenu.Items[0] as RadMenuItem)!.IsChecked = UseBoldFontStyle;
        }

        private void ColorMapSampleBox_ContextMenuItemClick(object sender, RadRoutedEventArgs e)
        {
            if (e.Source is not RadMenuItem menuitem)
            {
                return;
            }

            // The clicked item's check state, read after the click, becomes the new bold setting,
            // and the setter pushes it to the sample box.
            UseBoldFontStyle = menuitem.IsChecked;
        }


        //-------------------------------------------------

        public void HandleCommitButtonClick(ChCommitButtonsBar.EnumCommit enCommit)
        {
            // On OK, an unmodified scheme closes without writing anything. A modified one is saved
            // first, and the public IsModified is raised for the caller.
            switch (enCommit)
            {
            case ChCommitButtonsBar.EnumCommit.Ok:
                if (m_DataSource.IsModified)
                {
                    SaveColorMap();
                    IsModified = true;
                }
                // After a successful save the data source flag is already cleared, so Close passes
                // OnClosing without a prompt.
                DialogResult = true;
                Close();
                break;

            case ChCommitButtonsBar.EnumCommit.Cancel:
                DialogResult = false;
                Close();
                break;
            }
        }


        //-------------------------------------------------

        public async void LoadColorMapAfloat(string strRelFilePathWithoutExt)
        {
            // The grid is emptied during loading so no stale values can be edited. The file name
            // is set first because DoLoadColorMap and the window title read it.
            ShowProgressRing(true);
            MainPropGrid.Item = null;
            m_DataSource.FileName = strRelFilePathWithoutExt;

            try
            {
                // File reading and copying run on a thread-pool thread. Any exception surfaces at
                // this await and lands in the catch below.
                await Task.Run(DoLoadColorMap);
                MainPropGrid.Item = m_DataSource;
            }
            catch (Exception ex)
            {
                // The error dialog is dispatched to the UI thread. The lines after the catch still
                // run, so the progress ring is hidden and the sample box is bound even after a
                // failure.
                UIHelper.DispatchToUI(this, () => ShowErrorAndClose(ex));
            }

            UpdateWindowTitle();
            ShowProgressRing(false);

            ColorMapSampleBox.DataContext = m_DataSource;
            // The flag is cleared last, so nothing raised during loading or binding counts as a
            // user edit.
            m_DataSource.IsModified = false;
        }

        /// <summary>
        /// This runs inside Task.Run, not on the UI thread. It loads the file and hands the palette
        /// to the sample box.
        /// </summary>
        private void DoLoadColorMap()
        {
            m_DataSource.LoadColors();
            ColorMapSampleBox.CopyColors(m_DataSource.TerminalColors);
        }


        /// <summary>
        /// The current screen colors and palette are written to the same resolved path the load
        /// used. On success the flag is cleared. On failure the error is shown asynchronously and
        /// the flag stays set.
        /// </summary>
        private void SaveColorMap()
        {
            try
            {
                IChColorMap.SaveToFile(
                    App.HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.ColorMap, m_DataSource.FileName),
                    m_DataSource.ScreenColors, m_DataSource.TerminalColors);

                m_DataSource.IsModified = false;
            }
            catch (Exception ex)
            {
                UIHelper.DispatchToUI(this, () => ShowMsgBoxAfloat_ERROR(ex));
            }
        }


        //-------------------------------------------------
    }
}
