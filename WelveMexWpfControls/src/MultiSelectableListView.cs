/*
 * A list view that keeps a bound list in step with its selection: on each change it removes the
 * deselected items from BindableSelectedItems, then adds the newly selected ones. The property
 * binds two-way by default.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.Wpf.Controls;

public class MultiSelectableListView : ListView
{
	public static readonly DependencyProperty BindableSelectedItemsProperty =
			DependencyProperty.Register(nameof(BindableSelectedItems), typeof(IList), typeof(MultiSelectableListView),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

	static MultiSelectableListView()
		=> DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiSelectableListView),
			new FrameworkPropertyMetadata(typeof(MultiSelectableListView)));

	public MultiSelectableListView() => this.SelectionChanged += MultiSelectableListView_SelectionChanged;

	public IList? BindableSelectedItems
	{
		get => (IList?)GetValue(BindableSelectedItemsProperty);
		set => SetValue(BindableSelectedItemsProperty, value);
	}

	private void MultiSelectableListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Items selected before a list was assigned are not copied into it; only later changes are
		// mirrored.
		if (this.BindableSelectedItems != null)
		{
			foreach (var item in e.RemovedItems)
				BindableSelectedItems.Remove(item);

			foreach (var item in e.AddedItems)
				BindableSelectedItems.Add(item);
		}
	}

	/// <summary>
	/// マルチセレクト用のListViewItemオブジェクトを提供します。
	/// </summary>
	protected override DependencyObject GetContainerForItemOverride()
		=> new MultiSelectableListViewItem();
}
