// Stand-in for Telerik UI for WPF: routed event args, the visual-tree helper extensions
// (ParentOfType, ChildrenOfType, FindChildByType), converters, the animation switch,
// AutoBindBehavior and the window-effect hooks that the program calls.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Telerik.Windows
{
	public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

	public class RadRoutedEventArgs : RoutedEventArgs
	{
		public RadRoutedEventArgs() { }
		public RadRoutedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }
		public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
	}
}

namespace Telerik.Windows.Controls
{
	public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
	{
		public RadSelectionChangedEventArgs(RoutedEvent routedEvent, System.Collections.IList removedItems, System.Collections.IList addedItems)
			: base(routedEvent, removedItems, addedItems) { }
	}

	public static class ParentOfTypeExtensions
	{
		internal static DependencyObject GetParent(DependencyObject element)
		{
			if (element is Visual || element is Visual3D)
			{
				DependencyObject parent = VisualTreeHelper.GetParent(element);
				if (parent != null)
					return parent;
			}
			return LogicalTreeHelper.GetParent(element);
		}

		public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
		{
			for (DependencyObject parent = (element == null ? null : GetParent(element)); parent != null; parent = GetParent(parent))
			{
				if (parent is T found)
					return found;
			}
			return null;
		}

		public static T GetVisualParent<T>(this DependencyObject element) where T : DependencyObject => ParentOfType<T>(element);
	}

	public static class ChildrenOfTypeExtensions
	{
		public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
		{
			if (element == null)
				yield break;

			// Breadth first, so that the nearest match comes first.
			Queue<DependencyObject> queue = new Queue<DependencyObject>();
			queue.Enqueue(element);
			while (queue.Count > 0)
			{
				DependencyObject current = queue.Dequeue();
				if (!(current is Visual || current is Visual3D))
					continue;
				if (current is FrameworkElement fe)
					fe.ApplyTemplate();
				int iCount = VisualTreeHelper.GetChildrenCount(current);
				for (int i = 0; i < iCount; i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(current, i);
					if (child is T found)
						yield return found;
					queue.Enqueue(child);
				}
			}
		}

		public static T FindChildByType<T>(this DependencyObject element) where T : DependencyObject
			=> ChildrenOfType<T>(element).FirstOrDefault();
	}

	public class BooleanToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			=> (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			=> (value is Visibility v && v == Visibility.Visible);
	}

	/// <summary>
	/// When the element is loaded, binds the named property of the element to the binding of the
	/// property-grid field that hosts it (see <see cref="Data.PropertyGrid.PropertyDefinition.Binding"/>).
	/// </summary>
	public static class AutoBindBehavior
	{
		public static readonly DependencyProperty UpdateBindingOnElementLoadedProperty =
			DependencyProperty.RegisterAttached("UpdateBindingOnElementLoaded", typeof(string), typeof(AutoBindBehavior),
				new PropertyMetadata(null, OnUpdateBindingOnElementLoadedChanged));

		public static string GetUpdateBindingOnElementLoaded(DependencyObject obj) => (string)obj.GetValue(UpdateBindingOnElementLoadedProperty);
		public static void SetUpdateBindingOnElementLoaded(DependencyObject obj, string value) => obj.SetValue(UpdateBindingOnElementLoadedProperty, value);

		private static void OnUpdateBindingOnElementLoadedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is FrameworkElement element)
			{
				element.Loaded -= Element_Loaded;
				if (e.NewValue != null)
					element.Loaded += Element_Loaded;
			}
		}

		private static void Element_Loaded(object sender, RoutedEventArgs e)
		{
			FrameworkElement element = (FrameworkElement)sender;
			string strProperty = GetUpdateBindingOnElementLoaded(element);
			var field = element.ParentOfType<Data.PropertyGrid.PropertyGridField>();
			if (string.IsNullOrEmpty(strProperty) || field?.PropertyDefinition?.Binding is not Binding binding)
				return;

			DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromName(strProperty, element.GetType(), element.GetType());
			if (dpd == null)
				return;

			BindingOperations.SetBinding(element, dpd.DependencyProperty, Data.PropertyGrid.PropertyGridField.CloneBinding(binding, field.Item));
		}
	}
}

namespace Telerik.Windows.Controls.Animation
{
	public static class AnimationManager
	{
		public static readonly DependencyProperty IsAnimationEnabledProperty =
			DependencyProperty.RegisterAttached("IsAnimationEnabled", typeof(bool), typeof(AnimationManager),
				new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

		/// <summary>
		/// This only stores the flag, and child elements inherit it. Nothing in these stubs reads
		/// it, so it turns nothing off, whereas Telerik controls check it to decide whether to play
		/// their animations.
		/// </summary>
		public static bool GetIsAnimationEnabled(DependencyObject obj) => (bool)obj.GetValue(IsAnimationEnabledProperty);
		public static void SetIsAnimationEnabled(DependencyObject obj, bool value) => obj.SetValue(IsAnimationEnabledProperty, value);
	}
}

namespace Telerik.Windows.Controls.Theming.Helpers
{
	public enum BackdropMaterialType
	{
		None,
		Mica,
		Acrylic,
		Tabbed,
	}

	/// <summary>
	/// Remembers the backdrop material asked for; the stand-in draws no system backdrop.
	/// </summary>
	public static class WindowEffectsHelper
	{
		public static readonly DependencyProperty BackdropMaterialProperty =
			DependencyProperty.RegisterAttached("BackdropMaterial", typeof(BackdropMaterialType), typeof(WindowEffectsHelper),
				new PropertyMetadata(BackdropMaterialType.None));

		public static BackdropMaterialType GetBackdropMaterial(DependencyObject obj) => (BackdropMaterialType)obj.GetValue(BackdropMaterialProperty);
		public static void SetBackdropMaterial(DependencyObject obj, BackdropMaterialType value) => obj.SetValue(BackdropMaterialProperty, value);
	}
}

namespace Telerik.Windows.Diagrams.Core
{
	// The program imports this namespace (for the XAML namespace mapping); nothing in it is called.
	internal static class NamespaceMarker { }
}
