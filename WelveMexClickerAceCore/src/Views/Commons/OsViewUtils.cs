using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Core.Views.Commons
{
    /// <summary>
    /// Visual tree lookups.
    /// </summary>
    public static class OsViewUtils
    {
        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        public static T GetParent<T>(this DependencyObject child)
            where T : DependencyObject
        {
            // The search starts at the parent, so the child itself never matches. A null child
            // gives null.
            for (var parent = child == null ? null : VisualTreeHelper.GetParent(child); parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is T target)
                    return target;
            }
            return null;
        }

        /// <summary>
        /// Every visual descendant of type T.
        /// </summary>
        public static IEnumerable<T> GetChildren<T>(this DependencyObject parent)
            where T : DependencyObject
        {
            if (parent == null)
                yield break;

            // Breadth-first, so nearer descendants come first. A match is still queued, so matches
            // nested inside it are returned too. The tree is read lazily, as the result is
            // enumerated.
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(parent);
            while (queue.Any())
            {
                var current = queue.Dequeue();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (child is T target)
                        yield return target;
                    queue.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// 指定オブジェクト以下のオブジェクトから指定した型のオブジェクトを再帰的に取得し返却する。
        /// </summary>
        public static T GetAnyChild<T>(this DependencyObject parent)
            where T : DependencyObject
            => WelveMex.Wpf.Controls.ListView.GetAnyChild<T>(parent);
    }
}
