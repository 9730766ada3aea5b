using System;
using WelveMex.Common;

namespace WelveMex.Wpf.Framework.Services.Settings;

/// <summary>
/// フォルダーを選択するダイアログの設定を保持します。
/// </summary>
public class FolderBrowserDialogSettings : ICommonDialogSettings
{
    /// <summary>
    /// フォルダー検索ダイアログボックスに表示する、説明テキストを取得または設定します。
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// ユーザーが選択したフォルダーおよびサブフォルダーを含むパスを取得または設定します。
    /// </summary>
    public string SelectedPath { get; set; }

    /// <summary>
    /// フォルダー検索ダイアログボックスのルートとして使用する Environment.SpecialFolder 列挙値を取得または設定します。
    /// </summary>

    public Environment.SpecialFolder RootFolder { get; set; }

    /// <summary>
    /// [フォルダー参照] ダイアログ ボックスの [新しいフォルダー] ボタンが表示されるかどうかを示す値を取得または設定します。
    /// [フォルダーの参照] ダイアログ ボックスにボタンが表示される場合は true。それ以外の場合は false。既定値は false です。
    /// </summary>

    public bool ShowNewFolderButton { get; set; }
}
