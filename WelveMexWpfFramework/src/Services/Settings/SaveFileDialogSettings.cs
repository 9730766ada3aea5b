namespace WelveMex.Wpf.Framework.Services.Settings;

/// <summary>
/// ファイルを保存するダイアログの設定を保持します。
/// </summary>
public class SaveFileDialogSettings : ICommonDialogSettings
{

    /// <summary>
    /// ダイアログボックスの現在のファイルフィルター文字列を選択するインデックスを取得または設定します。
    /// </summary>
    public int FilterIndex { get; set; }

    /// <summary>
    /// ダイアログボックスに最初に表示されるディレクトリを取得または設定します。
    /// </summary>
    public string InitialDirectory { get; set; } = string.Empty;

    /// <summary>
    /// ダイアログボックスのタイトルを取得または設定します。
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// ダイアログボックスにある現在のファイル名フィルター文字列を取得または設定します。
    /// ファイル名と拡張子は含まれません。
    /// </summary>
    public string Filter { get; set; } = string.Empty;


    /// <summary>
    /// ファイルを保存する、ダイアログによって選択されたファイルの名前が含まれている
    /// 文字列を取得または設定します。
    /// </summary>
    public string FileName { get; set; } = string.Empty;
}
