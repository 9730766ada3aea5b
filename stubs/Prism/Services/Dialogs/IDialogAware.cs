// Stand-in for Prism's IDialogAware, written for this project from its callers.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>The view model of a dialog.</summary>
    public interface IDialogAware
    {
        string Title { get; }

        /// <summary>Raise to close the dialog with a result (null counts as an empty result).</summary>
        event Action<IDialogResult> RequestClose;

        bool CanCloseDialog();

        void OnDialogClosed();

        void OnDialogOpened(IDialogParameters parameters);
    }
}
