// Stand-in for Telerik UI for WPF: RadPropertyGrid shows its PropertyDefinitions (optionally grouped) as
// label/editor rows; each editor comes from the definition's template, the grid's template selector or,
// failing both, a check box (a bool property) or a text box bound to the definition's binding on the grid's Item.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Telerik.Windows.Controls.Data.PropertyGrid;

namespace Telerik.Windows.Controls
{
	[TemplatePart(Name = "PART_FieldsPanel", Type = typeof(Panel))]
	public class RadPropertyGrid : Control
	{
		static RadPropertyGrid()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadPropertyGrid), new FrameworkPropertyMetadata(typeof(RadPropertyGrid)));
		}

		private Panel m_FieldsPanel;
		private bool m_bRebuildPending;

		public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(nameof(Item), typeof(object), typeof(RadPropertyGrid),
			new PropertyMetadata(null, (d, e) => ((RadPropertyGrid)d).ScheduleRebuild()));
		public static readonly DependencyProperty IsGroupedProperty = DependencyProperty.Register(nameof(IsGrouped), typeof(bool), typeof(RadPropertyGrid),
			new PropertyMetadata(false, (d, e) => ((RadPropertyGrid)d).ScheduleRebuild()));
		public static readonly DependencyProperty EditorTemplateSelectorProperty = DependencyProperty.Register(nameof(EditorTemplateSelector), typeof(DataTemplateSelector), typeof(RadPropertyGrid),
			new PropertyMetadata(null, (d, e) => ((RadPropertyGrid)d).ScheduleRebuild()));

		public RadPropertyGrid()
		{
			PropertyDefinitions.CollectionChanged += (s, e) => ScheduleRebuild();
		}

		public object Item { get => GetValue(ItemProperty); set => SetValue(ItemProperty, value); }
		public bool IsGrouped { get => (bool)GetValue(IsGroupedProperty); set => SetValue(IsGroupedProperty, value); }
		public DataTemplateSelector EditorTemplateSelector { get => (DataTemplateSelector)GetValue(EditorTemplateSelectorProperty); set => SetValue(EditorTemplateSelectorProperty, value); }
		public PropertyDefinitionCollection PropertyDefinitions { get; } = new PropertyDefinitionCollection();

		// Only definitions the program adds are shown; these switches are kept for its markup.
		public bool AutoGeneratePropertyDefinitions { get; set; } = true;
		public bool AutoGenerateBindingPaths { get; set; } = true;
		/// <summary>
		/// These two are only stored: this stub draws no search box and no sort or group buttons,
		/// whereas Telerik's grid shows or hides those parts according to these values.
		/// </summary>
		public Visibility SearchBoxVisibility { get; set; }
		public Visibility SortAndGroupButtonsVisibility { get; set; }

		public event EventHandler<FieldEventArgs> FieldLoaded;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			m_FieldsPanel = GetTemplateChild("PART_FieldsPanel") as Panel;
			Rebuild();
		}

		private void ScheduleRebuild()
		{
			if (m_bRebuildPending)
				return;
			m_bRebuildPending = true;
			Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(Rebuild));
		}

		/// <summary>Builds one row (label and field) per definition, under a group header when grouped.</summary>
		private void Rebuild()
		{
			m_bRebuildPending = false;
			if (m_FieldsPanel == null)
				return;
			m_FieldsPanel.Children.Clear();

			var groups = IsGrouped
				? PropertyDefinitions.GroupBy(d => d.GroupName ?? string.Empty)
				: PropertyDefinitions.GroupBy(d => string.Empty);
			foreach (var group in groups)
			{
				Panel rows = m_FieldsPanel;
				if (IsGrouped)
				{
					rows = new StackPanel();
					m_FieldsPanel.Children.Add(new Expander { Header = group.Key, IsExpanded = true, Content = rows });
				}
				foreach (PropertyDefinition def in group.OrderBy(d => d.OrderIndex))
					rows.Children.Add(CreateRow(def));
			}
		}

		private FrameworkElement CreateRow(PropertyDefinition def)
		{
			Grid row = new Grid { Margin = new Thickness(2), DataContext = def };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
			row.SetBinding(VisibilityProperty, new Binding(nameof(PropertyDefinition.Visibility)) { Source = def });

			TextBlock label = new TextBlock { Text = def.DisplayName, ToolTip = def.Description, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
			if (def.LabelStyle != null && (def.LabelStyle.TargetType == null || def.LabelStyle.TargetType.IsAssignableFrom(typeof(TextBlock))))
				label.Style = def.LabelStyle;
			row.Children.Add(label);

			PropertyGridField field = new PropertyGridField(this, def);
			field.SetBinding(IsEnabledProperty, new Binding(nameof(PropertyDefinition.IsReadOnly)) { Source = def, Converter = InvertBooleanConverter.Instance });
			Grid.SetColumn(field, 1);
			row.Children.Add(field);

			DataTemplate template = def.EditorTemplate ?? EditorTemplateSelector?.SelectTemplate(def, field);
			FrameworkElement editor = template?.LoadContent() as FrameworkElement;
			if (editor == null && def.Binding != null)
			{
				// Any type other than bool, such as an enum or a date, gets a plain text box here;
				// Telerik's grid picks a matching editor for such types, such as a combo box for
				// an enum.
				bool bIsBool = GetPathType(Item, def.AutoGeneratedPath) == typeof(bool);
				editor = bIsBool ? new CheckBox { VerticalAlignment = VerticalAlignment.Center } : new TextBox();
				editor.SetBinding(bIsBool ? CheckBox.IsCheckedProperty : TextBox.TextProperty, PropertyGridField.CloneBinding(def.Binding, Item));
			}
			if (editor != null)
				editor.DataContext = Item;
			field.Content = editor;

			field.Loaded += Field_Loaded;
			return row;
		}

		/// <summary>The type of the property at a dotted path from the item (null where a step is no public property).</summary>
		private static Type GetPathType(object item, string strPath)
		{
			Type type = item?.GetType();
			foreach (string strName in (strPath ?? string.Empty).Split('.'))
				type = type?.GetProperty(strName)?.PropertyType;
			return type;
		}

		private void Field_Loaded(object sender, RoutedEventArgs e)
		{
			PropertyGridField field = (PropertyGridField)sender;
			field.Loaded -= Field_Loaded;
			FieldLoaded?.Invoke(this, new FieldEventArgs(field));
		}

		private sealed class InvertBooleanConverter : IValueConverter
		{
			public static readonly InvertBooleanConverter Instance = new InvertBooleanConverter();
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is bool b && b);
		}
	}
}

