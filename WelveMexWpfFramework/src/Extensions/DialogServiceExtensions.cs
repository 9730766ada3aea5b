/*
 * Extension methods over Prism's IDialogService that show dialogs by registered name. They pack
 * the message, caption, button set and default button into DialogParameters under string keys.
 * Each call passes ShowDialog a callback that stores the IDialogResult in a local, then returns
 * that local. The value returned is whatever the callback stored by the time ShowDialog returns,
 * or null if it was never called.
 */
using WelveMex.Wpf.Framework.Services.Dialogs;
using Prism.Services.Dialogs;

namespace WelveMex.Wpf.Framework.Extensions
{
    public static class DialogServiceExtensions
    {
        /// <summary>
        /// メッセージダイアログを表示します。
        /// </summary>
        /// <param name="dialogService">ダイアログサービス</param>
        /// <param name="message">メッセージ</param>
        /// <param name="caption">タイトル</param>
        public static void ShowMessageDialog(this IDialogService dialogService, string message, string caption = null)
        {
            // Shows only a Close button and discards the result, so the caller cannot tell how the
            // dialog was closed.
            ShowMessageDialog(dialogService, message, caption, DialogButtons.Close);
        }

        /// <summary>
        /// The default button is passed through unchanged, so ButtonResult.None reaches the dialog
        /// as is.
        /// </summary>
        public static IDialogResult ShowMessageDialog(this IDialogService dialogService, string message, string caption, DialogButtons buttons, ButtonResult defaultButton = ButtonResult.None)
        {
            var parameters = new DialogParameters
            {
                { "Message", message },
                { "Caption", caption },
                { "Buttons", buttons },
                { "DefaultButton", defaultButton },
            };

            IDialogResult result = null;
            dialogService.ShowDialog("MessageDialog", parameters, r => result = r);
            return result;
        }

        public static bool ShowCheckableMessageDialog(this IDialogService dialogService, ref bool isChecked, string message, string checkLabel, string caption = null)
        {
            // Defaults to OK and Cancel buttons with no default button chosen.
            return ShowCheckableMessageDialog(dialogService, ref isChecked, message, checkLabel, caption, DialogButtons.OKCancel);
        }

        public static bool ShowCheckableMessageDialog(this IDialogService dialogService, ref bool isChecked, string message, string checkLabel, string caption, DialogButtons buttons, ButtonResult defaultButton = ButtonResult.None)
        {
            IDialogResult result = null;

            var parameters = new DialogParameters
            {
                { "Message", message },
                { "Caption", caption },
                { "Label", checkLabel },
                { "IsChecked", isChecked },
                { "Buttons", buttons },
                { "DefaultButton", defaultButton },
            };
            dialogService.ShowDialog("CheckableMessageDialog", parameters, r => result = r);
            // Copies the checkbox state returned in the result's parameters back into the caller's
            // variable.
            isChecked = result.Parameters.GetValue<bool>("IsChecked");
            // True only when the dialog closed with OK; Cancel or any other result gives false.
            return result?.Result == ButtonResult.OK;
        }

        /// <summary>
        /// 閉じるボタンだけのカスタムダイアログを表示します。
        /// </summary>
        public static IDialogResult ShowCustomDialog(this IDialogService dialogService, string viewName)
        {
            // Close button only, with no default button.
            return ShowCustomDialog(dialogService, viewName, DialogButtons.Close);
        }

        /// <summary>
        /// OK/キャンセルボタンのカスタムダイアログを表示します。OKが既定のボタンです。
        /// </summary>
        public static IDialogResult ShowCustomDialog(this IDialogService dialogService, string viewName, IDialogParameters parameters)
        {
            return ShowCustomDialog(dialogService, viewName, parameters, DialogButtons.OKCancel, ButtonResult.OK);
        }

        public static IDialogResult ShowCustomDialog(this IDialogService dialogService, string viewName, DialogButtons buttons, ButtonResult defaultButton = ButtonResult.None)
        {
            //後ですり替わっていなければ、nullになる。
            IDialogResult result = null;

            var parameters = new DialogParameters
            {
                {  "Buttons", buttons},
                {  "DefaultButton", defaultButton},
            };

            dialogService.ShowDialog(viewName, parameters, r => result = r);
            return result;
        }

        public static IDialogResult ShowCustomDialog(this IDialogService dialogService, string viewName, IDialogParameters parameters, DialogButtons buttons, ButtonResult defaultButton = ButtonResult.None)
        {
            //後ですり替わっていなければ、nullになる。
            IDialogResult result = null;

            // A null argument gets a fresh parameter object. Otherwise the caller's own object
            // gains the Buttons and DefaultButton entries, so the call changes it.
            parameters ??= new DialogParameters();
            parameters.Add("Buttons", buttons);
            parameters.Add("DefaultButton", defaultButton);

            dialogService.ShowDialog(viewName, parameters, r => result = r);
            return result;
        }
    }
}
