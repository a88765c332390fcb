using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace Drabedex.DockPanes;


public class ChDockPaneExtraProperties
{

    /// <summary>
    /// Identifies the AccentForeground XAML attached property.
    /// </summary>
    public static readonly DependencyProperty AccentForegroundProperty =
        DependencyProperty.RegisterAttached(
            "AccentForeground",
            typeof(Brush),
            typeof(ChDockPaneExtraProperties),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Sets the AccentForeground for a specified element.
    /// </summary>
    /// <param name="element">The element to which the attached property is written.</param>
    /// <param name="value">The needed Foreground.</param>
    public static void SetAccentForeground(DependencyObject element, Brush value)
    {
        element.SetValue(AccentForegroundProperty, value);
    }

    /// <summary>
    /// Gets the value of the AccentForeground for a specified element.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The Foreground for the specified element.</returns>
    public static Brush GetAccentForeground(DependencyObject element)
    {
        return (Brush)element.GetValue(AccentForegroundProperty);
    }

    /// <summary>
    /// Identifies the AccentBackground XAML attached property.
    /// </summary>
    public static readonly DependencyProperty AccentBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "AccentBackground",
            typeof(Brush),
            typeof(ChDockPaneExtraProperties),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Sets the AccentBackground for a specified element.
    /// </summary>
    /// <param name="element">The element to which the attached property is written.</param>
    /// <param name="value">The needed Background.</param>
    public static void SetAccentBackground(DependencyObject element, Brush value)
    {
        element.SetValue(AccentBackgroundProperty, value);
    }

    /// <summary>
    /// Gets the value of the AccentBackground for a specified element.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The Background for the specified element.</returns>
    public static Brush GetAccentBackground(DependencyObject element)
    {
        return (Brush)element.GetValue(AccentBackgroundProperty);
    }
    public static readonly DependencyProperty IconTextProperty =

                DependencyProperty.RegisterAttached("IconText", typeof(string), typeof(ChDockPaneExtraProperties), new FrameworkPropertyMetadata("\xE713"));
    // Using a DependencyProperty as the backing store for IconText.This enables animation, styling, binding, etc...




    /// <summary>
    /// Sets the value of the IconText property for a specified element.
    /// </summary>
    /// <param name="element">The element to which the value is set.</param>
    /// <param name="value">The value to set.</param>
    public static void SetIconText(DependencyObject element, string value)
    {
        element.SetValue(IconTextProperty, value);
    }
    /// <summary>
    /// Gets the value of the IconText property for a specified element.
    /// </summary>
    /// <param name="element">The element from which the value is obtained.</param>
    /// <returns>The obtained value.</returns>
    public static string GetIconText(DependencyObject element)
    {
        return (string)element.GetValue(IconTextProperty);
    }


    public static void SetAccentBrush(RadPane pane, Brush? Foreground = null, Brush? Background = null)
    {
        SetAccentForeground(pane, Foreground ?? App.SharedResources.AccentControlForegroundBrush);
        SetAccentBackground(pane, Background ?? App.SharedResources.AccentSelectedBrush);
    }

    public static void InitIconText(RadPane? pane)
    {
        string? iconText = "\xE713";
        switch (pane?.Content?.GetType().Name)
        {
            case "TerminalPane":
                (pane.Content as TerminalPane)!.SetPaneAccent(pane);
                return;
            case "AddressBookPane":
                iconText = "\xe838"; break;
            case "LineSenderPane":
                iconText = "\xf0b5"; break;
            case "WatchbirdPane":
                iconText = "\xe890"; break;
        }
        SetIconText(pane, iconText);
        SetAccentBrush(pane);
    }
    public static void SetAutoUpdateIconText(FrameworkElement DockPaneContent)
    {
        DockPaneContent.Loaded += OnDockPaneContentLoaded;
    }
    private static void OnDockPaneContentLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement DockPaneContent)
        {
            var parentPane = DockingLogicalTreeHelper.GetParentPane(DockPaneContent);
            if (parentPane is not null)
            {
                InitIconText(parentPane);
            }
        }
    }
}
