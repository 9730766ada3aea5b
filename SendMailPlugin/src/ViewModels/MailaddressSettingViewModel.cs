using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using SendMailPlugin.Commons;

namespace SendMailPlugin.ViewModels
{
    /// <summary>
    /// 送信先の設定。Parameters: "Caption", "Value" (MailAddressData[]), "VariableList"; OK returns "Value".
    /// Each row holds comma separated addresses or one variable.
    /// </summary>
    public class MailaddressSettingViewModel : CommonDialogViewModelBase
    {
        public MailaddressSettingViewModel()
        {
            Addresses = new ReactiveCollection<VariableBinder>().AddTo(ReactiveDisposable);
            // New rows start empty, and Apply drops empty addresses, so a row left blank saves
            // nothing.
            AddCommand = new ReactiveCommand().WithSubscribe(() => Addresses.Add(new VariableBinder(string.Empty))).AddTo(ReactiveDisposable);
            RemoveCommand = new ReactiveCommand<VariableBinder>().WithSubscribe(b => Addresses.Remove(b)).AddTo(ReactiveDisposable);
            // OK only while no row has an error
            Addresses.ObserveElementObservableProperty(b => b.HasError).Select(_ => Unit.Default)
                .Merge(Addresses.CollectionChangedAsObservable().Select(_ => Unit.Default))
                .Subscribe(_ => EnableOk.Value = Addresses.All(b => !b.HasError.Value))
                .AddTo(ReactiveDisposable);
        }

        public ReactiveCollection<VariableBinder> Addresses { get; }

        public IList<IVariableParameter> VariableList { get; private set; } = new IVariableParameter[0];

        public ReactiveCommand AddCommand { get; }

        public ReactiveCommand<VariableBinder> RemoveCommand { get; }

        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            // A missing or null list keeps the empty array, so bindings never see null.
            if (parameters.TryGetValue<IList<IVariableParameter>>("VariableList", out var variableList) && variableList != null)
            {
                VariableList = variableList;
            }
            if (parameters.TryGetValue<MailAddressData[]>("Value", out var values) && values != null)
            {
                // Each stored MailAddressData becomes its own row.
                values.ToList().ForEach(v => Addresses.Add(new VariableBinder(v)));
            }
            // At least one row is always shown.
            if (!Addresses.Any())
            {
                Addresses.Add(new VariableBinder(string.Empty));
            }
            // VariableList has no change notification of its own, so it is raised here after
            // loading.
            RaisePropertyChanged(nameof(VariableList));
        }

        protected override IDialogParameters Apply()
        {
            var result = base.Apply();
            // Rows are flattened because one row can give several addresses, and blank ones are
            // dropped. With nothing left, an empty array is returned.
            result.Add("Value", Addresses.SelectMany(b => b.Value).Where(a => !string.IsNullOrEmpty(a.Value)).ToArray());
            return result;
        }
    }
}
