using System.Collections;
using System.ComponentModel;
using System.Windows.Data;

namespace WelveMex.Wpf.Framework.Extensions;

public static class CollectionViewExtensions
{
    /// <summary>
    /// コレクションの既定のビューを取得します。
    /// </summary>
    public static ICollectionView GetDefaultView(this IEnumerable source)
    {
        // Each source has one shared default view, so sorting or filtering it affects every
        // binding to that source.
        return CollectionViewSource.GetDefaultView(source);
    }
}
