using System.Windows.Controls;

namespace WelveMex.Wpf.Controls;

/// <summary>
/// Grid whose row and column counts can be set as numbers; setting a count adds or removes
/// definitions at the end until there are exactly that many.
/// </summary>
public class ExpandableGrid : Grid
{
	/// <summary>
	/// 行数を取得または設定します。
	/// </summary>
	public virtual int RowCount
	{
		get => this.RowDefinitions.Count;
		set
		{
			while (this.RowDefinitions.Count < value)
				this.RowDefinitions.Add(new RowDefinition());
			while (this.RowDefinitions.Count > value && this.RowDefinitions.Count > 0)
				this.RowDefinitions.RemoveAt(this.RowDefinitions.Count - 1);
		}
	}

	/// <summary>
	/// 列数を取得または設定します。
	/// </summary>
	public virtual int ColumnCount
	{
		get => this.ColumnDefinitions.Count;
		set
		{
			while (this.ColumnDefinitions.Count < value)
				this.ColumnDefinitions.Add(new ColumnDefinition());
			while (this.ColumnDefinitions.Count > value && this.ColumnDefinitions.Count > 0)
				this.ColumnDefinitions.RemoveAt(this.ColumnDefinitions.Count - 1);
		}
	}
}
