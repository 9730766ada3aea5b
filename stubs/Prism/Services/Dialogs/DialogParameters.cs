// Stand-in for Prism's DialogParameters, written for this project from its callers.
using Prism.Common;

namespace Prism.Services.Dialogs
{
    /// <summary>List-backed dialog parameters (see ParametersBase for the lookup and conversion rules).</summary>
    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }
}
