// Stand-in for Prism's DelegateCommand, written for this project from its callers.
using System;

namespace Prism.Commands
{
    /// <summary>A command that runs an Action, optionally guarded by a CanExecute function.</summary>
    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _executeMethod;
        private readonly Func<bool> _canExecuteMethod;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        protected override void ExecuteCore(object parameter) => _executeMethod();

        protected override bool CanExecuteCore(object parameter) => _canExecuteMethod();
    }
}
