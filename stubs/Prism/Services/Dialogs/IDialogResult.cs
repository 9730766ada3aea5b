// Stand-in for Prism's IDialogResult, written for this project from its callers.
namespace Prism.Services.Dialogs
{
    /// <summary>What a dialog hands back to the caller's callback.</summary>
    public interface IDialogResult
    {
        ButtonResult Result { get; }

        IDialogParameters Parameters { get; }
    }
}
