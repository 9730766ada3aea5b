using System;
using Prism.Services.Dialogs;
using WelveMex.Wpf.Framework.Extensions;
using Xunit;

namespace WelveMex.Tests.Framework
{
    public class DialogServiceExtensionsTests
    {
        /// <summary>Answers every modal dialog at once with a fixed result.</summary>
        private class AnsweringDialogService : IDialogService
        {
            private readonly IDialogResult _answer;

            public AnsweringDialogService(IDialogResult answer) => _answer = answer;

            public string Name { get; private set; }
            public IDialogParameters Parameters { get; private set; }

            /// <summary>
            /// The callback runs before ShowDialog returns. The ref-based extension reads the
            /// answer right after this call, so a later callback would leave the result unset.
            /// </summary>
            public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            {
                Name = name;
                Parameters = parameters;
                callback(_answer);
            }
        }

        /// <summary>
        /// The checkable dialog is true only for OK, and the checkbox state always comes back from
        /// the result (false when the dialog returned none).
        /// </summary>
        [Theory]
        [InlineData("OK", true, true, true)]
        [InlineData("OK", false, false, true)]
        [InlineData("Yes", true, true, false)]
        [InlineData("Cancel", null, false, false)]
        [InlineData("None", null, false, false)]
        public void CheckableMessageDialogReturnsTrueOnlyForOkAndCopiesTheCheckBack(string answer, bool? returnedCheck,
            bool expectedCheck, bool expectedResult)
        {
            var returned = new DialogParameters();
            if (returnedCheck.HasValue) returned.Add("IsChecked", returnedCheck.Value);
            var service = new AnsweringDialogService(new DialogResult(Enum.Parse<ButtonResult>(answer), returned));
            // This starts true, so the row with no returned IsChecked shows that the value is
            // overwritten with false rather than kept.
            var isChecked = true;

            var result = service.ShowCheckableMessageDialog(ref isChecked, "message", "label");

            Assert.Equal(expectedResult, result);
            Assert.Equal(expectedCheck, isChecked);
            Assert.Equal("CheckableMessageDialog", service.Name);
            // The IsChecked sent to the dialog is the ref value passed in, not a default.
            Assert.True(service.Parameters.GetValue<bool>("IsChecked"));
            Assert.Equal("label", service.Parameters.GetValue<string>("Label"));
        }
    }
}
