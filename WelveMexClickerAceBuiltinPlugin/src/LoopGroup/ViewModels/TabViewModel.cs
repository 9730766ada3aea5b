using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.PubSubEvents;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Wpf.Framework;
using WelveMex.Wpf.Framework.ViewModels;
using Prism.Events;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using WpfUI = System.Windows;
using UICommands = Prism.Commands;


namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.ViewModels
{
  /// <summary>
  /// Serves as the base for the per-loop-type tab view models. Each tab subscribes to the
  /// ValidateResult event, but only the tab whose UseType matches the selected loop type validates.
  /// When the model is disposed, the tab disposes itself, cancels its token and unsubscribes.
  /// </summary>
  public abstract class TabViewModel : ViewModelBase
  {
    private CancellationTokenSource _cancellationTokenSource;
    public TabViewModel(IEventAggregator eventAggregator)
    {
      base.EventAggregator = eventAggregator;

      this.EventAggregator.GetEvent<PubSubEvent<ValidateResult>>().Subscribe(Validate);
      this.VariableList = this.LDModel.VariableParameters.ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
      this.LDModel.Disposed += LDModel_Disposed;
    }

    public ReadOnlyReactivePropertySlim<IVariableParameter[]> VariableList { get; }

    private void LDModel_Disposed(object sender, EventArgs e)
    {
      this.Dispose();
      CancellationTokenSource.Cancel();

      this.EventAggregator.GetEvent<PubSubEvent<ValidateResult>>().Unsubscribe(Validate);
    }

    internal LoopDataModel LDModel => LoopDataModel.Instance;
    protected abstract LoopGroupTypes UseType { get; }

    /// <summary>
    /// The source is created lazily on first access. Cancelling it during disposal therefore works
    /// even if nothing has used it yet.
    /// </summary>
    protected CancellationTokenSource CancellationTokenSource
    {
      get
      {
        if (_cancellationTokenSource == null)
          _cancellationTokenSource = new CancellationTokenSource();

        return _cancellationTokenSource;
      }
    }

    public ReactiveCommand UnloadedCommand { get; }


    public void Validate(ValidateResult r)
    {
      // Tabs for other loop types leave the shared result untouched.
      if (this.UseType != LDModel.SelectedLoopType)
      {
        r.Result = r.Result;
        return;
      }

      // Finds the INotifyDataErrorInfo objects among the tab's registered disposables and calls
      // ForceValidate on each by reflection when it exists. ToArray validates all of them before
      // Any stops at the first error, so every field shows its error. For example, an empty
      // FilePath gives HasErrors true, and r.Result becomes false.
      r.Result &= !ReactiveDisposable.OfType<INotifyDataErrorInfo>().Select(e =>
      {
        var method = e.GetType().GetMethod("ForceValidate");
        method?.Invoke(e, null);
        return e;
      }).ToArray().Any(e => e.HasErrors);
    }

    protected void UpdateHasErrorValue(bool hasError)
    {
      // Errors are recorded per loop type in the shared model.
      LDModel.UpdateHasErrorValue(UseType, hasError);
    }
  }
}
