// Stand-in for Prism's DelegateCommand<T>, written for this project from its callers.
using System;

namespace Prism.Commands
{
    /// <summary>A command that runs an Action&lt;T&gt; with the command parameter.</summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;

        public DelegateCommand(Action<T> executeMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        protected override void ExecuteCore(object parameter) => _executeMethod(Cast(parameter));

        protected override bool CanExecuteCore(object parameter) => true;

        /// <summary>A null parameter becomes default(T), so value-type commands accept a missing parameter.</summary>
        private static T Cast(object parameter)
        {
            return parameter == null ? default : (T)parameter;
        }
    }
}
