using Prism.Commands;

namespace WelveMex.ClickerAce.Plugin.Commands
{
    /// <summary>
    /// Commands of the program that plug-in editors may call.
    /// </summary>
    public interface IClickerAceCommands
    {
        /// <summary>
        /// Lets the user pick a step of the active plan; the result is published as PubSubEvent&lt;IDialogResult&gt;.
        /// </summary>
        CompositeCommand ShowChooseOperationDialog { get; }
    }
}
