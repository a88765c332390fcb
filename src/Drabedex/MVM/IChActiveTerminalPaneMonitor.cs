using ValvoVia;
using System.ComponentModel;
using System.Windows.Media;
using Drabedex.DockPanes;
using Telerik.Windows.Controls.Docking;

namespace Drabedex
{
    /// <summary>
    /// Observing/managing terminal accent, and selected terminal pane  
    /// </summary>
    internal class IChActiveTerminalPaneMonitor : IChNotifyPropertyChanged
    {
        private IChTerminalPaneCollection m_TerminalPanes;
        private Brush m_BRUSH_DefaultTerminalAccentForeground;
        private Brush m_BRUSH_DefaultTerminalAccentBackground;
        private TerminalPane? m_CTRL_SelectedPane;

        /// <summary>
        /// Gets the title of currently seleced <see cref="TerminalPane"/>
        /// </summary>
        public string TerminalPaneTitle { get => this.GetTerminalPaneTitle(); }

        /// <summary>
        /// Gets the foreground brush of currently seleced <see cref="TerminalPane"/>
        /// </summary>
        public Brush TerminalAccentForegroundBrush { get => this.GetTerminalAccentForegroundBrush(); }

        /// <summary>
        /// Gets the background brush of currently seleced <see cref="TerminalPane"/>
        /// </summary>
        public Brush TerminalAccentBackgroundBrush { get => this.GetTerminalAccentBackgroundBrush(); }

        /// <summary>
        /// Gets whether there is <see cref="TerminalPane"/> activated or not.
        /// </summary>
        public bool HasActivePane { get => m_TerminalPanes.ActivePane != null; }

        /// <summary>
        /// Gets the currently selected <see cref="TerminalPane"/>
        /// </summary>
        public TerminalPane? ActivePane { get => m_TerminalPanes.ActivePane; }

        /// <summary>
        /// Gets the selected <see cref="TerminalPane"/>'s control  
        /// </summary>
        public TerminalPane? SelectedPane { get => m_CTRL_SelectedPane; }

        /// <summary>
        /// Construct new monitor with given <see cref="IChTerminalPaneCollection"/>
        /// </summary>
        /// <param name="TerminalPanes">given <see cref="IChTerminalPaneCollection"/> for monitoring</param>
        public IChActiveTerminalPaneMonitor(IChTerminalPaneCollection TerminalPanes)
        {
            this.m_TerminalPanes = TerminalPanes;
            this.m_BRUSH_DefaultTerminalAccentForeground = App.SharedResources.DisabledForegroundBrush;
            this.m_BRUSH_DefaultTerminalAccentBackground = App.SharedResources.DisabledBackgroundBrush;

            this.m_TerminalPanes.PropertyChanged += TerminalPanes_PropertyChanged;
        }



        // event handling

        private void TerminalPanes_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IChTerminalPaneCollection.ActivePane):
                    NotifyAllProperties();
                    break;
                case nameof(IChTerminalPaneCollection.ActivePaneTitle):
                    NotifyPropertyChanged(nameof(TerminalPaneTitle));
                    break;
            }
        }



        // property getters

        private Brush GetTerminalAccentForegroundBrush()
        {
            return (m_CTRL_SelectedPane ?? App.TerminalPanes.ActivePane)?.AccentForeground
                ?? m_BRUSH_DefaultTerminalAccentForeground;
        }

        private Brush GetTerminalAccentBackgroundBrush()
        {

            return (m_CTRL_SelectedPane ?? App.TerminalPanes.ActivePane)?.AccentBackground
                ?? m_BRUSH_DefaultTerminalAccentBackground;
        }

        private string GetTerminalPaneTitle()
        {
            return DockingLogicalTreeHelper.GetParentPane((m_CTRL_SelectedPane ?? App.TerminalPanes.ActivePane)!)?.Header as string
                ?? "Active terminal not found.";
        }



        // public methods

        /// <summary>
        /// Selects currently active terminal. 
        /// After select, TerminalAccent* will be supplied with selected terminal accents.
        /// </summary>
        /// <returns></returns>
        public bool SelectActiveTerminalPane()
        {
            if (m_CTRL_SelectedPane == null)
            {
                m_CTRL_SelectedPane = m_TerminalPanes.ActivePane;
                return m_CTRL_SelectedPane != null;
            }
            return false;
        }

        /// <summary>
        /// Unselects selected <see cref="TerminalPane"/>
        /// </summary>
        public void UnselectActiveTerminalPane()
        {
            if (m_CTRL_SelectedPane == null)
                return;
            m_CTRL_SelectedPane = null;
            NotifyAllProperties();
        }



        // privates

        private void NotifyAllProperties()
        {
            NotifyPropertyChanged(nameof(HasActivePane));
            NotifyPropertyChanged(nameof(TerminalPaneTitle));
            NotifyPropertyChanged(nameof(TerminalAccentForegroundBrush));
            NotifyPropertyChanged(nameof(TerminalAccentBackgroundBrush));
        }
    }
}
