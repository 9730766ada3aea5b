/*
 * Lets users add and remove tabs in a tab control. Flags, icons and outside commands are exposed
 * as dependency properties, and the AddTab and Remove commands forward to those outside commands.
 * RemovableDataTemplateSelector picks an item template from the CanUserRemoveTab flag of the
 * nearest EditableTabControl above the item's container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Prism.Commands;

namespace WelveMex.Wpf.Controls;

/// <summary>
/// TabItemの追加削除を実行できるようにした<see cref="TabControl"/>です。
/// </summary>
public class EditableTabControl : TabControl
{
	/// <summary>
	/// <see cref="CanUserAddTab"/> プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty CanUserAddTabProperty =
		DependencyProperty.Register(nameof(CanUserAddTab), typeof(bool), typeof(EditableTabControl),
			new FrameworkPropertyMetadata(false));

	/// <summary>
	/// <see cref="AddTabCommand"/> プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty AddTabCommandProperty =
		DependencyProperty.Register(nameof(AddTabCommand), typeof(ICommand), typeof(EditableTabControl),
			new FrameworkPropertyMetadata(null));

	/// <summary>
	/// <see cref="AddTabIcon"/> プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty AddTabIconProperty =
		DependencyProperty.Register(nameof(AddTabIcon), typeof(BitmapImage), typeof(EditableTabControl),
			new FrameworkPropertyMetadata(null));

	/// <summary>
	/// <see cref="CanUserRemoveTab"/> プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty CanUserRemoveTabProperty =
		DependencyProperty.Register(nameof(CanUserRemoveTab), typeof(bool), typeof(EditableTabControl),
			new FrameworkPropertyMetadata(false));

	/// <summary>
	/// <see cref="RemoveTabCommand"/> プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty RemoveTabCommandProperty =
		DependencyProperty.Register(nameof(RemoveTabCommand), typeof(ICommand), typeof(EditableTabControl),
			new FrameworkPropertyMetadata(null));

	/// <summary>
	/// <see cref="RemoveTabIcon"/> プロパティに関連付ける<see cref="DependencyProperty"/>
	/// </summary>
	public static readonly DependencyProperty RemoveTabIconProperty =
		DependencyProperty.Register(nameof(RemoveTabIcon), typeof(BitmapImage), typeof(EditableTabControl),
			new FrameworkPropertyMetadata(null));


	/// <summary>
	/// Points the default style key at this type, so a style keyed by EditableTabControl applies
	/// instead of the base tab control's.
	/// </summary>
	static EditableTabControl()
		=> DefaultStyleKeyProperty.OverrideMetadata(typeof(EditableTabControl), new FrameworkPropertyMetadata(typeof(EditableTabControl)));

	/// <summary>
	/// タブの追加を可能にするフラグを取得または設定します。
	/// </summary>
	public bool CanUserAddTab
	{
		get => (bool)GetValue(CanUserAddTabProperty);
		set => SetValue(CanUserAddTabProperty, value);
	}

	/// <summary>
	/// タブ追加用のコマンドを取得または設定するプロパティ
	/// </summary>
	public ICommand? AddTabCommand
	{
		get => (ICommand?)GetValue(AddTabCommandProperty);
		set => SetValue(AddTabCommandProperty, value);
	}

	/// <summary>
	/// タブ追加用の画像を取得または設定する画像
	/// </summary>
	public BitmapImage? AddTabIcon
	{
		get => (BitmapImage?)GetValue(AddTabIconProperty);
		set => SetValue(AddTabIconProperty, value);
	}

	/// <summary>
	/// タブの削除を可能にするフラグを取得または設定します。
	/// </summary>
	public bool CanUserRemoveTab
	{
		get => (bool)GetValue(CanUserRemoveTabProperty);
		set => SetValue(CanUserRemoveTabProperty, value);
	}

	/// <summary>
	/// タブ削除用のコマンドを取得または設定するプロパティ
	/// </summary>
	public ICommand? RemoveTabCommand
	{
		get => (ICommand?)GetValue(RemoveTabCommandProperty);
		set => SetValue(RemoveTabCommandProperty, value);
	}

	/// <summary>
	/// タブ削除用の画像を取得または設定する画像
	/// </summary>
	public BitmapImage? RemoveTabIcon
	{
		get => (BitmapImage?)GetValue(RemoveTabIconProperty);
		set => SetValue(RemoveTabIconProperty, value);
	}

	/// <summary>
	/// The command is created on first access, and every later access returns that instance. Both
	/// wrapper commands are built without a can-execute check, so they stay enabled even when the
	/// outside command is unset.
	/// </summary>
	private DelegateCommand? _addTab;
	/// <summary>
	/// 追加ボタン用のコマンドオブジェクト
	/// </summary>
	public DelegateCommand AddTab => _addTab ?? (_addTab = new DelegateCommand(ExecuteAddTab));

	/// <summary>
	/// Passes no parameter; when AddTabCommand is unset, executing does nothing.
	/// </summary>
	private void ExecuteAddTab() => this.AddTabCommand?.Execute(null);

	private DelegateCommand<object>? _remove;
	/// <summary>
	/// 削除ボタン用のコマンドオブジェクト
	/// </summary>
	public DelegateCommand<object> Remove => _remove ?? (_remove = new DelegateCommand<object>(ExecuteRemove));

	/// <summary>
	/// The parameter goes unchanged to RemoveTabCommand, which gets whatever the caller passed;
	/// when that command is unset, nothing happens.
	/// </summary>
	private void ExecuteRemove(object parameter) => this.RemoveTabCommand?.Execute(parameter);
}

class RemovableDataTemplateSelector : DataTemplateSelector
{
	/// <summary>
	/// 削除対象でないアイテムのテンプレート
	/// </summary>
	public DataTemplate? NormalTemplate { get; set; }

	/// <summary>
	/// 削除対象であるアイテムのテンプレート
	/// </summary>
	public DataTemplate? RemovableTemplate { get; set; }

	public override DataTemplate SelectTemplate(object item, DependencyObject container)
	{
		var control = container;

		// Walks up the visual tree from the item's container to the nearest EditableTabControl. If
		// none is found, or its CanUserRemoveTab is false, NormalTemplate is returned; otherwise
		// RemovableTemplate is.
		while (control != null && !(control is EditableTabControl))
		{
			control = VisualTreeHelper.GetParent(control);
		}

		if (control is EditableTabControl detectedControl && detectedControl.CanUserRemoveTab)
		{
			return RemovableTemplate!;
		}
		else
		{
			return NormalTemplate!;
		}
	}
}
