using System.Collections.Generic;

namespace WelveMex.Wpf.Framework.Services.Settings;

/// <summary>
/// ファイルを開くダイアログの設定を保持します。
/// </summary>
public class OpenFileDialogSettings : SaveFileDialogSettings
{
    /// <summary>
    /// ユーザーが 1 つのファイルまたは複数のファイルを選択できるかどうかを示す値を取得または設定します。
    /// </summary>
    /// <remarks><see cref="Multiselect"/>が <c>true</c> の場合、
    /// <see cref="FileNames"/> からのみ
    /// ユーザーによって選択されたファイルの名前へのアクセスが
    /// 可能です。 </remarks>
    public bool Multiselect { get; set; }


    /// <summary>
    /// ファイルを選択する、ダイアログによって選択された 1 つまたは複数のファイルが
    /// 含まれている、ファイル名の一覧を取得します。
    /// 各ファイル名には、完全パスが含まれています。 
    /// </summary>
    public List<string> FileNames { get; set; } = new();
}
