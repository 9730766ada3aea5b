// Stand-in for Prism's DelegateCommand<T>, written for this project from its callers.
using System;

namespace Prism.Commands
{
    /// <summary>A command that runs an Action&lt;T&gt; with the command parameter.</summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;
        private readonly Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, _ => true)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter)
        {
            _executeMethod(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return _canExecuteMethod(parameter);
        }

        protected override void ExecuteCore(object parameter) => Execute(Cast(parameter));

        protected override bool CanExecuteCore(object parameter) => CanExecute(Cast(parameter));

        /// <summary>A null parameter becomes default(T), so value-type commands accept a missing parameter.</summary>
        private static T Cast(object parameter)
        {
            return parameter == null ? default : (T)parameter;
        }
    }
}
