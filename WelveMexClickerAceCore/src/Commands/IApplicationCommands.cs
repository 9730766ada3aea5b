/*
 * Declares the application-wide composite commands as get-only members, so callers register and
 * unregister child commands on fixed instances instead of replacing them. It extends
 * INotifyPropertyChanged so that an implementation, such as ApplicationCommands through
 * BindableBase, can be bound directly.
 */
using System.ComponentModel;
using Prism.Commands;

namespace WelveMex.ClickerAce.Core.Commands
{
    public interface IApplicationCommands : INotifyPropertyChanged
    {
        CompositeCommand New { get; }
        CompositeCommand Open { get; }
        CompositeCommand Close { get; }
        CompositeCommand Save { get; }
        CompositeCommand SaveAs { get; }
        CompositeCommand SelectAll { get; }
        CompositeCommand Delete { get; }
        CompositeCommand Copy { get; }
        CompositeCommand Cut { get; }
        CompositeCommand Paste { get; }
        CompositeCommand Undo { get; }
        CompositeCommand Redo { get; }
        CompositeCommand Properties { get; }
        CompositeCommand Stop { get; }
        CompositeCommand Exiting { get; }
        CompositeCommand Exit { get; }
        CompositeCommand OutputImage { get; }
        CompositeCommand OutputText { get; }
        CompositeCommand PanelRatioReset { get; }
    }
}
