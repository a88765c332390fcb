using System.Windows.Controls;

namespace ValvoVia.Controls
{
	// The list view of the manager panes, whose items are picked (checked) for their commands.
	public class ChCheckableListView : ListView
	{
	}
}
