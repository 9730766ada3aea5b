using System;
using System.Linq;
using Prism.Services.Dialogs;
using WelveMex.Wpf.Framework.Services.Dialogs;
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using Xunit;

namespace WelveMex.Tests.Framework
{
    public class CommonDialogViewModelTests
    {
        /// <summary>
        /// Message and Caption are added to the caller's own DialogParameters, so each test passes
        /// a fresh instance and sets only what it varies.
        /// </summary>
        private static void Open(IDialogAware dialog, DialogParameters parameters)
        {
            parameters.Add("Message", "message");
            parameters.Add("Caption", "caption");
            dialog.OnDialogOpened(parameters);
        }

        /// <summary>
        /// Buttons come in a fixed order; the default is the "DefaultButton" parameter, else the
        /// lowest flag, else the combination's DefaultButton attribute, else Close.
        /// </summary>
        [Theory]
        [InlineData(null, null, "閉じる", "閉じる", "閉じる")]
        [InlineData(DialogButtons.OKCancel, null, "OK,キャンセル", "OK", "キャンセル")]
        [InlineData(DialogButtons.OKCancel, "Cancel", "OK,キャンセル", "キャンセル", "キャンセル")]
        [InlineData(DialogButtons.YesNo, null, "はい,いいえ", "はい", "いいえ")]
        [InlineData(DialogButtons.YesNoCancel, null, "はい,いいえ,キャンセル", "キャンセル", "キャンセル")]
        [InlineData(DialogButtons.YesNoCancel, "None", "はい,いいえ,キャンセル", "はい", "キャンセル")]
        [InlineData(DialogButtons.AbortRetryIgnore, "None", "中止,再試行,無視", "中止", "中止")]
        [InlineData(DialogButtons.RetryCancel, null, "キャンセル,再試行", "キャンセル", "キャンセル")]
        public void ButtonsParameterSelectsTheShownButtonsAndTheDefault(DialogButtons? buttons, string defaultButton,
            string expectedButtons, string expectedDefault, string expectedCancel)
        {
            var dialog = new MessageDialogViewModel();
            var parameters = new DialogParameters();
            if (buttons.HasValue) parameters.Add("Buttons", buttons.Value);
            // DefaultButton is passed as a ButtonResult, not as text. "None" parses to
            // ButtonResult.None, which the rows treat as no choice: YesNoCancel then defaults to
            // its lowest flag instead of Cancel.
            if (defaultButton != null) parameters.Add("DefaultButton", Enum.Parse<ButtonResult>(defaultButton));

            Open(dialog, parameters);

            Assert.Equal(expectedButtons, string.Join(",", dialog.DisplayButtons.Select(b => b.Content)));
            // Single also checks that exactly one button is the default.
            Assert.Equal(expectedDefault, dialog.DisplayButtons.Single(b => b.IsDefault).Content);
            // The cancel buttons are joined rather than taken with Single, so a second IsCancel
            // button would show up in the string.
            Assert.Equal(expectedCancel, string.Join(",", dialog.DisplayButtons.Where(b => b.IsCancel).Select(b => b.Content)));
        }

        /// <summary>
        /// Each button closes with its own result; only OK, Yes and Close hand back the dialog's
        /// values (here the checkbox state), and Close reports Cancel.
        /// </summary>
        [Theory]
        [InlineData(DialogButtons.OK, "OK", true)]
        [InlineData(DialogButtons.Cancel, "Cancel", false)]
        [InlineData(DialogButtons.Abort, "Abort", false)]
        [InlineData(DialogButtons.Retry, "Retry", false)]
        [InlineData(DialogButtons.Ignore, "Ignore", false)]
        [InlineData(DialogButtons.Yes, "Yes", true)]
        [InlineData(DialogButtons.No, "No", false)]
        [InlineData(DialogButtons.Close, "Cancel", true)]
        public void EachButtonClosesWithItsResult(DialogButtons button, string expected, bool returnsValues)
        {
            var dialog = new CheckableMessageDialogViewModel(null);
            IDialogResult result = null;
            dialog.RequestClose += r => result = r;
            // IsChecked is sent as true, so a result that hands values back reads true and one
            // that does not reads false.
            Open(dialog, new DialogParameters { { "Buttons", button }, { "IsChecked", true } });

            // Each row shows exactly one button, and Single fails if there are more.
            dialog.DisplayButtons.Single().Command.Execute(null);

            Assert.Equal(Enum.Parse<ButtonResult>(expected), result.Result);
            // A missing IsChecked key and a false value both count as no values returned.
            Assert.Equal(returnsValues, result.Parameters.TryGetValue<bool>("IsChecked", out var isChecked) && isChecked);
        }
    }
}
