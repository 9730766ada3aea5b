/*
 * Picks a concrete dialog service from the runtime type of the settings object and forwards the
 * call to it, so callers work only with ICommonDialogService and a settings instance. Open, save
 * and folder settings each get a new FileDialogService per call; any other settings type, or null,
 * yields false without showing anything.
 */
using System.Windows.Controls;
using WelveMex.Wpf.Framework.Services.Settings;

using UWF = System.Windows.Forms;
using System.Windows.Interop;
using System.Windows;
using System.Security.Policy;

namespace WelveMex.Wpf.Framework.Services;

/// <summary>
/// 共通ダイアログを取り扱うサービスを提供します。
/// </summary>
public class CommonDialogService : ICommonDialogService
{
    /// <summary>
    /// <see cref="CommonDialogService" /> クラスの新しいインスタンスを作成します。
    /// </summary>
    public CommonDialogService()
    {
    }

    /// <summary>
    /// 共通のダイアログボックスを表示します。
    /// </summary>
    /// <param name="settings">ダイアログボックスに対する情報を含むオブジェクト</param>
    /// <returns>ユーザーがダイアログを表示すると <c>true</c> が返ります。</returns>
    public bool ShowDialog(ICommonDialogSettings settings)
    {
        var service = CreateInnnerService(settings);

        // The null-conditional and the ?? false make a null or unsupported settings object read as
        // a dialog that returned false instead of throwing.
        return service?.ShowDialog(settings) ?? false;
    }


    #region Implementaion

    /// <summary>
    /// 具体的な動作を行う
    /// <see cref="ICommonDialogService"/> の実装インスタンスを作り出します。
    /// </summary>
    /// <param name="settings">ダイアログボックスに対する情報を含むオブジェクト</param>
    /// <returns><see cref="ICommonDialogService"/> の実装インスタンス</returns>
    private ICommonDialogService CreateInnnerService(ICommonDialogSettings settings)
    {
        if(settings is null)
        {
            return null;
        }


        // Matching is on the runtime type, so a subclass of any listed settings type also gets a
        // FileDialogService.
        switch(settings)
        {
            case OpenFileDialogSettings:
            case SaveFileDialogSettings:
            case FolderBrowserDialogSettings:
                return new FileDialogService();
            default:
                return null;
        }
    }

    #endregion
}
