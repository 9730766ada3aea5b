/*
 * Serves as the dialog view model for editing a loop group record. It binds dialog-level settings
 * to the shared LoopDataModel. When the dialog opens, it passes the variable list and the edited
 * record to the model. The OK button follows the model's error flag, and applying first asks every
 * tab to validate before the model builds the record.
 */
using WelveMex.Wpf.Framework.ViewModels;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Reactive.Linq;

using System.Windows;


using Reactive.Bindings;
using Reactive.Bindings.Extensions;


using UI = WelveMex.ClickerAce.Plugin;



using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Plugin.ViewModels;
using System.Reactive.Disposables;
using WelveMex.ClickerAce.Plugin.Commons;
using Prism.Events;
using Unity;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.PubSubEvents;
using WelveMex.Common;
using WelveMex.ClickerAce.Library;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.ViewModels
{
  internal class LoopEditViewModel : EditDialogBaseViewModel<LoopGroupRecord>
  {

    /// <summary>
    /// Owns every subscription and also the model itself. It is disposed when the dialog closes.
    /// </summary>
    private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();



    public LoopEditViewModel()
    {
      this.HelpUrl = $"{CAPluginUtils.ClickerAceUrl}help/LoopGroupPlugin";
      this.EnableLicense = LicenseSetting.ObserveProperty(m => m.EnableLicense).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
      this.SelectedLoopType = LDModel.ToReactivePropertySlimAsSynchronized(m => m.SelectedLoopType).AddTo(ReactiveDisposer);
      this.WaitTime = LDModel.ToReactivePropertyAsSynchronized(m=>m.WaitTime).AddTo(ReactiveDisposer);

      this.HasErrors = LDModel.ObserveProperty(m => m.HasErrors).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
      // Closing the dialog also disposes the model. Tab view models listen to its Disposed event
      // to tear themselves down.
      LDModel.AddTo(ReactiveDisposer);
      this.HasErrors.Subscribe((hasErrors) =>
      {
        // OK is enabled only while the model reports no errors.
        this.CanExecuteOk = !hasErrors;
      }).AddTo(ReactiveDisposer);
    }

    [Dependency]
    public IEventAggregator EventAggregator { get; set; }

    private LoopDataModel LDModel => LoopDataModel.Instance;
    private LicenseSetting LicenseSetting => SettingManager.Instance.LicenseSetting;
    

    public ReactivePropertySlim<LoopGroupTypes> SelectedLoopType { get; }

    public ReactiveProperty<TimeSpan> WaitTime { get; }

    public ReadOnlyReactivePropertySlim<bool> EnableLicense { get; }
    public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
      base.OnDialogOpened(parameters);
      if (parameters != null && parameters.ContainsKey("VariableList"))
      {
        // Only variables with a null ValueType are kept for the tabs.
        LDModel.VariableParameters.Value = parameters.GetValue<UI.IVariableParameter[]>("VariableList").Where(v => v.ValueType == null).ToArray();
      }
      LDModel.IsNew = this.IsNew;
      // IsNew is set before Initialize. A new record passes null instead of Value.
      LDModel.Initialize(this.IsNew ? null : Value, this.EditingPlanFilePath);
      // A null property name tells WPF that every binding should refresh after the model has been
      // reinitialized.
      this.RaisePropertyChanged(null);
    }

    public override void OnDialogClosed()
    {
      base.OnDialogClosed();
      this.ReactiveDisposer.Dispose();
    }

    protected override LoopGroupRecord Apply()
    {
      var ev = new ValidateResult();
      // Prism delivers to the tab view models' default subscriptions on the publishing thread, so
      // ev.Result already holds every tab's verdict when Publish returns.
      EventAggregator.GetEvent<PubSubEvent<ValidateResult>>().Publish(ev);

      if (!ev.Result)
        return null;

      // Builds the record only for the loop type currently selected.
      return LDModel.CreateRecord(this.SelectedLoopType.Value);
    }
  }
}
