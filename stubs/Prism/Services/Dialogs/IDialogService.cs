// Stand-in for Prism's IDialogService, written for this project from its callers.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>Shows a view registered under a name in a dialog window.</summary>
    public interface IDialogService
    {
        /// <summary>Modal: the callback has run by the time this returns.</summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }
}
