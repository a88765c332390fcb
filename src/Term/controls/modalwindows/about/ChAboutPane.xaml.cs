/*
 * An About dialog that shows the license status and a list of open-source projects read from
 * embedded text resources. The constructor parses "_list.txt" in groups of three lines, binds the
 * resulting list and builds the license info content. A project's license button swaps the main
 * grid for a detail view. That item's license text is loaded on first read and cached on the item.
 * Enter or the close button swaps back; Enter on the main view cancels the dialog. Hyperlinks
 * reach the browser through the ApplicationCommands.Open binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ValvoVia;
using ValvoVia.Controls;
using Telerik.Windows.Controls;

namespace Drabedex.Controls
{
    public partial class ChAboutPane : ChDialogUserControl
    {
        #region private class IChOpensourceProjectItem
        /// <summary>
        /// One project entry. Name, URL and file name come from the list file; the license text is
        /// read only when something binds to it.
        /// </summary>
        class IChOpensourceProjectItem
        {
            public string Name { get; }
            public string HomepageUrl { get; }
            public string FileName { get; }

            string? m_strLicenseText = null;

            public string LicenseText => LoadLicenseText();

            public IChOpensourceProjectItem(string strName, string strHomepageUrl, string strFileName)
            {
                Name = strName;
                HomepageUrl = strHomepageUrl;
                FileName = strFileName;
            }

            /// <summary>
            /// The first read loads "&lt;folder&gt;&lt;FileName&gt;.txt" and caches it. If no
            /// stream is returned, the field stays null, so this read returns empty and the next
            /// read tries again.
            /// </summary>
            string LoadLicenseText()
            {
                if (m_strLicenseText is null)
                {
                    var streamInfo = Application.GetResourceStream(new Uri(_CONST_strResourceFolderPath + FileName + ".txt", UriKind.Relative));
                    if (streamInfo is not null)
                    {
                        using var stream = new StreamReader(streamInfo.Stream, Encoding.UTF8);
                        m_strLicenseText = stream.ReadToEnd() ?? string.Empty;
                    }
                }

                return m_strLicenseText ?? string.Empty;
            }
        }
        #endregion
        /// <summary>
        /// Relative URIs built from this folder are resolved as application resources by
        /// GetResourceStream.
        /// </summary>
        const string _CONST_strResourceFolderPath = "Assets/opensource-projects/";

        /// <summary>
        /// Filled completely before it becomes the ItemsSource. A List&lt;T&gt; raises no change
        /// events, so anything added later would not appear.
        /// </summary>
        readonly List<IChOpensourceProjectItem> m_LIST_OpensourceProjects = new();

        public ChAboutPane()
        {
            InitializeComponent();

            // The list is loaded before it is bound, so the ItemsControl sees every project on its
            // first render.
            LoadOpenSourceProjectList();
            this.OpenSourceProjects_ItemsControl.ItemsSource = m_LIST_OpensourceProjects;
            SetLicenseStatus();

            this.KeyDown += AboutWindow_KeyDown;

            // Reacts to ApplicationCommands.Open raised inside the pane, and acts only when the
            // parameter is a string.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OnOpenHyperlinkCommand));
        }

        #region private class IChLicenseInfo
        class IChLicenseInfo : IChNotifyPropertyChanged
        {
            public required string UserName { get; init; }
            public required string Status { get; init; }
            public required Color StatusBackgroundColor { get; init; }
            public required bool IsSubscription { get; init; }
            /// <summary>
            /// Trial mode is derived from the user name alone: a null or empty name means trial.
            /// </summary>
            public bool IsTrialMode => string.IsNullOrEmpty(UserName);
        }
        #endregion
        #region private class IChLicenseInfoDataTemplateSelector
        class IChLicenseInfoDataTemplateSelector : DataTemplateSelector
        {
            public required DataTemplate StandaloneLicenseDataTemplate { get; init; }
            public required DataTemplate SubscriptionLicenseDataTemplate { get; init; }

            /// <summary>
            /// Objects that are not license info fall back to the base selector.
            /// </summary>
            public override DataTemplate? SelectTemplate(object item, DependencyObject container)
            {
                if (item is IChLicenseInfo licInfo)
                {
                    if (!licInfo.IsSubscription)
                    {
                        return StandaloneLicenseDataTemplate;
                    }

                    return SubscriptionLicenseDataTemplate;
                }

                return base.SelectTemplate(item, container);
            }
        }
        #endregion

        private void SetLicenseStatus()
        {
            // GetLicenseInfo returning true selects the green color; false selects the alert
            // color. The value is a Color, which the template uses for the status background.
            var brush = IChLicenseStatus.GetLicenseInfo(out string strUserName, out string strStatus) ? IChLicenseStatus.GreenColor : IChLicenseStatus.AlertColor;

            // IsSubscription is always false here, so the selector always picks the standalone
            // template.
            LicInfoContentControl.Content = new IChLicenseInfo() { UserName = strUserName, Status = strStatus, StatusBackgroundColor = brush, IsSubscription = false };
            LicInfoContentControl.ContentTemplateSelector = new IChLicenseInfoDataTemplateSelector() { StandaloneLicenseDataTemplate = (DataTemplate)Resources["StandaloneLicInfo_DataTemplate"], SubscriptionLicenseDataTemplate = (DataTemplate)Resources["SubscriptionLicInfo_DataTemplate"] };
        }

        private void OnOpenHyperlinkCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is string url)
            {
                UIHelper.OpenUrl(url, true);
            }
        }

        private void AboutWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter first leaves the license detail view if it is open; otherwise it cancels the
            // dialog.
            if (e.Key == Key.Enter)
            {
                if (this.SelectedProject_ContentControl.Visibility == Visibility.Visible)
                {
                    this.SelectedProject_ContentControl.Visibility = Visibility.Collapsed;
                    this.MainContentGrid.Visibility = Visibility.Visible;
                }
                else
                {
                    Cancel();
                }
            }
        }

        /// <summary>
        /// Each project is three non-empty lines: name, homepage URL, file name. Blank lines
        /// between groups are skipped, but a blank line inside a group stops parsing and drops that
        /// partial group and everything after it. For example, "A", "u", "a", "", "B", "v" adds A;
        /// reading then ends with two lines pending, so B is dropped.
        /// </summary>
        private void LoadOpenSourceProjectList()
        {
            var streamInfo = Application.GetResourceStream(new Uri(_CONST_strResourceFolderPath + "_list.txt", UriKind.Relative));
            if (streamInfo is not null)
            {
                using var stream = new StreamReader(streamInfo.Stream, Encoding.UTF8);

                string? str = null;
                // One buffer is reused for every group; its three strings are handed to the new
                // item before the index resets.
                string[] ARR_strLines = new string[3];
                int iIdx = 0;
                while ((str = stream.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(str))
                    {
                        if (iIdx > 0)
                        {
                            break;
                        }

                        continue;
                    }

                    ARR_strLines[iIdx++] = str;
                    if (iIdx == 3)
                    {
                        m_LIST_OpensourceProjects.Add(new(ARR_strLines[0], ARR_strLines[1], ARR_strLines[2]));
                        iIdx = 0;
                    }
                }
            }
        }

        /// <summary>
        /// A button inside the project template inherits the item as its DataContext; any other
        /// sender yields null.
        /// </summary>
        private IChOpensourceProjectItem? GetAsOpensourceProjectItem(object objSender)
        {
            return (objSender as FrameworkElement)?.DataContext as IChOpensourceProjectItem;
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            var item = GetAsOpensourceProjectItem(sender);
            if (item is null)
            {
                return;
            }

            // Setting Content makes the template bind LicenseText, which triggers the lazy load
            // for this item.
            this.SelectedProject_ContentControl.Content = item;

            this.SelectedProject_ContentControl.Visibility = Visibility.Visible;
            this.MainContentGrid.Visibility = Visibility.Collapsed;
        }

        private void CloseLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Content releases the template's binding to the item, so reopening the same
            // project rebinds it.
            this.SelectedProject_ContentControl.Content = null;

            this.SelectedProject_ContentControl.Visibility = Visibility.Collapsed;
            this.MainContentGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Scrolls back to the top whenever the bound license text changes, so a newly opened
        /// license doesn't keep the previous scroll offset. It works only when the text block's
        /// direct parent is the ScrollViewer.
        /// </summary>
        private void LicenseTextBlock_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if(((sender as FrameworkElement)?.Parent as ScrollViewer) is ScrollViewer scv)
            {
                scv.ScrollToVerticalOffset(0);
            }
        }

        protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement? PositionRefControl)
        {
            RootWindow.MinWidth = 320;
            RootWindow.MinHeight = 300;

            SetWindowChromeButtons(false, false, true);
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }

        private void DoShow(FrameworkElement PositionRefControl)
        {
            // Opens at 540×480 within the 320×300 minimum set in OnBeforeShowingWindow.
            ShowInWindow(PositionRefControl, InlineDialogPane, 540, 480);
        }

        public static void Show(FrameworkElement PositionRefControl)
        {
            var dlg = new ChAboutPane();
            dlg.DoShow(PositionRefControl);
        }
    }
}
