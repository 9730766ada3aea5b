/*
 * Supplies IClickerAceCommands with one activity-monitored composite command, limited to active
 * registrations.
 */
using WelveMex.ClickerAce.Plugin.Commands;
using Prism.Commands;
using Prism.Mvvm;

namespace WelveMex.ClickerAce.Core.Commands
{
    public class ClickerAceCommandsImplements : BindableBase, IClickerAceCommands
    {
        public CompositeCommand ShowChooseOperationDialog { get; } = new CompositeCommand(true);
    }
}
