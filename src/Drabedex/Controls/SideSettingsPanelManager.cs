/*
 * Places a side panel in a layout grid, to the right of a splitter, and shows or hides it by
 * rebuilding or clearing the grid's columns. The panel is created once from a type. The splitter
 * and panel are added to the grid only on the first Show(true). When the panel is hidden, its
 * pixel width is remembered for the next show, its settings are saved, and PanelClosed is raised.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ValvoVia;

namespace Drabedex.Controls
{
	public class IChSideSettingsPanelManager
	{
		private Grid m_GRID_LayoutRoot;
		private GridSplitter m_CTRL_GridSplitter;
		private FrameworkElement m_CTRL_SidePanel;

		private readonly double m_dDefaultPanelWidth;
		private readonly double m_dMinPanelWidth;

		private double m_dLastSettingsPanelWidth;

		private Thickness m_THKNSS_GridSplitterMargin = new(0);

		public event EventHandler PanelClosed;

		/// <summary>
		/// Forwards to the panel, so binding goes straight to the created control.
		/// </summary>
		public object DataContext { get => m_CTRL_SidePanel.DataContext; set => m_CTRL_SidePanel.DataContext = value; }
		/// <summary>
		/// Kept in a field so a margin set before the first show is applied when the splitter is
		/// created.
		/// </summary>
		public Thickness GridSplitterMargin { get => m_THKNSS_GridSplitterMargin; set { m_THKNSS_GridSplitterMargin = value; if (m_CTRL_GridSplitter != null) { m_CTRL_GridSplitter.Margin = m_THKNSS_GridSplitterMargin; } } }
		public FrameworkElement SidePanel => m_CTRL_SidePanel;

		public IChSideSettingsPanelManager(Grid LayoutRootGrid, Type typeSidePanel, double dDefaultPanelWidth = 380, double dMinPanelWidth = 100)
		{
			// The type needs a parameterless constructor and must derive from FrameworkElement, or
			// this line throws.
			FrameworkElement CTRL_SidePanel = (FrameworkElement)Activator.CreateInstance(typeSidePanel);
			ArgumentNullException.ThrowIfNull(CTRL_SidePanel);

			if (CTRL_SidePanel is IIChSideSettingsPanel SideSettingsPanel)
			{
				SideSettingsPanel.CloseRequested += SideSettingsPanel_CloseRequested;
			}

			CTRL_SidePanel.SizeChanged += SidePanel_SizeChanged;

			m_CTRL_SidePanel = CTRL_SidePanel;
			m_GRID_LayoutRoot = LayoutRootGrid;
			m_dDefaultPanelWidth = dDefaultPanelWidth;
			m_dMinPanelWidth = dMinPanelWidth;
			m_dLastSettingsPanelWidth = m_dDefaultPanelWidth;
		}

		public bool Show(bool bShow)
		{
			if (bShow)
			{
				// The splitter doubles as the marker that both children are already in the grid,
				// so later shows do not add them again.
				if (m_CTRL_GridSplitter == null)
				{
					// Spans every row, and at least one when the grid defines no rows.
					int iRowCount = Math.Max(1, m_GRID_LayoutRoot.RowDefinitions.Count);

					m_CTRL_GridSplitter = new GridSplitter()
					{
						Style = App.SharedResources.SimpleVerticalGridSplitterStyle,
						Margin = m_THKNSS_GridSplitterMargin,
						Visibility = Visibility.Collapsed
					};
					Grid.SetColumn(m_CTRL_GridSplitter, 1);
					Grid.SetRowSpan(m_CTRL_GridSplitter, iRowCount);
					m_GRID_LayoutRoot.Children.Add(m_CTRL_GridSplitter);

					Grid.SetColumn(m_CTRL_SidePanel, 2);
					Grid.SetRowSpan(m_CTRL_SidePanel, iRowCount);
					m_GRID_LayoutRoot.Children.Add(m_CTRL_SidePanel);
				}

				// Columns exist only while the panel is shown, because hiding clears them.
				if (m_GRID_LayoutRoot.ColumnDefinitions.Count == 0)
				{
					m_GRID_LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition() {
						Width = new GridLength(1, GridUnitType.Star),
						MinWidth = 120
					});

					m_GRID_LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

					// Keeps 120 pixels for the main column; with a remembered 380, a minimum of
					// 100 and a grid 400 wide, the width is Min(380, Max(280, 100)) = 280.
					m_GRID_LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition() {
						Width = new GridLength(Math.Min(
								m_dLastSettingsPanelWidth,
								Math.Max(m_GRID_LayoutRoot.ActualWidth - 120, m_dMinPanelWidth)
							)),
						MinWidth = m_dMinPanelWidth
					});
				}

				m_CTRL_GridSplitter.Visibility = Visibility.Visible;
				m_CTRL_SidePanel.Visibility = Visibility.Visible;

				return true;
			}
			else
			{
				if (m_GRID_LayoutRoot.ColumnDefinitions.Count > 2)
				{
					// Only a pixel width is remembered; star or auto widths leave the previous
					// value in place.
					if (m_GRID_LayoutRoot.ColumnDefinitions[2].Width.IsAbsolute)
					{
						m_dLastSettingsPanelWidth = m_GRID_LayoutRoot.ColumnDefinitions[2].Width.Value;
					}
				}
				// With no column definitions, the grid collapses to one column, so the main
				// content fills it again.
				m_GRID_LayoutRoot.ColumnDefinitions.Clear();

				if (m_CTRL_GridSplitter != null)
				{
					m_CTRL_GridSplitter.Visibility = Visibility.Collapsed;
				}

				// Saving and the event happen only on a visible-to-hidden change, so repeated
				// hides do not save or notify twice.
				if (m_CTRL_SidePanel.Visibility == Visibility.Visible)
				{
					(m_CTRL_SidePanel as IIChSideSettingsPanel)?.SaveSettings(true);

					m_CTRL_SidePanel.Visibility = Visibility.Collapsed;

					if (PanelClosed != null)
					{
						UIHelper.SafeEventHandlerCall(PanelClosed, this, null);
					}
				}

				return false;
			}
		}

		private void SidePanel_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UIHelper.AutoAdjustLastGridColumnWidth(m_GRID_LayoutRoot);
		}

		private void SideSettingsPanel_CloseRequested(object sender, EventArgs e)
		{
			_ = Show(false);
		}

		/// <summary>
		/// Saves only while the panel is visible, matching what a hide would save.
		/// </summary>
		public void SaveSettingsIfChanged()
		{
			if (m_CTRL_SidePanel.Visibility == Visibility.Visible)
			{
				(m_CTRL_SidePanel as IIChSideSettingsPanel)?.SaveSettings(true);
			}
		}
	}
}
