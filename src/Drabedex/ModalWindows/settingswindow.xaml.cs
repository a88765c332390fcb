/*
 * Edits a private copy of the global settings in a Telerik property grid and writes it to the home
 * folder only when the user saves. The constructor builds the settings object with four relay
 * commands that point back to this window's menu handlers, registers grid items split into a
 * General and a System section, and waits for the Loaded event to load data. Loading fills the
 * font list, the profile list and the settings on a worker thread, then binds the grid, with
 * change events turned off so loading causes no preview or dirty state. Closing with unsaved edits
 * asks for confirmation, and color theme edits are previewed live and reverted on discard.
 */
using ValvoVia;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using ValvoVia.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Data.PropertyGrid;
using Drabedex.Controls;
using Drabedex.DataModels;

namespace Drabedex;

public partial class SettingsWindow : RadWindow
{
    /// <summary>
    /// Sections chosen in the navigation view. General shows only the General group; every other
    /// group belongs to System, as mapped in CheckNewPropertyDefinition.
    /// </summary>
    private enum EnumSettingsGroup { General, System }

    /// <summary>
    /// Read-through views of the edited settings. DataContext is set to this window once loading
    /// succeeds, so bindings can reach them; FontList stays empty until RefreshItemSourceLists has
    /// run.
    /// </summary>
    public string HomeFolder => m_GlobalSettings.HomeFolder;
    public bool IsConfigurationProfileEdited => m_GlobalSettings.IsConfigurationProfileEdited;
    public IReadOnlyList<IChFontItem> FontList => m_LIST_FontItems;

    /// <summary>
    /// These texts are both the grid's group headers and the PropertyDefinition.GroupName values
    /// that CheckNewPropertyDefinition matches, so a group added here also needs a case there or it
    /// gets no section visibility binding.
    /// </summary>
    private const string _CONST_strGroupName_GENERAL = "General";
    private const string _CONST_strGroupName_TERMINAL = "Terminal";
    private const string _CONST_strGroupName_CLIPBOARD = "Clipboard";
    private const string _CONST_strGroupName_SCROLLBACK_BUFFER = "Scrollback Buffer";
    private const string _CONST_strGroupName_PRINT = "Print";
    private const string _CONST_strGroupName_FILE_TRANSFER = "File Transfer";

    /// <summary>
    /// Must equal the Content strings of the navigation view items, because LoadSettingsAfloat and
    /// OnClick_GoToSection find sections by comparing item Content with these texts.
    /// </summary>
    private const string _CONST_strSectionName_GENERAL = "General";
    private const string _CONST_strSectionName_SYSTEM = "System";

    /// <summary>
    /// The working copy shown in the grid, built once in the constructor. App.GlobalSettings is
    /// separate and is read here only to restore the color theme on discard.
    /// </summary>
    private IChGlobalSettingsEx m_GlobalSettings;
    /// <summary>
    /// Created on the first profile menu command and reused afterwards, so it keeps working on the
    /// same profile collection.
    /// </summary>
    private IChCommonFileTaskHelper? m_FileTaskHelper_ConfigProfile;

    /// <summary>
    /// Filled by the home folder manager during loading and handed both to the profile combo box
    /// and to the file task helper, so profiles that the helper adds or renames show up in the
    /// combo box.
    /// </summary>
    private readonly ObservableCollection<string> m_COLL_ConfigProfiles = [];

    private readonly List<IChFontItem> m_LIST_FontItems = [];

    /// <summary>
    /// One converter instance of each kind, shared by every binding that CheckNewPropertyDefinition
    /// creates.
    /// </summary>
    private readonly IValueConverter m_CVTR_EnumToVisibility = new EnumToVisibilityConverter();
    private readonly IValueConverter m_CVTR_NullOrEmptyToString = new Drabedex.Controls.NullOrEmptyToStringConverter();

    public SettingsWindow()
    {
        InitializeComponent();

        // All four commands are required init members, so they must be set here. Each one pairs an
        // Executed handler with a CanExecute handler from this window.
        m_GlobalSettings = new()
        {
            RelayCommand_HomeFolder = new(OnHomeFolderMenu_Executed, OnHomeFolderMenu_CanExecute),
            RelayCommand_BackgroundImageFolder = new(OnBackgroundImageFolderMenu_Executed, OnBackgroundImageFolderMenu_CanExecute),
            RelayCommand_ConfigProfile = new(OnConfigProfileMenu_Executed, OnConfigProfileMenu_CanExecute),
            RelayCommand_MISC = new(OnMiscMenu_Executed, OnMiscMenu_CanExecute)
        };

        // Must run after m_GlobalSettings exists, because the visibility bindings created for each
        // grid item use that object as their Source.
        InitPropertyGrid();
        UpdateWindowTitle();

        HideMinimizeButton = true;

        // Loading waits for the visual tree, because the progress ring and the inline message
        // boxes attach to LayoutRootGrid.
        Loaded += SettingsWindow_Loaded;
    }

    private string GetWindowTitle()
    {
        return "Global Settings";
    }

    private void UpdateWindowTitle()
    {
        Header = GetWindowTitle();
    }

    private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribed first, because WPF can raise Loaded more than once and loading must happen
        // only once.
        Loaded -= SettingsWindow_Loaded;

