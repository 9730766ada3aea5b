using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels;
using WelveMex.ClickerAce.Builtin.Plugin.Variable.Attributes;
using WelveMex.ClickerAce.Builtin.Plugin.Variable.Commons;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Common;
using WelveMex.Validator;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable.ViewModels
{
    /// <summary>
    /// Edit dialog of the variable step: one tab per VariableTypeName.
    /// </summary>
    public class VariableViewModel : BuiltinEditDialogBaseViewModel<VariableRecord>
    {
        /// <summary>
        /// One row of the variable list.
        /// </summary>
        public class VariableItem : BindableBase
        {
            private string _name;
            public string Name
            {
                get => _name;
                set => SetProperty(ref _name, value);
            }

            private string _value;
            public string Value
            {
                get => _value;
                set => SetProperty(ref _value, value);
            }
        }

        public VariableViewModel()
        {
            // The help page is the product URL plus this relative path.
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/VariablePlugin";

            SelectedTabName = new ReactivePropertySlim<string>(VariableRecord.TabVariable).AddTo(ReactiveDisposer);
            SelectedVariable = new ReactivePropertySlim<VariableItem>().AddTo(ReactiveDisposer);

            AddCommand = new ReactiveCommand().WithSubscribe(() =>
            {
                // The default name is the row count plus one, e.g. 変数3 with two rows. Apply checks
                // names only for validity, not for repeats.
                var item = new VariableItem { Name = $"変数{Variables.Count + 1}" };
                Variables.Add(item);
                // The new row is selected so InsertSpecialCommand acts on it.
                SelectedVariable.Value = item;
            }).AddTo(ReactiveDisposer);
            RemoveCommand = new ReactiveCommand<VariableItem>().WithSubscribe(item => Variables.Remove(item)).AddTo(ReactiveDisposer);
            UpCommand = new ReactiveCommand<VariableItem>().WithSubscribe(item => Move(item, -1)).AddTo(ReactiveDisposer);
            DownCommand = new ReactiveCommand<VariableItem>().WithSubscribe(item => Move(item, 1)).AddTo(ReactiveDisposer);
            // Appends the placeholder to the value of the selected row.
            InsertSpecialCommand = SelectedVariable.Select(v => v != null).ToReactiveCommand<string>()
                .WithSubscribe(text => SelectedVariable.Value.Value += text).AddTo(ReactiveDisposer);

            ClipboardVariableName = new ReactiveProperty<string>("クリップボード").SetValidateAttribute(() => ClipboardVariableName).AddTo(ReactiveDisposer);
            CaptureVariableName = new ReactiveProperty<string>("キャプチャ").SetValidateAttribute(() => CaptureVariableName).AddTo(ReactiveDisposer);
            SelectedCaptureTarget = new ReactivePropertySlim<CaptureTargets>(CaptureTargets.Window).AddTo(ReactiveDisposer);

            // OK depends only on the clipboard and capture names; the variable rows are checked in
            // Apply instead.
            new[] { ClipboardVariableName.ObserveHasErrors, CaptureVariableName.ObserveHasErrors }
                .CombineLatestValuesAreAllFalse()
                .Subscribe(b => CanExecuteOk = b).AddTo(ReactiveDisposer);
        }

        public ReactivePropertySlim<string> SelectedTabName { get; }

        public ObservableCollection<VariableItem> Variables { get; } = new ObservableCollection<VariableItem>();

        public ReactivePropertySlim<VariableItem> SelectedVariable { get; }

        public ReactiveCommand AddCommand { get; }

        public ReactiveCommand<VariableItem> RemoveCommand { get; }

        public ReactiveCommand<VariableItem> UpCommand { get; }

        public ReactiveCommand<VariableItem> DownCommand { get; }

        public ReactiveCommand<string> InsertSpecialCommand { get; }

        /// <summary>
        /// Label and placeholder of each special value.
        /// </summary>
        public static KeyValuePair<string, string>[] SpecialConstraintList { get; } = Enum.GetValues(typeof(SpecialConstraints)).OfType<SpecialConstraints>()
            .Select(c => c.GetEnumValueAttribute<SpecialConstraintAttribute>(true))
            .Select(a => new KeyValuePair<string, string>(a.Label, a.Placeholder)).ToArray();

        [RequiredValidator(ErrorMessage = "必須入力")]
        [VariableNameValidator]
        public ReactiveProperty<string> ClipboardVariableName { get; }

        [RequiredValidator(ErrorMessage = "必須入力")]
        [VariableNameValidator]
        public ReactiveProperty<string> CaptureVariableName { get; }

        public static KeyValuePair<CaptureTargets, string>[] CaptureTargetList { get; } =
        {
            new KeyValuePair<CaptureTargets, string>(CaptureTargets.Window, "アクティブウィンドウ"),
            new KeyValuePair<CaptureTargets, string>(CaptureTargets.MainDisplay, "メインディスプレイ"),
        };

        public ReactivePropertySlim<CaptureTargets> SelectedCaptureTarget { get; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // A new record keeps the defaults: the variable tab, the default names and the Window
            // target.
            if (!IsNew)
            {
                // A saved record without a type name opens the variable tab.
                SelectedTabName.Value = Value.VariableTypeName ?? VariableRecord.TabVariable;
                Value.VariableList?.ForEach(v => Variables.Add(new VariableItem { Name = v.Name, Value = v.VariableValue?.ToString() }));
                if (Value.VarClipboard != null)
                {
                    ClipboardVariableName.Value = Value.VarClipboard.Name;
                }

                if (Value.VarCaptureTarget != null)
                {
                    CaptureVariableName.Value = Value.VarCaptureTarget.Name;
                    // The target is restored only together with the capture variable.
                    SelectedCaptureTarget.Value = Value.CaptureTarget;
                }
            }

            // At least one row always exists, so the variable tab never opens empty.
            if (!Variables.Any())
            {
                AddCommand.Execute();
            }

            // A null name raises the change for every property, refreshing all bindings at once.
            RaisePropertyChanged(null);
        }

        protected override VariableRecord Apply()
        {
            // Only the members of the selected tab are filled; input on the other tabs is
            // discarded. An unknown tab name gives a record with only VariableTypeName.
            var record = new VariableRecord { VariableTypeName = SelectedTabName.Value };
            switch (SelectedTabName.Value)
            {
                case VariableRecord.TabVariable:
                    // Every row needs a valid name.
                    if (Variables.Any(v => string.IsNullOrEmpty(v.Name) || !new VariableNameValidator().IsValid(v.Name)))
                    {
                        return null;
                    }

                    // Values are kept as typed, so inserted placeholders stay as text.
                    record.VariableList = Variables.Select(v => new VariableParameter(VariableMode.Get, v.Name, v.Value)).ToList();
                    break;

                case VariableRecord.TabClipBoard:
                    record.VarClipboard = new VariableParameter(VariableMode.Get, ClipboardVariableName.Value);
                    break;

                case VariableRecord.TabScreenCapture:
                    // The capture variable is typed as Bitmap, unlike the Get mode parameters of
                    // the other tabs.
                    record.VarCaptureTarget = new WelveMex.ClickerAce.Plugin.VariableParameter(CaptureVariableName.Value, typeof(System.Drawing.Bitmap));
                    record.CaptureTarget = SelectedCaptureTarget.Value;
                    break;
            }

            return record;
        }

        private void Move(VariableItem item, int offset)
        {
            var index = Variables.IndexOf(item);
            // Moves past either end are ignored, e.g. with 3 rows, index 2 and offset +1 nothing
            // changes; an item not in the list is ignored too.
            if (index < 0 || index + offset < 0 || Variables.Count <= index + offset)
            {
                return;
            }

            Variables.Move(index, index + offset);
        }
    }
}
