/*
 * Forwards callbacks to the dispatcher it was built with and returns the Task of the queued
 * operation; with no dispatcher it returns null and the callback does not run.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace WelveMex.Wpf.Framework.DependencyInjections
{
    public class DispatcherWrapper : IDispatcherWrapper
    {
        public DispatcherWrapper(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        private Dispatcher Dispatcher { get; }

        public Task InvokeAsync(Action callback)
        {
            return Dispatcher?.InvokeAsync(callback).Task;
        }
    }
}
