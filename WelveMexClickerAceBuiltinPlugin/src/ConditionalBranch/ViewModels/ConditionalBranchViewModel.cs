/*
 * Backs the edit dialog for a conditional-branch record: the user picks a variable, a condition
 * type, a target value or target variable, a regex flag, an image match rate, the operation to
 * jump to on failure and a wait time. Derived read-only properties decide what is visible and
 * editable from the selected condition type's attributes. Choosing a variable filters the
 * condition list to the types matching its value type. OnDialogOpened must run before editing: it
 * requires a non-empty variable list, then loads the record or defaults. Apply turns the UI state
 * into a new or cloned record, and the failure target arrives through an aggregated dialog-result
 * event.
 */
using WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels;
using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.Exceptions;
using WelveMex.Common;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commands;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Operations;
using WelveMex.Validator;
using WelveMex.Wpf.Framework.Exceptions;
using Prism.Events;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Unity;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.ViewModels
{
    public class ConditionalBranchViewModel : BuiltinEditDialogBaseViewModel<ConditionalBranchRecord>
    {
        /// <summary>
        /// 条件種別
        /// </summary>
        public class ConditionTypeHolder : Prism.Mvvm.BindableBase
        {
            /// <summary>
            /// Title falls back to an empty string when the enum value lacks ConditionsAttribute;
            /// TargetType stays null when it lacks TargetTypeAttribute.
            /// </summary>
            public ConditionTypeHolder(ConditionTypes condition, bool isVisible = true)
            {
                var condAtt = condition.GetEnumValueAttribute<ConditionsAttribute>(true);
                Title = condAtt?.Name ?? string.Empty;
                CondType = condition;
                IsVisible = isVisible;

                var targetAtt = condition.GetEnumValueAttribute<TargetTypeAttribute>(true);
                TargetType = targetAtt?.TargetType;
            }

            /// <summary>
            /// 名称
            /// </summary>
            public string Title
            {
                get => _title;
                private set => SetProperty(ref _title, value);
            }
            private string _title;

            /// <summary>
            /// 条件区分
            /// </summary>
            public ConditionTypes CondType
            {
                get => condType;
                private set => SetProperty(ref condType, value);
            }
            private ConditionTypes condType;

            /// <summary>
            /// Enable
            /// </summary>
            public bool IsVisible
            {
                get => _isVisible;
                set => SetProperty(ref _isVisible, value);
            }
            private bool _isVisible;

            /// <summary>
            /// A null TargetType marks a condition not tied to a value type;
            /// ConditionalVariableEvent shows such conditions only when the variable's type matches
            /// no typed condition.
            /// </summary>
            public Type TargetType { get; }
        }

        /// <summary>
        /// Used only for its type name in the help URL and to look up the regex error message.
        /// </summary>
        private ConditionalBranchPlugin PluginInstance { get; } = new ConditionalBranchPlugin();

        public ConditionalBranchViewModel(IEventAggregator eventAggregator)
        {
            // ヘルプURLを設定
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/" + PluginInstance.GetType().Name;

            // One holder per ConditionTypes value, all visible at first; the first entry becomes
            // the default type for a new record.
            ConditionCandidates = new ReactiveCollection<ConditionTypeHolder>().AddTo(ReactiveDisposer);
            Enum.GetValues(typeof(ConditionTypes)).OfType<ConditionTypes>()
                .Select(c => new ConditionTypeHolder(c)).ToList()
                .ForEach(ConditionCandidates.Add);

            // 分岐先の操作
            SelectedBranchOperation = new ReactiveProperty<IOperateInfo>().SetValidateAttribute(() => SelectedBranchOperation).AddTo(ReactiveDisposer);

            // 条件種別
            SelectedConditionType = new ReactivePropertySlim<ConditionTypes>().AddTo(ReactiveDisposer);

            // 現状の条件値の取得が画像の場合の判定
            IsBitmapType = SelectedConditionType
                .Select(c => ConditionCandidates.FirstOrDefault(h => h.CondType == c)?.TargetType == typeof(Bitmap))
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);

            // 一致率
            BitmapMatchRate = new ReactivePropertySlim<int>(95).AddTo(ReactiveDisposer);

            // 一致率がEnableであるかどうかの判定
            EnableBitmapMatchRate = SelectedConditionType.Select(t => t == ConditionTypes.RateMatch)
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            // 条件となる変数
            ConditionalVariable = new ReactiveProperty<string>().AddTo(ReactiveDisposer);
            // The list is filled before this subscription so the filter has candidates to work on.
            // The first call passes the current value, null, which never reads VariableList,
            // created further down.
            ConditionalVariable.Subscribe(ConditionalVariableEvent).AddTo(ReactiveDisposer);

            // 条件値の有効無効
            CanEditableConditionalValues = SelectedConditionType
                .Select(v => ConditionCandidates.FirstOrDefault(c => c.CondType == v)?.TargetType == typeof(bool))
                .Inverse()
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            // 変数名、値の設定
            ConditionTargetValue = new ReactiveProperty<string>()
                .SetValidateNotifyError(value =>
                {
                    // Validation passes when the value is not editable, is empty, or regex is off;
                    // only otherwise is the text parsed as a pattern.
                    if (!CanEditableConditionalValues.Value)
                        return null;
                    if ((value ?? string.Empty).Equals(string.Empty))
                        return null;
                    // IsUseRegex is assigned below this point, so the ?. makes any earlier
                    // validation treat regex as off.
                    if (IsUseRegex?.Value != true)
                        return null;
                    try
                    {
                        // The Regex is discarded; only whether construction throws matters.
                        _ = new Regex(value, RegexOptions.Compiled);
                        return null;
                    }
                    catch
                    {
                        // Any parse failure becomes the plugin's message for its
                        // RegexCompiledException error code.
                        return PluginInstance.GetErrorMessage(new BuiltinPluginException((int)ConditionalBranchPlugin.OperateError.RegexCompiledException));
                    }
                })
                .AddTo(ReactiveDisposer);
            // Holds the target for image-typed conditions, while ConditionTargetValue holds it for
            // all others; both end up in the same record field.
            ConditionTargetVariableValue = new ReactiveProperty<string>().AddTo(ReactiveDisposer);
            // The validator reads editability and the regex flag, neither of which changes the
            // text itself, so each change forces a revalidation.
            CanEditableConditionalValues.Subscribe(_ => ConditionTargetValue.ForceValidate()).AddTo(ReactiveDisposer);

            // 正規表現
            IsUseRegex = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposer);
            IsUseRegex.Subscribe(_ => ConditionTargetValue.ForceValidate()).AddTo(ReactiveDisposer);

            // True only when the target value is editable and the selected type carries no
            // DisableUseRegexAttribute.
            CanUseRegex = new IObservable<bool>[]
                {
                    CanEditableConditionalValues,
                    SelectedConditionType
                        .Select(c => c.GetEnumValueAttribute<DisableUseRegexAttribute>(true) == null)
                }
                .CombineLatestValuesAreAllTrue()
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            FailureToOperationText = SelectedBranchOperation.Select(o => o?.FlowTitle)
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // Any OK result published on this event with a "Value" parameter of type IOperateInfo
            // becomes the failure target; other results are ignored.
            eventAggregator.GetEvent<PubSubEvent<IDialogResult>>().Subscribe(res =>
            {
                if (res?.Result == ButtonResult.OK && res.Parameters.TryGetValue("Value", out IOperateInfo operation))
                {
                    SelectedBranchOperation.Value = operation;
                }
            }).AddTo(ReactiveDisposer);

            // 待機時間
            WaitTime = new ReactiveProperty<TimeSpan>(TimeSpan.Zero).AddTo(ReactiveDisposer);

            // 変数List
            VariableList = new ReactivePropertySlim<IVariableParameter[]>().AddTo(ReactiveDisposer);

            // 未入力項目の状態
            HasErrors = new IObservable<bool>[]
                {
                    ConditionTargetValue.ObserveHasErrors,
                    SelectedBranchOperation.ObserveHasErrors,
                    WaitTime.ObserveHasErrors
                }
                .CombineLatestValuesAreAllFalse()
                .Inverse().ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // OK is enabled only while the target value, failure operation and wait time all
            // report no errors; for example, an unset failure operation fails its
            // RequiredValidator, so HasErrors turns true and OK is disabled.
            HasErrors.Subscribe(r => CanExecuteOk = !r).AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// Set only from the dialog parameters; it supplies the names and value types that drive
        /// condition filtering.
        /// </summary>
        public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }

        /// <summary>
        /// 条件項目リスト
        /// </summary>
        public ReactiveCollection<ConditionTypeHolder> ConditionCandidates { get; private set; }

        /// <summary>
        /// 条件変数
        /// </summary>
        public ReactiveProperty<string> ConditionalVariable { get; }

        /// <summary>
        /// 条件となる値
        /// </summary>
        public ReactivePropertySlim<ConditionTypes> SelectedConditionType { get; }

        /// <summary>
        /// 条件に設定する値
        /// </summary>
        public ReactiveProperty<string> ConditionTargetValue { get; }

        /// <summary>
        /// 条件に設定する変数
        /// </summary>
        public ReactiveProperty<string> ConditionTargetVariableValue { get; }

        /// <summary>
        /// 正規表現
        /// </summary>
        public ReactivePropertySlim<bool> IsUseRegex { get; }

        /// <summary>
        /// 正規表現の利用可不
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> CanUseRegex { get; }

        /// <summary>
        /// 失敗時の移動先
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須項目")]
        public ReactiveProperty<IOperateInfo> SelectedBranchOperation { get; }

        /// <summary>
        /// 条件値の有効無効
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> CanEditableConditionalValues { get; }

        /// <summary>
        /// ClickerAceコマンドクラス
        /// </summary>
        [Dependency]
        public IClickerAceCommands ClickerAceCommands { get; set; }

        /// <summary>
        /// 失敗時の移動先
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> FailureToOperationText { get; }

        /// <summary>
        /// 待機時間
        /// </summary>
        public ReactiveProperty<TimeSpan> WaitTime { get; }

        /// <summary>
        /// 入力エラーの有無
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        /// <summary>
        /// 現状の条件値がBitmap型であるかどうかの取得
        /// </summary>
        /// <returns>現状の条件値がBitmap型である可否</returns>
        public ReadOnlyReactivePropertySlim<bool> IsBitmapType { get; }

        /// <summary>
        /// 画像一致率
        /// </summary>
        public ReactivePropertySlim<int> BitmapMatchRate { get; }

        /// <summary>
        /// 画像一致率がEnableであるかどうかの取得
        /// </summary>
        /// <returns>画像一致率の有効無効</returns>
        public ReadOnlyReactivePropertySlim<bool> EnableBitmapMatchRate { get; }

        /// <summary>
        /// ダイアログロード
        /// </summary>
        /// <param name="parameters">パラメータ</param>
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            if (parameters.ContainsKey("VariableList"))
            {
                var variables = parameters.GetValue<IVariableParameter[]>("VariableList");
                // ToArray puts a separate array into the property rather than the caller's.
                VariableList.Value = variables?.ToArray();
            }
            // Checked for new and existing records alike, so the dialog cannot be used without at
            // least one variable, and the First() calls below cannot run on an empty list.
            if (VariableList.Value?.Any() != true)
            {
                throw new MessageException(MessageException.MessageLevel.Warn, "変数が設定されていません。");
            }

            if (!IsNew)
            {
                // 読み込んだ設定値をUIに設定する
                ConditionalVariable.Value = Value.VarConditionValue.Name;
                // The variable is set first because that runs ConditionalVariableEvent, which may
                // switch to the first visible type; setting the stored type afterwards overrides
                // that choice.
                SelectedConditionType.Value = Value.ConditionType;
                // IsBitmapType updates synchronously from SelectedConditionType, so it already
                // reflects the type loaded on the line above.
                if (!IsBitmapType.Value)
                {
                    ConditionTargetValue.Value = Value.ConditionTargetValue;
                }
                else
                {
                    ConditionTargetVariableValue.Value = Value.ConditionTargetValue;
                    // A record without a stored rate gets 95, the same default as the constructor.
                    BitmapMatchRate.Value = Value.BitmapMatchRate ?? 95;
                }
                IsUseRegex.Value = Value.IsUseRegex;
                SelectedBranchOperation.Value = Value.FailureTo;
                WaitTime.Value = Value.WaitTime;
            }
            else
            {
                // 各項目の初期値設定
                SelectedConditionType.Value = ConditionCandidates.First().CondType;
                // Setting the variable after the type lets the filter replace the default type
                // with the first visible one when that type is hidden for this variable's value
                // type.
                ConditionalVariable.Value = VariableList.Value?.First()?.Name;
                BitmapMatchRate.Value = 95;
            }

            // A null property name notifies every property, so all bindings refresh after loading.
            RaisePropertyChanged(null);
        }

        protected override ConditionalBranchRecord Apply()
        {
            // An error state or a variable name for which IsEmpty holds yields null instead of a
            // record.
            if (HasErrors.Value)
                return null;
            if (ConditionalVariable.Value.IsEmpty())
                return null;

            // Edits go to the object returned by Clone() instead of being written to Value
            // directly.
            var record = IsNew ? new ConditionalBranchRecord()
                : (ConditionalBranchRecord)Value.Clone();

            // Only the variable's name is stored; the value argument is passed as null.
            record.VarConditionValue = new VariableParameter(ConditionalVariable.Value, null);
            record.ConditionType = SelectedConditionType.Value;
            record.IsUseRegex = IsUseRegex.Value;
            record.FailureTo = SelectedBranchOperation.Value;
            record.WaitTime = WaitTime.Value;
            // Image conditions take their target from the variable field plus the match rate;
            // other conditions take the text field and leave BitmapMatchRate as created or cloned.
            if (!IsBitmapType.Value)
            {
                record.ConditionTargetValue = ConditionTargetValue.Value;
            }
            else
            {
                record.ConditionTargetValue = ConditionTargetVariableValue.Value;
                record.BitmapMatchRate = BitmapMatchRate.Value;
            }

            return record;
        }

        /// <summary>
        /// 条件に利用可能なデータ型の取得
        /// </summary>
        /// <param name="value">条件値</param>
        private void ConditionalVariableEvent(string value)
        {
            // Without candidates there is nothing to filter or select.
            if (!ConditionCandidates.Any())
                return;

            Type targetType = null;
            if (value != null)
                targetType = VariableList.Value?.FirstOrDefault(c => c.Name == value)?.ValueType;

            // Fallback when the variable is unknown or its type matches no condition: only untyped
            // and bool conditions are shown.
            if (targetType == null || !ConditionCandidates.Any(c => c.TargetType == targetType))
            {
                ConditionCandidates.ToList().ForEach(c => c.IsVisible = c.TargetType == null || c.TargetType == typeof(bool));
            }
            else
            {
                // When typed conditions match, only those are shown and untyped ones are hidden;
                // for a Bitmap variable only conditions tagged with typeof(Bitmap) stay visible.
                ConditionCandidates.ToList().ForEach(c => c.IsVisible = c.TargetType == targetType);
            }

            // If filtering hid the current selection, the first visible condition in list order is
            // selected instead.
            if (ConditionCandidates.FirstOrDefault(c => c.CondType == SelectedConditionType.Value)?.IsVisible == false)
            {
                SelectedConditionType.Value = ConditionCandidates.FirstOrDefault(c => c.IsVisible).CondType;
            }
        }
    }
}
