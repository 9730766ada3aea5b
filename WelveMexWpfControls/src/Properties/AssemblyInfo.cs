using System.Windows;

// Styles keyed by a control type are found in Themes/Generic.xaml of this assembly, both as the
// default style and by Application.FindResource(type), which falls back to the theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