        LoadSettingsAfloat();
    }

    private void ShowProgressRing(bool bShow)
    {
        ValvoVia.UIHelper.ShowProgressRing(LayoutRootGrid, bShow);
    }

    private void ShowMsgBoxAfloat_ERROR(Exception exError, string? strTitle = null)
    {
        ValvoVia.Controls.ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, exError, strTitle);
    }

    /// <summary>
    /// An XmlException gets a fixed message about unsupported options or a damaged file; any other
    /// error uses the text from Win32Helper. The window then closes with DialogResult false.
    /// </summary>
    private async void ShowErrorAndClose(Exception exError)
    {
        string strMessage = exError is System.Xml.XmlException ? "Selected item includes unsupported options or its source file is corrupted." : ValvoVia.Win32Helper.GetErrorMessage(exError);

        await ValvoVia.Controls.ChInlineMsgBox.ShowAsync(LayoutRootGrid, strMessage, null, MessageBoxImage.Error, MessageBoxButton.OK);

        DialogResult = false;

        Close();
    }

    /// <summary>
    /// When there are unsaved edits, the close is held back and the discard prompt runs instead. If
    /// the user confirms, IsModified is cleared before Close is called again, so the second pass
    /// goes on to the base handling.
    /// </summary>
    protected override bool OnClosing()
    {
        if (m_GlobalSettings.IsModified)
        {
            ConfirmDiscardingChangesAfloat();

            return false;
        }

        return base.OnClosing();
    }

    private async void ConfirmDiscardingChangesAfloat()
    {
        // Stops a second prompt from stacking up if the user tries to close again while a message
        // box is already open.
        if (ValvoVia.Controls.ChInlineMsgBox.IsShown(LayoutRootGrid))
            return;

        var resultMsgBox = await ValvoVia.Controls.ChInlineMsgBox.ShowAsync(LayoutRootGrid, "Are you sure you want to discard the changes?", null, MessageBoxImage.Warning, MessageBoxButton.OKCancel);

        if (resultMsgBox is MessageBoxResult.OK)
        {
            // Cleared before Close so that OnClosing does not hold the close back a second time.
            m_GlobalSettings.IsModified = false;

            // Undoes any live preview by reapplying the theme from the application's saved
            // settings.
            PreviewColorThemeChange(App.GlobalSettings.GENERAL.ColorTheme);

            DialogResult = false;

            Close();
        }
    }

    private void PreviewColorThemeChange(IChGlobalSettings_GENERAL.EnumColorTheme enColorTheme)
    {
        // Applies the theme to the whole application. The owner's background is refreshed only
        // when the owner is a MainWindow.
        App.SetColorTheme(enColorTheme);

        ((Owner as MainWindow)!)?.BackgroundImage_ApplyColorThemeChange();
    }

    private async void LoadSettingsAfloat()
    {
        // The progress ring stays up for the whole load, including the error path, and is removed
        // at the end.
        ShowProgressRing(true);

        // Handlers are detached so that loading ColorTheme does not fire a theme preview.
        EnablePropertyChangedEvents(false);

        // The grid and DataContext are detached while the lists are refilled off the UI thread,
        // and bound again afterwards.
        DataContext = null;
        MainPropGrid.Item = null;

        try
        {
            await Task.Run(RefreshItemSourceLists);

            DataContext = this;
            MainPropGrid.Item = m_GlobalSettings;
        }
        catch (Exception ex)
        {
            // On failure the error box and close are sent to the UI thread, and the bindings stay
            // cleared. The method still goes on to pick a section and turn events back on.
            ValvoVia.UIHelper.DispatchToUI(this, () => ShowErrorAndClose(ex));
        }

        // Selects the navigation item whose Content is "General". If none matches, SelectedGroup
        // keeps its default, which is also General.
        foreach (RadNavigationViewItem? navItem in MainNavView.Items)
        {
            if ((navItem?.Content as string) is _CONST_strSectionName_GENERAL)
            {
                MainNavView.SelectedItem = navItem;
                OpenSection(EnumSettingsGroup.General);
                break;
            }
        }

        EnablePropertyChangedEvents(true);

        ShowProgressRing(false);
    }

    /// <summary>
    /// Runs on a worker thread through Task.Run, so it must not touch controls directly.
    /// </summary>
    private void RefreshItemSourceLists()
    {
        IChFontItem.GetSystemFonts(m_LIST_FontItems);

        App.HomeFolderManager.GetFiles_ConfigurationProfile(m_COLL_ConfigProfiles);

        m_GlobalSettings.LoadFromHomeFolder(App.HomeFolderManager.DIRPATH_HomeFolder);

        // Checks the saved default profile name against the profile files just listed,
        // case-sensitively. For example, "Work" matches only a listed "Work" and not "work".
        m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName = StringUtil.CheckIfStringExists(m_COLL_ConfigProfiles, m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName, bIgnoreCase: false);
        // Cleared last so that values set while loading, and by the name check above, do not count
        // as user edits.
        m_GlobalSettings.IsModified = false;
    }

    private void EnablePropertyChangedEvents(bool bEnable)
    {
        // Always removes the handler first, so calling this with true twice never adds it twice.
        m_GlobalSettings.PropertyChanged -= GlobalSettings_PropertyChanged;

        if (bEnable)
        {
            m_GlobalSettings.PropertyChanged += GlobalSettings_PropertyChanged;
        }
    }

    private void GlobalSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // The settings raise nested changes under dotted paths. Only the theme reacts here,
            // and it is previewed at once.
            case "GENERAL.ColorTheme": PreviewColorThemeChange(m_GlobalSettings.GENERAL.ColorTheme); break;
        }
    }

    private void InitPropertyGrid()
    {
        // Turns off the grid's animations.
        MainPropGrid.SetValue(Telerik.Windows.Controls.Animation.AnimationManager.IsAnimationEnabledProperty, false);

        // Starts with no definitions, so the grid shows only the items added below.
        MainPropGrid.PropertyDefinitions.Clear();

        // The selector looks up editor templates by key in this window's Resources.
        MainPropGrid.EditorTemplateSelector = new SettingsDataTemplateSelector(Resources);

        // Custom editors are filled with hint texts, item lists and menus once they load.
        MainPropGrid.FieldLoaded += MainPropGrid_FieldLoaded;

        AppUIHelper.DisableHorizontalScroll(MainPropGrid);

        // Each item pairs a label with a binding path relative to m_GlobalSettings.
        // CheckNewPropertyDefinition is called for each definition created. The desktop background
        // item is a Composite, so it gets a single custom editor.
        AppUIHelper.AddPropertyItems(MainPropGrid, _CONST_strGroupName_GENERAL, [
            new IChPropertyNewItem("Home folder", nameof(IChGlobalSettings.HomeFolder)),
            new IChPropertyNewItem("Background image folder", $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.ImageFolderPath)}"),
            new IChPropertyNewItem("Desktop background", $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.Mode)}", IChPropertyNewItem.EnumPropertyType.Composite),
            new IChPropertyNewItem("Color Theme", $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.ColorTheme)}")
        ], CheckNewPropertyDefinition);

        AppUIHelper.AddPropertyItems(MainPropGrid, _CONST_strGroupName_TERMINAL, [
            new IChPropertyNewItem("Default configuration profile", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.DefaultConfigurationProfileName)}"),
            new IChPropertyNewItem("Passphrase Master Key", nameof(IChGlobalSettings.HasPassphraseMasterKey)),
            new IChPropertyNewItem("Use left ALT key as the META key in Unix-like systems", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.UseLeftAltAsUnixMeta)}")
        ], CheckNewPropertyDefinition);

        AppUIHelper.AddPropertyItems(MainPropGrid, _CONST_strGroupName_CLIPBOARD, [
            new IChPropertyNewItem("Auto copy to clipboard after selection", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.AutoCopyToClipboard)}"),
            new IChPropertyNewItem("Trim whitespace characters when pasting from clipboard", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.TrimClipboardPaste)}"),
            new IChPropertyNewItem("Use right-click for clipboard pasting", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.EnableRightClickPaste)}")
        ], CheckNewPropertyDefinition);

        AppUIHelper.AddPropertyItems(MainPropGrid, _CONST_strGroupName_SCROLLBACK_BUFFER, [
            new IChPropertyNewItem("Scrollback buffer size (lines)", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.ScrollbackBufferSize)}"),
            new IChPropertyNewItem("Clear scrollback buffer when a new session starts", $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.AutoClearScrollbackBuffer)}")
        ], CheckNewPropertyDefinition);

        AppUIHelper.AddPropertyItems(MainPropGrid, _CONST_strGroupName_PRINT, [
            new IChPropertyNewItem("Local printing", $"{nameof(IChGlobalSettings.PRINT)}.{nameof(IChGlobalSettings.PRINT.Mode)}")
        ], CheckNewPropertyDefinition);

        AppUIHelper.AddPropertyItems(MainPropGrid, _CONST_strGroupName_FILE_TRANSFER, [
            new IChPropertyNewItem("Invalid character replacements for downloads", $"{nameof(IChGlobalSettings.FILE_TRANSFER)}.{nameof(IChGlobalSettings.FILE_TRANSFER.FileSystemSafeCharMap)}")
        ], CheckNewPropertyDefinition);
    }

    /// <summary>
    /// Works in two passes. The first gives three path-type fields a converter that shows empty
    /// values as "*Default". The second binds each definition's visibility to the section that is
    /// currently selected.
    /// </summary>
    private void CheckNewPropertyDefinition(PropertyDefinition NewPropDef)
    {
        switch (NewPropDef.AutoGeneratedPath)
        {
            case nameof(IChGlobalSettings.HomeFolder):
            case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.ImageFolderPath)}":
            case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.DefaultConfigurationProfileName)}":
                ((Binding)NewPropDef.Binding).Converter = m_CVTR_NullOrEmptyToString;
                ((Binding)NewPropDef.Binding).ConverterParameter = "*Default";
                break;
        }

        switch (NewPropDef.GroupName)
        {
            case _CONST_strGroupName_GENERAL:
            case _CONST_strGroupName_TERMINAL:
            case _CONST_strGroupName_CLIPBOARD:
            case _CONST_strGroupName_SCROLLBACK_BUFFER:
            case _CONST_strGroupName_PRINT:
            case _CONST_strGroupName_FILE_TRANSFER:
                // For example, the "Clipboard" group maps to System, so its rows show only while
                // SelectedGroup is System.
                var relatedSection = (NewPropDef.GroupName is _CONST_strGroupName_GENERAL) ? EnumSettingsGroup.General : EnumSettingsGroup.System;

                // A one-way binding on SelectedGroup, so OpenSection only needs to set that one
                // property to switch every row's visibility.
                BindingOperations.SetBinding(NewPropDef, PropertyDefinition.VisibilityProperty, new Binding(nameof(m_GlobalSettings.SelectedGroup)) { Mode = BindingMode.OneWay, Source = m_GlobalSettings, Converter = m_CVTR_EnumToVisibility, ConverterParameter = relatedSection });

                break;
        }
    }

    private void MainPropGrid_FieldLoaded(object? sender, FieldEventArgs e)
    {
        if (e.Field.DataContext is not PropertyDefinition def)
            return;

        // Each case checks that ItemsSource is still null before setting up, so hint texts, menus
        // and bullet points are added once per editor even if the event is raised again for that
        // field.
        switch (def.AutoGeneratedPath)
        {
            case nameof(IChGlobalSettings.HomeFolder):
                if (e.Field.Content is DependencyObject homeFolderField)
                {
                    var tbInfo = homeFolderField.FindChildByType<ItemsControl>();

                    if (tbInfo is { ItemsSource: null })
                    {
                        tbInfo.ItemsSource = new[] { "All essential configurations including address book entries are stored under this home folder." };

                        // The menu is attached inside the same guard, so the split button gets it
                        // only once.
                        HomeFolder_SetMenu(homeFolderField.FindChildByType<RadSplitButton>());
                    }
                }
                break;

            case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.ImageFolderPath)}":
                if (e.Field.Content is DependencyObject backgroundImageFolderField)
                {
                    var tbInfo = backgroundImageFolderField.FindChildByType<ItemsControl>();

                    if (tbInfo is { ItemsSource: null })
                    {
                        tbInfo.ItemsSource = new[] { "Changing this option affects all background image settings throughout the app." };

                        BackgroundImageFolder_SetMenu(backgroundImageFolderField.FindChildByType<RadSplitButton>());
                    }
                }
                break;

            case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.Mode)}":
                if (e.Field.Content is DependencyObject bkgdModeSettingField)
                {
                    if (ValvoVia.UIHelper.FindChildByName(bkgdModeSettingField, "BackgroundModeComboBox") is RadComboBox bkgdModeCmbBox)
                    {
                        if (bkgdModeCmbBox.ItemsSource is null)
                            bkgdModeCmbBox.ItemsSource = new[] { IChGlobalBaseSettings_BACKGROUND.EnumMode.None, IChGlobalBaseSettings_BACKGROUND.EnumMode.SelectedImage, IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage };

                        // Removed before being added, so the handler never runs twice for the same
                        // combo box when the field loads again.
                        bkgdModeCmbBox.SelectionChanged -= BackgroundModeComboBox_SelectionChanged;
                        bkgdModeCmbBox.SelectionChanged += BackgroundModeComboBox_SelectionChanged;
                    }
                }
                break;

            case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.ColorTheme)}":
                if ((e.Field.Content as RadComboBox) is { ItemsSource: null } ColorThemeComboBox)
                    ColorThemeComboBox.ItemsSource = new[] { IChGlobalSettings_GENERAL.EnumColorTheme.Dark, IChGlobalSettings_GENERAL.EnumColorTheme.Light, IChGlobalSettings_GENERAL.EnumColorTheme.System };
                break;

            case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.DefaultConfigurationProfileName)}":
                if (e.Field.Content is DependencyObject defConfigProfileField)
                {
                    if (defConfigProfileField.FindChildByType<RadComboBox>() is { ItemsSource: null } cmbBox)
                    {
                        // The same collection instance is shared, so changes made by the file task
                        // helper show up here without rebinding.
                        cmbBox.ItemsSource = m_COLL_ConfigProfiles;

                        ConfigProfile_SetMenu(defConfigProfileField.FindChildByType<RadSplitButton>());

                        // Adds a bullet point to this field, inside the null guard so it is
                        // appended once.
                        ValvoVia.Controls.ChBulletPointItems.Append(defConfigProfileField, ["If you edit and save the selected profile, it will be permanent and affect all its related settings even if you cancel this window."]);
                    }
                }
                break;

            case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.EnableRightClickPaste)}":
                if (e.Field.Content is DependencyObject enableRightClickPasteField)
                {
                    var tbInfo = enableRightClickPasteField.FindChildByType<ItemsControl>();

                    if (tbInfo is { ItemsSource: null })
                        tbInfo.ItemsSource = new[] { "You can still access the screen context menu by pressing the CTRL key with the right-click. Middle-click pasting is always available regardless of this option." };
                }
                break;

            case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.ScrollbackBufferSize)}":
                if (e.Field.Content is DependencyObject scrollbackBufferSizeField)
                {
                    var tbInfo = scrollbackBufferSizeField.FindChildByType<ItemsControl>();

                    if (tbInfo is { ItemsSource: null })
                        tbInfo.ItemsSource = new[] { "To access previous text lines, press SHIFT+UP/DOWN/PAGEUP/PAGEDOWN/HOME/END keys. To end this scrollback mode, press ESC or SPACE key." };
                }
                break;

            case $"{nameof(IChGlobalSettings.PRINT)}.{nameof(IChGlobalSettings.PRINT.Mode)}":
                if (e.Field.Content is DependencyObject printModeField)
                {
                    if (ValvoVia.UIHelper.FindChildByName(printModeField, "LocalPrintModeComboBox") is RadComboBox sourceCmbBox)
                    {
                        if (sourceCmbBox.ItemsSource is null)
                            sourceCmbBox.ItemsSource = new[] { IChLocalPrint.EnumMode.None, IChLocalPrint.EnumMode.ApplyFont, IChLocalPrint.EnumMode.SaveToFile, IChLocalPrint.EnumMode.DirectRawNetworkPrinting };
                    }

                    // Unlike the combo box items above, the font size box is set up every time
                    // this field loads, using the current print font size cast to int.
                    ValvoVia.UIHelper.InitFontSizeComboBox(ValvoVia.UIHelper.FindChildByName(printModeField, "FontSizeComboBox") as RadComboBox, (int)m_GlobalSettings.PRINT.FontSize);
                }
                break;

            case $"{nameof(IChGlobalSettings.FILE_TRANSFER)}.{nameof(IChGlobalSettings.FILE_TRANSFER.FileSystemSafeCharMap)}":
                if (e.Field.Content is DependencyObject fileSystemSafeCharMapField)
                {
                    var tbInfo = fileSystemSafeCharMapField?.FindChildByType<ItemsControl>();

                    if (tbInfo is { ItemsSource: null })
                        tbInfo.ItemsSource = new[] { "Windows does not support using the following characters for file or folder names: \\/:*?\"<>|" };

                }
                break;
        }
    }

    private void BackgroundModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var cmbBox = (RadComboBox)sender;

        // Only reacts while the drop-down is open, so changes made by binding or loading do not
        // open the image picker.
        if (cmbBox.IsDropDownOpen is false)
            return;

        if ((cmbBox.SelectedItem as IChGlobalBaseSettings_BACKGROUND.EnumMode?) is IChGlobalBaseSettings_BACKGROUND.EnumMode.SelectedImage)
        {
            // Dispatched so that the image picker opens after the selection change has finished.
            ValvoVia.UIHelper.DispatchToUI(this, () => SelectBackgroundImageButton_Click(null, null));
        }
    }

    private void OnClick_GoToSection(object sender, RoutedEventArgs e)
    {
        // Falls back to General when the sender is not a navigation item or its text matches no
        // section.
        EnumSettingsGroup enGroup = EnumSettingsGroup.General;

        switch ((sender as RadNavigationViewItem)?.Content as string)
        {
            case _CONST_strSectionName_GENERAL: enGroup = EnumSettingsGroup.General; break;
            case _CONST_strSectionName_SYSTEM: enGroup = EnumSettingsGroup.System; break;
        }

        OpenSection(enGroup);
    }

    private void OpenSection(EnumSettingsGroup enGroup)
    {
        // Setting this is enough, because every grid row's visibility is bound to it.
        m_GlobalSettings.SelectedGroup = enGroup;
    }

    private void OnClick_Save(object sender, RoutedEventArgs e)
    {
        // With no edits nothing is written, but the window still closes with DialogResult true.
        if (m_GlobalSettings.IsModified)
        {
            try
            {
                m_GlobalSettings.SaveToFile();
            }
            catch (Exception ex)
            {
                // If the save fails, the window stays open with an error and the edits are kept.
                ShowMsgBoxAfloat_ERROR(ex);
                return;
            }
        }

        DialogResult = true;

        Close();
    }

    private void ConfigProfile_SetMenu(RadSplitButton? SplitButton)
    {
        AppUIHelper.SetCommonFileContextMenu(SplitButton, m_GlobalSettings.RelayCommand_ConfigProfile!);
    }

    private bool OnConfigProfileMenu_CanExecute(object? parameter)
    {
        // Edit, Rename and Delete need a profile name to act on; every other command is always
        // enabled.
        switch (parameter as EnumCommonCommand?)
        {
            case EnumCommonCommand.Edit:
            case EnumCommonCommand.Rename:
            case EnumCommonCommand.Delete:
                return string.IsNullOrEmpty(m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName) is false;
        }

        return true;
    }

    private void OnConfigProfileMenu_Executed(object? parameter)
    {
        if (m_FileTaskHelper_ConfigProfile is null)
            m_FileTaskHelper_ConfigProfile = new(LayoutRootGrid, m_COLL_ConfigProfiles, IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles, ConfigProfileMenu_GetFileName, ConfigProfileMenu_SetFileName);

        // The helper handles the file commands itself and calls back into
        // ProcessConfigProfileMenu_EDIT for Edit.
        m_FileTaskHelper_ConfigProfile.ProcessFileMenu((EnumCommonCommand?)parameter, ProcessConfigProfileMenu_EDIT);
    }

    private void ProcessConfigProfileMenu_EDIT()
    {
        // Opens a ConfigurationProfileWindow, with callbacks to initialise it, report errors and
        // react when it closes.
        m_FileTaskHelper_ConfigProfile?.ProcessFileMenu_EDIT<ConfigurationProfileWindow>(ConfigProfileMenu_ShowError, ConfigProfileMenu_OnNewEditWindow, ConfigProfileMenu_OnCloseEditWindow);
    }

    private void ConfigProfileMenu_OnNewEditWindow(ConfigurationProfileWindow NewWindow)
    {
        NewWindow.InitAfloat(m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName);
    }

    /// <summary>
    /// Only a confirmed edit window that reports changes marks this window dirty. That makes
    /// closing ask for confirmation and makes Save write the settings along with the
    /// IsConfigurationProfileEdited flag.
    /// </summary>
    private void ConfigProfileMenu_OnCloseEditWindow(ConfigurationProfileWindow SourceWindow, bool? bOk)
    {
        if (bOk == true)
        {
            if (SourceWindow.IsModified)
            {
                m_GlobalSettings.IsConfigurationProfileEdited = true;
                m_GlobalSettings.IsModified = true;
            }
        }
    }

    private string ConfigProfileMenu_GetFileName(bool bWithFileExt)
    {
        // For example, a profile named "Work" gives "Work.inx" with the extension and "Work"
        // without it.
        return bWithFileExt ? m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName + ".inx" : m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName;
    }

    /// <summary>
    /// The helper passes back the profile name without its extension, for example after a new
    /// profile or a rename.
    /// </summary>
    private void ConfigProfileMenu_SetFileName(string strRelFilePathWithoutExt)
    {
        m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName = strRelFilePathWithoutExt;
    }

    private void ConfigProfileMenu_ShowError(Exception exError)
    {
        ShowMsgBoxAfloat_ERROR(exError, AppTextAssets.UIDisplayText.FormatWindowTitle(m_GlobalSettings.TERMINAL.DefaultConfigurationProfileName, "Configuration Profile"));
    }

    private void HomeFolder_SetMenu(RadSplitButton? SplitButton)
    {
        var relayCmd = m_GlobalSettings.RelayCommand_HomeFolder!;

        // Change is the button's main action; Open and Reset to default sit in its drop-down. All
        // three go through the same relay command with different parameters.
        AppUIHelper.SetSplitButtonContextMenu(SplitButton, "\uF12B", EnumCommonCommand.Change, "Change", relayCmd, [
            new IChCommandDescription(null, "Open", relayCmd, EnumCommonCommand.Open, false, null),
            new IChCommandDescription(null, "Reset to default", relayCmd, EnumCommonCommand.ResetToDefault, false, null)
        ]);
    }

    private bool OnHomeFolderMenu_CanExecute(object? parameter)
    {
        switch (parameter as EnumCommonCommand?)
        {
            case EnumCommonCommand.ResetToDefault:
                // An empty home folder already means the default, so Reset is disabled then.
                return string.IsNullOrEmpty(m_GlobalSettings.HomeFolder) is false;
        }

        return true;
    }

    private void OnHomeFolderMenu_Executed(object? parameter)
    {
        Action? action = null;

        switch (parameter as EnumCommonCommand?)
        {
            case EnumCommonCommand.Open: action = OnHomeFolderMenu_OPEN; break;
            case EnumCommonCommand.Change: action = OnHomeFolderMenu_CHANGE; break;
            case EnumCommonCommand.ResetToDefault: action = OnHomeFolderMenu_ResetToDefault; break;

            // Any command other than these three is ignored.
            default: return;
        }

        // The chosen action is dispatched to the UI thread rather than run inside the command
        // call.
        ValvoVia.UIHelper.DispatchToUI(this, action);
    }

    private void OnHomeFolderMenu_CHANGE()
    {
        var strFolderPath = m_GlobalSettings.HomeFolder;

        // The folder browser starts in the current home folder, or in the user's profile folder
        // when none is set.
        if (string.IsNullOrEmpty(strFolderPath))
            strFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

        strFolderPath = ValvoVia.UIHelper.SelectFolderPath(strFolderPath);

        if (string.IsNullOrEmpty(strFolderPath) is false)
            SetHomeFolder(strFolderPath);
    }

    private void OnHomeFolderMenu_OPEN()
    {
        // GetAbsFolderPath resolves the stored value, which may be empty, to an absolute folder. A
        // trailing separator is added before it is opened.
        ValvoVia.UIHelper.OpenUrl(IChAppHomeFolderManager.GetAbsFolderPath(m_GlobalSettings.HomeFolder).EnsureLastPathSeparatorChar(), true);
    }

    private void OnHomeFolderMenu_ResetToDefault()
    {
        // An empty path is how the default home folder is stored.
        SetHomeFolder(string.Empty);
    }

    private void SetHomeFolder(string strNewPath)
    {
        // Both paths are normalized and compared ignoring case, so selecting the folder already in
        // use does nothing.
        if (string.Compare(IChAppHomeFolderManager.NormalizeHomeFolderPath(strNewPath), IChAppHomeFolderManager.NormalizeHomeFolderPath(m_GlobalSettings.HomeFolder), true) is 0)
            return;

        // Pending edits are saved while HomeFolder still holds the old path, so they go to the
        // current home folder. If the save fails, the switch is abandoned.
        if (m_GlobalSettings.IsModified)
        {
            try
            {
                m_GlobalSettings.SaveToFile();
            }
            catch (Exception ex)
            {
                ShowMsgBoxAfloat_ERROR(ex);
                return;
            }
        }

        var strMessage = "Before loading the window layout and settings from the newly selected home folder, all the current terminal screens and dock panes will be closed. Continue?";

        // On OK the new path is stored only in memory here and the window closes with true,
        // leaving it readable through the HomeFolder property. On Cancel, any edits already saved
        // above stay saved.
        if (MessageBoxResult.OK == ValvoVia.Controls.ChInlineMsgBox.ShowInWindow(this, strMessage, AppTextAssets.AppMsg.FormatMsgBoxCaption("Home Folder"), MessageBoxImage.Warning, MessageBoxButton.OKCancel))
        {
            m_GlobalSettings.HomeFolder = strNewPath;

            DialogResult = true;

            Close();
        }
    }

    private void BackgroundImageFolder_SetMenu(RadSplitButton? SplitButton)
    {
        var relayCmd = m_GlobalSettings.RelayCommand_BackgroundImageFolder!;

        AppUIHelper.SetSplitButtonContextMenu(SplitButton, "\uF12B", EnumCommonCommand.Change, "Change", relayCmd, [
            new IChCommandDescription(null, "Open", relayCmd, EnumCommonCommand.Open, false, null),
            new IChCommandDescription(null, "Reset to default", relayCmd, EnumCommonCommand.ResetToDefault, false, null)
        ]);
    }

    private bool OnBackgroundImageFolderMenu_CanExecute(object? parameter)
    {
        switch (parameter as EnumCommonCommand?)
        {
            case EnumCommonCommand.Open:
            case EnumCommonCommand.ResetToDefault:
                // Open and Reset need an image folder to be set; Change is always enabled.
                return string.IsNullOrEmpty(m_GlobalSettings.GENERAL.BACKGROUND.ImageFolderPath) is false;
        }

        return true;
    }

    private void OnBackgroundImageFolderMenu_Executed(object? parameter)
    {
        Action? action = null;

        switch (parameter as EnumCommonCommand?)
        {
            case EnumCommonCommand.Open: action = OnBackgroundImageFolderMenu_OPEN; break;
            case EnumCommonCommand.Change: action = OnBackgroundImageFolderMenu_CHANGE; break;
            case EnumCommonCommand.ResetToDefault: action = OnBackgroundImageFolderMenu_ResetToDefault; break;

            default: return;
        }

        ValvoVia.UIHelper.DispatchToUI(this, action);
    }

    private void OnBackgroundImageFolderMenu_CHANGE()
    {
        // The browser always starts in the user's profile folder, whatever the current setting.
        var strFolderPath = ValvoVia.UIHelper.SelectFolderPath(System.Environment.SpecialFolder.UserProfile);

        if (string.IsNullOrEmpty(strFolderPath) is false)
            SetBackgroundImageFolder(strFolderPath);
    }

    private void OnBackgroundImageFolderMenu_OPEN()
    {
        if (string.IsNullOrEmpty(m_GlobalSettings.GENERAL.BACKGROUND.ImageFolderPath) is false)
        {
            ValvoVia.UIHelper.OpenUrl(m_GlobalSettings.GENERAL.BACKGROUND.ImageFolderPath.EnsureLastPathSeparatorChar(), true);
        }
    }

    private void OnBackgroundImageFolderMenu_ResetToDefault()
    {
        SetBackgroundImageFolder(string.Empty);
    }

    private void SetBackgroundImageFolder(string strNewPath)
    {
        // An empty path means the default folder; SelectBackgroundImageButton_Click then falls
        // back to a folder next to the executable.
        m_GlobalSettings.GENERAL.BACKGROUND.ImageFolderPath = strNewPath;
    }

    #region Desktop Background

    /// <summary>
    /// The default parameters let BackgroundModeComboBox_SelectionChanged call this without a click
    /// event.
    /// </summary>
    private void SelectBackgroundImageButton_Click(object? sender = null, RoutedEventArgs? e = null)
    {
        string strFilePath;

        var strFileFolder = m_GlobalSettings.GENERAL.BACKGROUND.ImageFolderPath;

        // With no image folder set, the picker looks in "shared\background" under the executable's
        // folder. A null ProcessPath makes this a relative path.
        if (string.IsNullOrEmpty(strFileFolder))
            strFileFolder = Path.Combine((System.Environment.ProcessPath ?? string.Empty).RemoveLastPathItem(), "shared\\background");

        // Along with the folder, the picker gets the current image's path with its last item
        // removed. Only .jpg, .jpeg and .png files are offered.
        strFilePath = ValvoVia.Controls.ChInlineImageSelectBox.ShowInWindow(this, strFileFolder, m_GlobalSettings.GENERAL.BACKGROUND.ImageFileName.RemoveLastPathItem(), ".jpg,.jpeg,.png", "Select a background image");

        // A cancelled picker returns empty and the current image is kept.
        if (string.IsNullOrEmpty(strFilePath) is false)
        {
            m_GlobalSettings.GENERAL.BACKGROUND.ImageFileName = strFilePath;
        }
    }

    #endregion

    #region MISC Section

    private bool OnMiscMenu_CanExecute(object? parameter)
    {
        return true;
    }

    private void OnMiscMenu_Executed(object? parameter)
    {
        Action? action = null;

        switch (parameter as EnumCommonCommand?)
        {
            // Passphrase is the only command handled here; every other parameter is ignored.
            case EnumCommonCommand.Passphrase: action = OnMiscMenu_GeneratePassphraseMasterKeyAfloat; break;
            default:
                return;
        }

        ValvoVia.UIHelper.DispatchToUI(this, action);
    }

    private async void OnMiscMenu_GeneratePassphraseMasterKeyAfloat()
    {
        try
        {
            await Drabedex.Controls.ChPassphraseMasterKey.CreateMasterKeyFileAsync(LayoutRootGrid);
        }
        catch (Exception ex)
        {
            // A cancellation closes quietly; any other failure is shown inline.
            if (ex is not OperationCanceledException)
            {
                ShowMsgBoxAfloat_ERROR(ex);
            }
        }

        // Runs after the try block in every case (success, cancel or error), so the grid always
        // shows whether a key file exists now.
        m_GlobalSettings.HasPassphraseMasterKey = Drabedex.Controls.ChPassphraseMasterKey.HasMasterKey();
    }

    #endregion

    #region Data Template Selector

    private class SettingsDataTemplateSelector(ResourceDictionary DataTemplateSource) : DataTemplateSelector
    {
        private readonly ResourceDictionary m_DIC_DataTemplateSource = DataTemplateSource;

        /// <summary>
        /// Items whose path has a key in GetResourceKey get that template from the window's
        /// resources; all others get the base selector's choice.
        /// </summary>
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            if (GetResourceKey((item as PropertyDefinition)?.AutoGeneratedPath) is string strKey)
                return (DataTemplate)m_DIC_DataTemplateSource[strKey];

            return base.SelectTemplate(item, container);
        }

        /// <summary>
        /// Several paths share one generic template; for example, the scrollback size and the
        /// character map both use TextBox_EditorTemplate. Returns null for any path not listed.
        /// </summary>
        private string? GetResourceKey(string? strBindingPath)
        {
            switch (strBindingPath)
            {
                case nameof(IChGlobalSettings.HomeFolder):
                case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.ImageFolderPath)}": return "SelectFolder_EditorTemplate";
                case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.BACKGROUND)}.{nameof(IChGlobalBaseSettings_BACKGROUND.Mode)}": return "BackgroundImage_EditorTemplate";
                case $"{nameof(IChGlobalSettings.GENERAL)}.{nameof(IChGlobalSettings.GENERAL.ColorTheme)}": return $"EnumComboBox_EditorTemplate";
                case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.DefaultConfigurationProfileName)}": return $"ComboBoxWithSplitButton_EditorTemplate";
                case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.EnableRightClickPaste)}": return $"CheckBox_EditorTemplate";
                case $"{nameof(IChGlobalSettings.TERMINAL)}.{nameof(IChGlobalSettings.TERMINAL.ScrollbackBufferSize)}": return $"TextBox_EditorTemplate";
                case $"{nameof(IChGlobalSettings.PRINT)}.{nameof(IChGlobalSettings.PRINT.Mode)}": return "LocalPrint_EditorTemplate";
                case $"{nameof(IChGlobalSettings.FILE_TRANSFER)}.{nameof(IChGlobalSettings.FILE_TRANSFER.FileSystemSafeCharMap)}": return "TextBox_EditorTemplate";
                case $"{nameof(IChGlobalSettings.HasPassphraseMasterKey)}": return "PassphraseMasterKey_EditorTemplate";
            }

            return null;
        }
    }

    #endregion Data Template Selector

    /// <summary>
    /// Adds window-only state to the settings: the chosen home folder, whether a master key exists,
    /// which section is shown, and the relay commands whose enabled state follows the settings.
    /// </summary>
    private class IChGlobalSettingsEx : IChGlobalSettings
    {
        public string HomeFolder
        {
            get => m_strHomeFolder;
            set => SetValue(ref m_strHomeFolder, value);
        }

        public bool HasPassphraseMasterKey
        {
            get => m_bHasPassphraseMasterKey;
            set => SetValue(ref m_bHasPassphraseMasterKey, value);
        }

        /// <summary>
        /// A plain property that raises no change notification, set when a profile edit is
        /// confirmed and reset on load.
        /// </summary>
        public bool IsConfigurationProfileEdited { get; set; }

        /// <summary>
        /// Raises a change notification so the visibility bindings on every grid row update.
        /// </summary>
        public EnumSettingsGroup SelectedGroup
        {
            get => m_enSelectedGroup;
            set => SetValue(ref m_enSelectedGroup, value);
        }

        #region Relay Command Events

        public required IChRelayCommand RelayCommand_HomeFolder { get; init; }
        public required IChRelayCommand RelayCommand_BackgroundImageFolder { get; init; }
        public required IChRelayCommand RelayCommand_ConfigProfile { get; init; }
        public required IChRelayCommand RelayCommand_MISC { get; init; }

        #endregion Relay Command Events

        private string m_strHomeFolder = string.Empty;
        private bool m_bHasPassphraseMasterKey;
        private EnumSettingsGroup m_enSelectedGroup;

        /// <summary>
        /// Detaches its own handler while loading, so commands are not refreshed for each property.
        /// The finally block reattaches it and refreshes all four commands once, even if the base
        /// load throws; the exception then reaches LoadSettingsAfloat.
        /// </summary>
        public override void LoadFromHomeFolder(string strAbsHomeFolderPath)
        {
            try
            {
                PropertyChanged -= OnPropertyChanged;

                HasPassphraseMasterKey = Drabedex.Controls.ChPassphraseMasterKey.HasMasterKey();

                IsConfigurationProfileEdited = false;

                // Set before the base load, so HomeFolder holds the absolute path passed in.
                HomeFolder = strAbsHomeFolderPath;

                base.LoadFromHomeFolder(strAbsHomeFolderPath);
            }
            finally
            {
                PropertyChanged += OnPropertyChanged;

                RelayCommand_HomeFolder.NotifyCanExecuteChanged();
                RelayCommand_BackgroundImageFolder.NotifyCanExecuteChanged();
                RelayCommand_ConfigProfile.NotifyCanExecuteChanged();
                RelayCommand_MISC.NotifyCanExecuteChanged();
            }
        }

        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Changing the image folder refreshes the enabled state of both folder commands.
                case $"{nameof(GENERAL)}.{nameof(GENERAL.BACKGROUND)}.{nameof(GENERAL.BACKGROUND.ImageFolderPath)}":
                    RelayCommand_HomeFolder.NotifyCanExecuteChanged();
                    RelayCommand_BackgroundImageFolder.NotifyCanExecuteChanged();
                    break;

                // The profile commands' Edit, Rename and Delete depend on this name being set.
                case $"{nameof(TERMINAL)}.{nameof(TERMINAL.DefaultConfigurationProfileName)}":
                    RelayCommand_ConfigProfile.NotifyCanExecuteChanged();
                    break;
            }
        }

        public void SaveToFile()
        {
            // Writes to the global settings file under the current HomeFolder. IsModified is
            // cleared only if the write does not throw.
            SaveToFile(IChAppHomeFolderManager.GetAbsFilePath_GlobalSettings(HomeFolder));

            IsModified = false;
        }
    }
}
