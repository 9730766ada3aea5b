// Stand-in for Prism's IDialogService, written for this project from its callers.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>Shows a view registered under a name in a dialog window.</summary>
    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);

        /// <summary>Modal: the callback has run by the time this returns.</summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);
    }
}
