using System.Reactive.Disposables;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Wpf.Framework.Services;
using Unity;

namespace WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels
{
    /// <summary>
    /// Base of the built-in step editors; the editor's reactive members are released when the
    /// dialog closes.
    /// </summary>
    public abstract class BuiltinEditDialogBaseViewModel<T> : EditDialogBaseViewModel<T>
        where T : class, IPluginRecord
    {
        protected CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        [Dependency]
        public ICommonDialogService CommonDialogService { get; set; }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();
            ReactiveDisposer.Dispose();
        }
    }
}