namespace Telerik.Windows.Controls.Data.PropertyGrid
{
	public class PropertyDefinitionCollection : System.Collections.ObjectModel.ObservableCollection<PropertyDefinition> { }

	/// <summary>One row of a property grid: its label, group, binding and editor template.</summary>
	public class PropertyDefinition : DependencyObject
	{
		public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register(nameof(Visibility), typeof(Visibility), typeof(PropertyDefinition),
			new PropertyMetadata(Visibility.Visible));
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(PropertyDefinition),
			new PropertyMetadata(false));

		public Visibility Visibility { get => (Visibility)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

		public string DisplayName { get; set; }
		public string GroupName { get; set; }
		public string Description { get; set; }
		public int OrderIndex { get; set; }
		public Binding Binding { get; set; }
		public Style LabelStyle { get; set; }
		public DataTemplate EditorTemplate { get; set; }

		/// <summary>The path of <see cref="Binding"/>.</summary>
		public string AutoGeneratedPath => Binding?.Path?.Path;
	}

	/// <summary>The content control that holds the editor of one property definition.</summary>
	public class PropertyGridField : ContentControl
	{
		public PropertyGridField(RadPropertyGrid ParentPropertyGrid, PropertyDefinition propertyDefinition)
		{
			PropertyGrid = ParentPropertyGrid;
			PropertyDefinition = propertyDefinition;
			DataContext = propertyDefinition;
			Focusable = false;
			HorizontalContentAlignment = HorizontalAlignment.Stretch;
		}

		public RadPropertyGrid PropertyGrid { get; }
		public PropertyDefinition PropertyDefinition { get; }
		public object Item => PropertyGrid?.Item;

		/// <summary>A copy of the definition's binding with the grid's item as its source.</summary>
		public static Binding CloneBinding(Binding binding, object source) => new Binding
		{
			Path = binding.Path,
			Mode = binding.Mode,
			Converter = binding.Converter,
			ConverterParameter = binding.ConverterParameter,
			StringFormat = binding.StringFormat,
			UpdateSourceTrigger = binding.UpdateSourceTrigger,
			Source = source,
		};
	}

	public class FieldEventArgs : EventArgs
	{
		public FieldEventArgs(PropertyGridField field) { Field = field; }
		public PropertyGridField Field { get; }
	}
}
