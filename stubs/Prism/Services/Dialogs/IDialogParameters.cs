// Stand-in for Prism's IDialogParameters, written for this project from its callers.
using System.Collections.Generic;

namespace Prism.Services.Dialogs
{
    /// <summary>Values passed into and out of a dialog; the first entry of a key wins.</summary>
    public interface IDialogParameters : IEnumerable<KeyValuePair<string, object>>
    {
        IEnumerable<string> Keys { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }
}
