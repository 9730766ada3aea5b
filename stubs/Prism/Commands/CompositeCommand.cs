// Stand-in for Prism's CompositeCommand, written for this project from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// A command that forwards to its registered commands. With monitorCommandActivity, a
    /// registered command that is IActiveAware takes part only while it is active.
    /// </summary>
    public class CompositeCommand : ICommand
    {
        private readonly List<ICommand> _commands = new List<ICommand>();
        private readonly bool _monitorCommandActivity;
        private readonly SynchronizationContext _synchronizationContext;
        private readonly EventHandler _onRegisteredCommandChanged;

        public CompositeCommand()
            : this(false)
        {
        }

        public CompositeCommand(bool monitorCommandActivity)
        {
            _monitorCommandActivity = monitorCommandActivity;
            _synchronizationContext = SynchronizationContext.Current;
            _onRegisteredCommandChanged = (s, e) => OnCanExecuteChanged();
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>A snapshot of the registered commands.</summary>
        private IList<ICommand> RegisteredCommands
        {
            get
            {
                lock (_commands)
                    return _commands.ToList();
            }
        }

        public virtual void RegisterCommand(ICommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (ReferenceEquals(command, this))
                throw new ArgumentException("A CompositeCommand cannot be registered into itself.", nameof(command));

            lock (_commands)
            {
                if (_commands.Contains(command))
                    throw new InvalidOperationException("The command is already registered in this CompositeCommand.");
                _commands.Add(command);
            }

            command.CanExecuteChanged += _onRegisteredCommandChanged;
            if (_monitorCommandActivity && command is IActiveAware activeAware)
                activeAware.IsActiveChanged += _onRegisteredCommandChanged;

            OnCanExecuteChanged();
        }

        public virtual void UnregisterCommand(ICommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            bool removed;
            lock (_commands)
                removed = _commands.Remove(command);
            if (!removed)
                return;

            command.CanExecuteChanged -= _onRegisteredCommandChanged;
            if (_monitorCommandActivity && command is IActiveAware activeAware)
                activeAware.IsActiveChanged -= _onRegisteredCommandChanged;

            OnCanExecuteChanged();
        }

        /// <summary>False when any command that would run says false, and when no command would run.</summary>
        public virtual bool CanExecute(object parameter)
        {
            var any = false;
            foreach (var command in RegisteredCommands)
            {
                if (!ShouldExecute(command))
                    continue;
                if (!command.CanExecute(parameter))
                    return false;
                any = true;
            }
            return any;
        }

        /// <summary>Runs every command that should run, over a snapshot of the registrations.</summary>
        public virtual void Execute(object parameter)
        {
            foreach (var command in RegisteredCommands)
            {
                if (ShouldExecute(command))
                    command.Execute(parameter);
            }
        }

        /// <summary>With activity monitoring, an IActiveAware command runs only while it is active.</summary>
        protected virtual bool ShouldExecute(ICommand command)
        {
            return !_monitorCommandActivity || !(command is IActiveAware activeAware) || activeAware.IsActive;
        }

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null)
                return;

            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }
    }
}
