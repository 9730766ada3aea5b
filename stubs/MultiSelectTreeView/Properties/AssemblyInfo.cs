// Stand-in for MultiSelectTreeView's theme declaration, written for this project from its callers.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
