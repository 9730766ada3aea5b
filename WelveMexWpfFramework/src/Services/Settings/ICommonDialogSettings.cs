/*
 * Settings contract for common dialogs, holding only the dialog title.
 */
namespace WelveMex.Wpf.Framework.Services.Settings
{
    public interface ICommonDialogSettings
    {

        /// <summary>ダイアログのタイトル</summary>
        string Title { get; set; }
    }
}
