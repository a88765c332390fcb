using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls.Data.PropertyGrid;

using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Util;
using Drabedex.Controls;

namespace Drabedex
{
    // The application's helpers for its tool bars, split buttons, property grids, dock panes and windows.
    public static class AppUIHelper
    {
        private static readonly Dictionary<int, Style> m_DICT_SubPropertyLabelStyles = new();

        #region Tool bars and split buttons

        // Adds glyph buttons to the tool bar; a null description is a separator.
        public static void AddGlyphItems<TButton>(RadToolBar ToolBar, IChCommandDescription[] ARR_CmdDescs) where TButton : ButtonBase, new()
        {
            ToolBar.Items.AddGlyphContentItems<TButton, RadToolBarSeparator>(ARR_CmdDescs);
        }

        // The tool bar item whose command parameter is the given one.
        public static object GetItemByCommandParameter(RadToolBar ToolBar, object objCommandParameter)
        {
            return ToolBar.Items.OfType<ICommandSource>().FirstOrDefault(item => Equals(item.CommandParameter, objCommandParameter));
        }

        // The split button's command runs from its button part only, so that a command that cannot run leaves its
        // drop-down part usable.
        public static void MoveCommandToButtonPart(this RadSplitButton SplitButton)
        {
            ICommand Command = SplitButton.Command;
            object objCommandParameter = SplitButton.CommandParameter;
            if (Command == null)
                return;

            SplitButton.Command = null;
            SplitButton.Click += (sender, e) =>
            {
                if (Command.CanExecute(objCommandParameter))
                    Command.Execute(objCommandParameter);
            };
        }

        // The split button runs the main command from its button part and lists the other commands in its drop-down.
        public static void SetSplitButtonContextMenu(RadSplitButton SplitButton, string strGlyph, object objCommandParameter, string strText, ICommand Command, IChCommandDescription[] ARR_MenuItems)
        {
            if (SplitButton == null)
                return;

            SplitButton.Content = CommandUtil.CreateGlyph(strGlyph);
            SplitButton.ToolTip = strText;
            SplitButton.Command = Command;
            SplitButton.CommandParameter = objCommandParameter;
            SplitButton.DropDownContent = ARR_MenuItems.CreateContextMenu();
            SplitButton.MoveCommandToButtonPart();
        }

        // The file menu of a split button: edit from its button part; new, rename, clone and delete from its drop-down.
        public static void SetCommonFileContextMenu(RadSplitButton SplitButton, ICommand Command)
        {
            SetSplitButtonContextMenu(SplitButton, "\uE70F", EnumCommonCommand.Edit, "Edit", Command, [
                new IChCommandDescription("\uE710", "New", Command, EnumCommonCommand.New),
                new IChCommandDescription("\uE8AC", "Rename", Command, EnumCommonCommand.Rename),
                new IChCommandDescription("\uE8C8", "Clone", Command, EnumCommonCommand.Clone),
                null,
                new IChCommandDescription("\uE74D", "Delete", Command, EnumCommonCommand.Delete),
            ]);
        }

        public static void ShowTimedTextBar(Grid LayoutRootGrid, string strText, Brush Background = null, double dWaitTimeInMSec = 3000)
        {
            ChTimedTextBar.ShowOnBottom(LayoutRootGrid, strText, null, Background, dWaitTimeInMSec);
        }

        #endregion

        #region Property grids

        // Adds a property definition for each item (under the group); OnNewPropertyDefinition sees each one before it is added.
        public static void AddPropertyItems(RadPropertyGrid PropertyGrid, string strGroupName, IChPropertyNewItem[] ARR_Items,
            Action<PropertyDefinition> OnNewPropertyDefinition = null, Func<int, Style> GetSubPropertyLabelStyleFunc = null)
        {
            AddPropertyItems(PropertyGrid, strGroupName, string.Empty, ARR_Items, OnNewPropertyDefinition, GetSubPropertyLabelStyleFunc);
        }

        public static void AddPropertyItems(RadPropertyGrid PropertyGrid, string strGroupName, string strBindingPathPrefix, IChPropertyNewItem[] ARR_Items,
            Action<PropertyDefinition> OnNewPropertyDefinition = null, Func<int, Style> GetSubPropertyLabelStyleFunc = null)
        {
            foreach (IChPropertyNewItem Item in ARR_Items)
            {
                PropertyDefinition NewPropDef = Item.CreatePropertyDefinition(strGroupName, strBindingPathPrefix, GetSubPropertyLabelStyleFunc);
                OnNewPropertyDefinition?.Invoke(NewPropDef);
                PropertyGrid.PropertyDefinitions.Add(NewPropDef);
            }
        }

