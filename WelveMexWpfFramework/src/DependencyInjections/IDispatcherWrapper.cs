/*
 * Lets callers queue a callback and await it through an interface rather than a concrete
 * dispatcher.
 */
using System;
using System.Threading.Tasks;

namespace WelveMex.Wpf.Framework.DependencyInjections
{
    /// <summary>
    /// WPFのDispatcherを隠します。
    /// </summary>
    public interface IDispatcherWrapper
    {
        Task InvokeAsync(Action callback);
    }
}
