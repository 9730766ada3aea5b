/*
 * Holds the application-wide Prism composite commands that views bind to and that view models
 * register their own commands with. Each property is a fixed, get-only instance, so registrations
 * made on it stay in place for the life of this object. The class derives from BindableBase to
 * meet the interface's change notification, but no property here ever raises it.
 */
using System.Reactive.Subjects;
using Prism.Commands;
using Prism.Mvvm;
using Reactive.Bindings.Notifiers;

namespace WelveMex.ClickerAce.Core.Commands
{
    // 应用命令
    public class ApplicationCommands : BindableBase, IApplicationCommands
    {
        /// <summary>
        /// Passing true turns on activity monitoring: only registered commands whose IsActive is
        /// true are executed or asked CanExecute. With no active registrations CanExecute is false.
        /// </summary>
        public CompositeCommand New { get; } = new CompositeCommand(true);
        public CompositeCommand Open { get; } = new CompositeCommand(true);
        public CompositeCommand Close { get; } = new CompositeCommand(true);
        public CompositeCommand Save { get; } = new CompositeCommand(true);
        public CompositeCommand SaveAs { get; } = new CompositeCommand(true);
        public CompositeCommand SelectAll { get; } = new CompositeCommand(true);
        public CompositeCommand Delete { get; } = new CompositeCommand(true);
        public CompositeCommand Copy { get; } = new CompositeCommand(true);
        public CompositeCommand Cut { get; } = new CompositeCommand(true);
        public CompositeCommand Paste { get; } = new CompositeCommand(true);
        public CompositeCommand Undo { get; } = new CompositeCommand(true);
        public CompositeCommand Redo { get; } = new CompositeCommand(true);
        public CompositeCommand Properties { get; } = new CompositeCommand(true);
        public CompositeCommand Stop { get; } = new CompositeCommand(true);

        /// <summary>
        /// These two omit monitoring, so every registered command takes part whatever its IsActive.
        /// CanExecute is true only if each one can execute.
        /// </summary>
        public CompositeCommand Exiting { get; } = new CompositeCommand();
        public CompositeCommand Exit { get; } = new CompositeCommand();
        public CompositeCommand OutputImage { get; } = new CompositeCommand(true);
        public CompositeCommand OutputText { get; } = new CompositeCommand(true);
        public CompositeCommand PanelRatioReset { get; } = new CompositeCommand(true);
    }
}
