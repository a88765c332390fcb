using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace ValvoVia.Controls
{
	// A list of notes, each shown after a bullet (its style is in Themes/Generic.xaml).
	public class ChBulletPointItems : ItemsControl
	{
		static ChBulletPointItems()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ChBulletPointItems), new FrameworkPropertyMetadata(typeof(ChBulletPointItems)));
		}

		// Adds the notes to the bullet list inside the parent (one is created at the end of a parent panel that has none).
		public static void Append(DependencyObject Parent, params string[] ARR_strItems)
		{
			// The existing list is the parent itself or its first descendant of that type.
			ChBulletPointItems BulletPointItems = Parent as ChBulletPointItems ?? Parent.FindChildByType<ChBulletPointItems>();
			if (BulletPointItems == null)
			{
				if (Parent is not Panel ParentPanel)
					return;
				BulletPointItems = new ChBulletPointItems();
				if (ParentPanel is Grid ParentGrid)
				{
					// Without definitions, the present children sit in one implicit row. Making it
					// explicit lets the list go in a row below it.
					if (ParentGrid.RowDefinitions.Count == 0)
						ParentGrid.RowDefinitions.Add(new RowDefinition());		// the implicit row of the present children
					// The new row's index is the count before it is added: with 2 rows, row 2.
					Grid.SetRow(BulletPointItems, ParentGrid.RowDefinitions.Count);
					ParentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				}
				ParentPanel.Children.Add(BulletPointItems);
			}

			List<object> LIST_Items = BulletPointItems.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
			LIST_Items.AddRange(ARR_strItems);
			// A new list is assigned so the control shows the added items. The earlier items are
			// kept.
			BulletPointItems.ItemsSource = LIST_Items;
		}
	}
}
