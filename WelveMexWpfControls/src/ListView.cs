/*
 * Extends the standard list view with an optional scroll to each newly selected item, a reference
 * to its inner scroll viewer, and a way to keep its default style's resources when the view
 * changes. The constructor captures those resources from the style found under the default style
 * key. OnViewChanged merges them into whatever style that key finds after the view is replaced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelveMex.Wpf.Controls;

/// <summary>
/// その時点に選択された項目におけるスクロールが可能です。
/// </summary>
public class ListView : System.Windows.Controls.ListView
{
	public static readonly DependencyProperty InnerScrollViewerProperty =
			DependencyProperty.Register(nameof(InnerScrollViewer), typeof(ScrollViewer), typeof(ListView),
				new FrameworkPropertyMetadata(null));

	public static readonly DependencyProperty IsScrollToSelectionItemProperty =
		DependencyProperty.Register(nameof(IsScrollToSelectionItem), typeof(bool), typeof(ListView),
			new FrameworkPropertyMetadata(false, (sender, e) =>
			{
				if (sender is ListView self)
				{
					// Detaching for the old value and attaching for the new one keeps at most one
					// subscription, however often the flag is set.
					if ((bool)e.OldValue == true)
						self.SelectionChanged -= self.ScroolToSelectionItemEvent;
					if ((bool)e.NewValue == true)
						self.SelectionChanged += self.ScroolToSelectionItemEvent;
				}
			}));

	static ListView()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(ListView),
				new FrameworkPropertyMetadata(typeof(ListView)));
		ViewProperty.OverrideMetadata(typeof(ListView), new PropertyMetadata(OnViewChanged));
	}

	public ListView()
	{
		// FindResource throws when nothing has the key, so a style must be findable under this
		// control's default style key.
		var style = (Style?)Application.Current.FindResource(this.GetValue(DefaultStyleKeyProperty));
		this.OriginalResourceDictionary = style?.Resources ?? new ResourceDictionary();
	}

	public ScrollViewer InnerScrollViewer
	{
		get => (ScrollViewer)GetValue(InnerScrollViewerProperty);
		set => SetValue(InnerScrollViewerProperty, value);
	}

	public bool IsScrollToSelectionItem
	{
		get => (bool)GetValue(IsScrollToSelectionItemProperty);
		set => SetValue(IsScrollToSelectionItemProperty, value);
	}

	private ResourceDictionary OriginalResourceDictionary
	{
		get;
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// Holds the first ScrollViewer found below the control in its visual tree, or null if
		// there is none.
		this.InnerScrollViewer = GetAnyChild<ScrollViewer>(this)!;
	}

	private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is ListView listView)
		{
			// 親テンプレートでのClassが再設定されてしまうので手動で再付加
			var style = Application.Current.FindResource(listView.GetValue(DefaultStyleKeyProperty)) as Style;
			// The view's style gets the original resources merged once. Without a view the style is
			// this control's own, whose resources they are, so nothing is merged into itself.
			if (style?.Resources.MergedDictionaries.Contains(listView.OriginalResourceDictionary) == false
				&& style.Resources != listView.OriginalResourceDictionary)
				style.Resources.MergedDictionaries.Add(listView.OriginalResourceDictionary);
		}
	}

	private void ScroolToSelectionItemEvent(object sender, SelectionChangedEventArgs e)
	{
		// When several items are selected at once, only the first added one is scrolled to.
		if (e.AddedItems.Count > 0)
			this.ScrollIntoView(e.AddedItems[0]);
	}

	#region 内部処理

	/// <summary>
	/// 指定オブジェクト以下のオブジェクトから指定した型のオブジェクトを再帰的に取得し返却する。
	/// </summary>
	public static T? GetAnyChild<T>(DependencyObject parent)
		where T : DependencyObject
	{
		if (parent == null)
			return null;

		// All children of a popped element are tested before any of them is searched. Unmatched
		// children are pushed and searched later, last pushed first. The starting element itself
		// is never returned, and null comes back when nothing matches.
		Stack<DependencyObject> stack = new Stack<DependencyObject>();
		stack.Push(parent);

		while (stack.Any())
		{
			parent = stack.Pop();

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is T typedChild)
				{
					return typedChild;
				}
				else
				{
					stack.Push(child);
				}
			}
		}
		return null;
	}

	#endregion
}
