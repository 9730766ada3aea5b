// Stand-in for Prism's ButtonResult, written for this project from its callers.
namespace Prism.Services.Dialogs
{
    /// <summary>The button a dialog was closed with.</summary>
    public enum ButtonResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
    }
}
