/*
 * Keeps the list of terminal panes and which one was last active, and offers the active pane's tab
 * header as a title for binding. Panes add themselves when created and remove themselves when
 * their dock pane closes. Keyboard focus in a pane makes it the active one. A title change is
 * passed on as a property notification when it is the active pane's, and as an event for any pane.
 */
using ValvoVia;
using System;
using System.Collections.Generic;
using Telerik.Windows.Controls;

namespace Drabedex.DockPanes
{
    /// <summary>
    /// The terminal panes of the program, and which of them is active.
    /// </summary>
    public class IChTerminalPaneCollection : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Kept in insertion order; Add skips a pane already present, so each pane appears once.
        /// </summary>
        private readonly List<TerminalPane> m_LIST_Panes = new List<TerminalPane>();
        private TerminalPane m_ActivePane;

        public IReadOnlyList<TerminalPane> Panes => m_LIST_Panes;

        public TerminalPane ActivePane
        {
            get => m_ActivePane;
            private set => SetValue(ref m_ActivePane, value);
        }

        /// <summary>
        /// Empty when no pane is active, when the pane is not hosted in a RadPane, or when the
        /// header is not a string.
        /// </summary>
        public string ActivePaneTitle => (m_ActivePane?.GetParentPane() as RadPane)?.Header as string ?? string.Empty;

        /// <summary>Raised when the title of any of the panes changes.</summary>
        public event EventHandler PaneTitleChanged;

        public void Add(TerminalPane Pane)
        {
            if (!m_LIST_Panes.Contains(Pane))
                m_LIST_Panes.Add(Pane);
        }

        public void Remove(TerminalPane Pane)
        {
            m_LIST_Panes.Remove(Pane);
            // Clearing the reference keeps a closed pane from remaining the source of the active
            // title.
            if (ReferenceEquals(m_ActivePane, Pane))
                ActivePane = null;
        }

        public void UpdateActivePane(TerminalPane Pane)
        {
            ActivePane = Pane;
            // Raised explicitly because the title is derived from the pane's header rather than
            // stored, so it must refresh even when the same pane becomes active again.
            NotifyPropertyChanged(nameof(ActivePaneTitle));
        }

        public void NotifyPaneTitleChanged(TerminalPane Pane)
        {
            if (ReferenceEquals(m_ActivePane, Pane))
                NotifyPropertyChanged(nameof(ActivePaneTitle));
            PaneTitleChanged?.Invoke(Pane, EventArgs.Empty);
        }

        public void Clear()
        {
            m_LIST_Panes.Clear();
            ActivePane = null;
        }
    }
}
