using System.Windows;

namespace Drabedex.Controls;


// Attached properties of the main window (and its pane groups) that its template reads: the merged title bar,
// its sizes and backgrounds.
public class ChWindowExtraProperties
{
    public static readonly DependencyProperty MergeTitleBarProperty = DependencyProperty.RegisterAttached(
        "MergeTitleBar", typeof(bool), typeof(ChWindowExtraProperties), new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty IsTitleBarBackgroundVisibleProperty = DependencyProperty.RegisterAttached(
        "IsTitleBarBackgroundVisible", typeof(bool), typeof(ChWindowExtraProperties), new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty IsSolidColorBackgroundProperty = DependencyProperty.RegisterAttached(
        "IsSolidColorBackground", typeof(bool), typeof(ChWindowExtraProperties), new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty TitleBarHeightProperty = DependencyProperty.RegisterAttached(
        "TitleBarHeight", typeof(double), typeof(ChWindowExtraProperties), new FrameworkPropertyMetadata(0.0));

    public static readonly DependencyProperty HeaderBarWidthProperty = DependencyProperty.RegisterAttached(
        "HeaderBarWidth", typeof(double), typeof(ChWindowExtraProperties), new FrameworkPropertyMetadata(0.0));

    public static readonly DependencyProperty ChromeButtonsBarWidthProperty = DependencyProperty.RegisterAttached(
        "ChromeButtonsBarWidth", typeof(double), typeof(ChWindowExtraProperties), new FrameworkPropertyMetadata(0.0));

    public static bool GetMergeTitleBar(DependencyObject element) => (bool)element.GetValue(MergeTitleBarProperty);
    public static void SetMergeTitleBar(DependencyObject element, bool value) => element.SetValue(MergeTitleBarProperty, value);

    public static bool GetIsTitleBarBackgroundVisible(DependencyObject element) => (bool)element.GetValue(IsTitleBarBackgroundVisibleProperty);
    public static void SetIsTitleBarBackgroundVisible(DependencyObject element, bool value) => element.SetValue(IsTitleBarBackgroundVisibleProperty, value);

    public static bool GetIsSolidColorBackground(DependencyObject element) => (bool)element.GetValue(IsSolidColorBackgroundProperty);
    public static void SetIsSolidColorBackground(DependencyObject element, bool value) => element.SetValue(IsSolidColorBackgroundProperty, value);

    public static double GetTitleBarHeight(DependencyObject element) => (double)element.GetValue(TitleBarHeightProperty);
    public static void SetTitleBarHeight(DependencyObject element, double value) => element.SetValue(TitleBarHeightProperty, value);

    public static double GetHeaderBarWidth(DependencyObject element) => (double)element.GetValue(HeaderBarWidthProperty);
    public static void SetHeaderBarWidth(DependencyObject element, double value) => element.SetValue(HeaderBarWidthProperty, value);

    public static double GetChromeButtonsBarWidth(DependencyObject element) => (double)element.GetValue(ChromeButtonsBarWidthProperty);
    public static void SetChromeButtonsBarWidth(DependencyObject element, double value) => element.SetValue(ChromeButtonsBarWidthProperty, value);
}
