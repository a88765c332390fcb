// Stand-in for ICSharpCode.AvalonEdit: the assembly keeps the default templates in Themes/Generic.xaml.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
