// Stand-in for Prism's DialogResult, written for this project from its callers.
namespace Prism.Services.Dialogs
{
    /// <summary>A dialog result; Parameters is never null (empty when none are given).</summary>
    public class DialogResult : IDialogResult
    {
        public DialogResult()
            : this(ButtonResult.None)
        {
        }

        public DialogResult(ButtonResult result)
            : this(result, null)
        {
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; }
    }
}