        // The label style of a sub-property: indented by its level (none for level 0).
        public static Style GetSubPropertyLabelStyle(int iSubItemLevel)
        {
            if (iSubItemLevel <= 0)
                return null;
            if (!m_DICT_SubPropertyLabelStyles.TryGetValue(iSubItemLevel, out Style LabelStyle))
            {
                LabelStyle = new Style(typeof(TextBlock));
                LabelStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(12 * iSubItemLevel, 0, 8, 0)));
                LabelStyle.Seal();
                m_DICT_SubPropertyLabelStyles[iSubItemLevel] = LabelStyle;
            }
            return LabelStyle;
        }

        public static void DisableHorizontalScroll(RadPropertyGrid PropertyGrid)
        {
            PropertyGrid.OneTimeEvent_Loaded(() =>
            {
                if (PropertyGrid.FindFirstVisualTreeChild<ScrollViewer>() is ScrollViewer Viewer)
                    Viewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            });
        }

        #endregion

        #region Trees, dock panes and windows

        // Expands the tree along the item path (item texts joined by '/') and selects the last item.
        public static void ExpandToPath<T>(RadTreeView TreeView, string strItemPath, bool bFocusToSelectedItem)
        {
            string strPathSeparator = TreeView.PathSeparator;
            TreeView.PathSeparator = "/";
            TreeView.SelectItemByPath(strItemPath);
            TreeView.PathSeparator = strPathSeparator;

            if (bFocusToSelectedItem && TreeView.SelectedItem is T)
                TreeView.SelectedContainer?.Focus();
        }

        // Focuses the pane's content once it is loaded in an active pane.
        public static void EnsureDockPaneFocusOnLoaded(this FrameworkElement PaneContent)
        {
            PaneContent.Loaded += (sender, e) =>
            {
                if (PaneContent.GetParentPane()?.IsActive == true)
                    UIHelper.DispatchToUI(PaneContent, () => PaneContent.Focus());
            };
        }

        // Keeps the focus in the pane's content when it would go to its own pane (its tab) or nowhere.
        public static bool HandleLostKeyboardFocusEvent(this FrameworkElement PaneContent, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus == null || e.NewFocus == PaneContent.GetParentPane())
            {
                e.Handled = true;
                return true;
            }
            return false;
        }

        // Activates the selected pinned pane on the tool window (or on the docking's own window).
        public static void ResetPaneFocusToWindow(RadDocking Docking, ToolWindow TargetToolWindow)
        {
            if (Docking == null)
                return;

            Window winTarget = (TargetToolWindow != null) ? TargetToolWindow.GetParentWindow() : Docking.GetParentWindow();
            RadPane paneTarget = Docking.EnumeratePanesOnWindow(winTarget).FirstOrDefault(pane => pane.IsPinned && pane.IsSelected);
            if (paneTarget != null)
                paneTarget.IsActive = true;
            else
                winTarget?.Activate();
        }

        // Where a new split container first shows: its docked size, or its floating size centred on the reference window.
        public static void SetInitialDockPanePosition(RadSplitContainer SplitContainer, DockState enDockState, double dPaneWidth, double dPaneHeight, FrameworkElement PositionRefControl)
        {
            SplitContainer.InitialPosition = enDockState;
            switch (enDockState)
            {
                case DockState.DockedLeft:
                case DockState.DockedRight:
                    SplitContainer.Width = dPaneWidth;
                    break;

                case DockState.DockedTop:
                case DockState.DockedBottom:
                    SplitContainer.Height = dPaneHeight;
                    break;

                default:
                    RadDocking.SetFloatingSize(SplitContainer, new Size(dPaneWidth, dPaneHeight));
                    if (PositionRefControl?.GetParentWindow() is Window winRef)
                        RadDocking.SetFloatingLocation(SplitContainer, new Point(winRef.Left + (winRef.ActualWidth - dPaneWidth) / 2, winRef.Top + (winRef.ActualHeight - dPaneHeight) / 2));
                    break;
            }
        }

        // Shows a new window of the type as a modal window over the grid's window.
        public static void ShowWindow<TWindow>(Grid LayoutRootGrid, Action<TWindow> OnInitCallback, Action<TWindow, bool?> OnCloseCallback) where TWindow : RadWindow
        {
            TWindow NewWindow = Activator.CreateInstance<TWindow>();
            NewWindow.Owner = LayoutRootGrid.GetParentWindow();
            NewWindow.WindowStartupLocation = (NewWindow.Owner == null) ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            OnInitCallback?.Invoke(NewWindow);

            NewWindow.ShowDialog();
            OnCloseCallback?.Invoke(NewWindow, NewWindow.DialogResult);
        }

        #endregion
    }
}
