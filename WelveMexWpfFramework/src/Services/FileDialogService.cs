/*
 * Shows Windows Forms file and folder dialogs from a settings object and copies the user's choices
 * back into that same object, so the caller reads results from the settings after a true return.
 * Save and open settings share one path that builds a FileDialog, shows it and writes back the
 * names; folder settings use FolderBrowserDialog and write back the selected path. Cancelling, or
 * any other settings type, returns false and leaves the settings unchanged.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

using WelveMex.Wpf.Framework.Services.Settings;

using UWF = System.Windows.Forms;

namespace WelveMex.Wpf.Framework.Services;

/// <summary>
/// ファイルを操作するダイアログを取り扱うサービスを提供します。
/// </summary>
internal class FileDialogService : ICommonDialogService
{
    /// <summary>
    /// 共通のダイアログボックスを表示します。
    /// </summary>
    /// <param name="settings">ダイアログボックスに対する情報を含むオブジェクト</param>
    /// <returns>ユーザーがダイアログを表示すると <c>OK</c> が返ります。</returns>
    public bool ShowDialog(ICommonDialogSettings settings)
    {
        // OpenFileDialogSettings also matches here because it derives from SaveFileDialogSettings.
        // CreateFileDialog then picks the open or save dialog.
        if(settings is SaveFileDialogSettings s)
        {
            var dialog = CreateFileDialog(s);

            if(dialog.ShowDialog() == UWF.DialogResult.OK)
            {
                SetReturnValues(dialog, s);

                return true;
            }
        }
        else if(settings is FolderBrowserDialogSettings fs)
        {
            var dialog = new UWF.FolderBrowserDialog()
            {
                Description = fs.Title,
                SelectedPath = fs.SelectedPath,
                RootFolder = fs.RootFolder,
                ShowNewFolderButton = fs.ShowNewFolderButton
            };

            if(UWF.DialogResult.OK == dialog.ShowDialog())
            {
                fs.SelectedPath = dialog.SelectedPath;

                return true;
            }

        }

        return false;
    }

    /// <summary>
    /// 具体的な動作を行う
    /// <see cref="UWF.FileDialog"/> の実装インスタンスを作り出します。
    /// </summary>
    /// <param name="settings">ダイアログボックスに対する情報を含むオブジェクト</param>
    /// <returns><see cref="UWF.FileDialog"/> の実装インスタンス</returns>
    private UWF.FileDialog CreateFileDialog(SaveFileDialogSettings settings)
    {
        if(settings is null)
        {
            return null;
        }


        UWF.FileDialog dialog = settings switch
        {
            OpenFileDialogSettings s => new UWF.OpenFileDialog()
            {
                Multiselect = s.Multiselect
            },
            _ => new UWF.SaveFileDialog()
        };
        dialog.Title = settings.Title;
        // Only the name part is preset, e.g. C:\data\a.txt gives a.txt.
        dialog.FileName = System.IO.Path.GetFileName(settings.FileName);
        dialog.Filter = settings.Filter;
        dialog.FilterIndex = settings.FilterIndex;
        // The fallback to the folder of FileName applies only when InitialDirectory is null; its
        // default is an empty string, so a caller must set it to null to start in that folder.
        dialog.InitialDirectory = settings.InitialDirectory ?? System.IO.Path.GetDirectoryName(settings.FileName);

        return dialog;
    }

    private void SetReturnValues(UWF.FileDialog dialog, SaveFileDialogSettings settings)
    {
        if(settings is OpenFileDialogSettings s)
        {
            var openFileDialog = dialog as UWF.OpenFileDialog;
            // CreateFileDialog builds an OpenFileDialog for every OpenFileDialogSettings, so this
            // cast matches; FileNames holds every chosen path, which matters when Multiselect is
            // true.
            s.FileNames = openFileDialog.FileNames.ToList();
        }
        settings.FileName = dialog.FileName;
    }
}
