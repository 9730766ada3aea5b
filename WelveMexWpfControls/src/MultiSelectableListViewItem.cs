using System.Windows.Controls;
using System.Windows.Input;

namespace WelveMex.Wpf.Controls;

/// <summary>
/// <see cref="MultiSelectableListView"/>の項目コンテナです。<br/>
/// A plain press on an item that is already selected keeps the whole selection, so a drag can
/// carry every selected item; the selection narrows to this item only when the button is released
/// without a drag.
/// </summary>
public class MultiSelectableListViewItem : ListViewItem
{
	private bool isSelectionDeferred;

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		if (!e.Handled && this.IsSelected && e.ClickCount == 1 && Keyboard.Modifiers == ModifierKeys.None)
		{
			this.isSelectionDeferred = true;
			this.Focus();
			e.Handled = true;
			return;
		}

		this.isSelectionDeferred = false;
		base.OnMouseLeftButtonDown(e);
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		if (this.isSelectionDeferred)
		{
			this.isSelectionDeferred = false;
			// The selection the press skipped is done now, as a plain click on this item.
			base.OnMouseLeftButtonDown(e);
		}

		base.OnMouseLeftButtonUp(e);
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		// A drag leaves the item, so the pending narrowing is dropped.
		this.isSelectionDeferred = false;
		base.OnMouseLeave(e);
	}
}
