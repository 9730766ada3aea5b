/*
 * Answers dialog requests without showing a window, so service runs need no user. Every overload
 * forwards to the first Show, ignoring the name and window name; it passes the callback the first
 * IDialogResult found among the parameters, or an OK result when none is found.
 */
using Prism.Services.Dialogs;
using System;
using System.Linq;

namespace WelveMex.ClickerAce.Library.Services
{
    internal class StubDialogService : IDialogService
    {
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            // A caller can preset the answer by putting an IDialogResult into the parameters; keys
            // are checked in enumeration order.
            var result = parameters.Keys
                .Select(k => parameters.TryGetValue<IDialogResult>(k, out var r) ? r : null)
                .Where(x => x != null)
                .FirstOrDefault();
            if (result == null)
            {
                result = new DialogResult(ButtonResult.OK);
            }
            // The callback runs synchronously, before Show returns.
            callback(result);
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName)
        {
            Show(name, parameters, callback);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            Show(name, parameters, callback);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName)
        {
            Show(name, parameters, callback);
        }
    }
}
