/*
 * Backs the edit dialog for a log-output step. The constructor creates the reactive properties,
 * adds all of them to ReactiveDisposer, and enables OK only while neither LogMessage nor
 * ConditionalVariable reports validation errors. OnDialogOpened splits the host's "VariableList"
 * parameter into variables with no value type and PluginLogging-typed candidates that can hold log
 * settings. It then fills the fields either with the first candidate for a new step or with the
 * existing record's values. Apply builds a new LogOutputRecord from the current values; that
 * record is what LogOutputPlugin.Action later executes.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Common;
using WelveMex.LogOutputPlugin.Commons;
using WelveMex.Validator;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Unity;

namespace WelveMex.LogOutputPlugin.ViewModels
{
    /// <summary>
    /// ログ出力編集ビューモデル
    /// </summary>
    public class LogOutputViewModel : EditDialogBaseViewModel<LogOutputRecord>
    {
        /// <summary>
        /// Owns every reactive object and the OK-button subscription created in the constructor;
        /// disposing it tears all of them down together.
        /// </summary>
        public CompositeDisposable ReactiveDisposer = new CompositeDisposable();

        /// <summary>
        /// LogMessage has no validator attached, so in practice the required ConditionalVariable
        /// decides whether OK is enabled.
        /// </summary>
        public LogOutputViewModel()
        {
            // ヘルプ URL
            HelpUrl = $"{CAPluginUtils.ClickerAceUrl}help/LogOutputPlugin";

            // 使用変数
            VariableCandidateList = new ReactiveCollection<IVariableParameter>().AddTo(ReactiveDisposer);
            // 判定変数
            ConditionalVariable = new ReactiveProperty<string>()
                .SetValidateAttribute(() => ConditionalVariable).AddTo(ReactiveDisposer);
            // log メッセージ
            LogMessage = new ReactiveProperty<string>().AddTo(ReactiveDisposer);
            // ログレベル
            OutputLogLevel = new ReactivePropertySlim<LogLevel>(LogLevel.Info).AddTo(ReactiveDisposer);

            // 使用可変数リスト
            VariableList = new ReactivePropertySlim<IVariableParameter[]>().AddTo(ReactiveDisposer);

            // 「OK」ボタン活性制御
            new[] { LogMessage.ObserveHasErrors, ConditionalVariable.ObserveHasErrors }
                .CombineLatestValuesAreAllFalse()
                .Subscribe(b => CanExecuteOk = b)
                .AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// ダイアログオープン時の処理
        /// ダイアログで利用するパラメータを初期化する。
        /// </summary>
        /// <param name="parameters">ダイアログに渡されたパラメータ</param>
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // The base handling runs first; IsNew and Value, read below, come from the base class.
            base.OnDialogOpened(parameters);

            // With null parameters, or without the "VariableList" key, the candidate list stays
            // empty, so a new step gets a null ConditionalVariable and the required validator
            // keeps OK disabled.
            if (parameters != null)
            {
                if (parameters.ContainsKey("VariableList"))
                {
                    // パラメータを取得
                    var variableList = parameters.GetValue<IVariableParameter[]>("VariableList");

                    // 変数リスト
                    VariableList.Value =
                        (from v in variableList where v.ValueType == null select v).ToArray();
                    // 変数候補リスト
                    (from v in variableList where v.ValueType == typeof(PluginLogging) select v)
                        .ToList().ForEach(VariableCandidateList.Add);
                }
            }

            // For a new step the first PluginLogging candidate is preselected, or null if there is
            // none.
            if (IsNew)
            {
                // 先頭のものを条件変数に適用
                ConditionalVariable.Value = VariableCandidateList.FirstOrDefault()?.Name;
            }
            else
            {
                // When editing, the existing record's values are copied into the bound properties.
                ConditionalVariable.Value = Value.LogSettingVariableName;
                LogMessage.Value = Value.LogMessage;
                OutputLogLevel.Value = Value.LogLevel;
            }

            // プロパティ更新を通知して表示を整理する
            RaisePropertyChanged(null);
        }

        /// <summary>
        /// 記録に適用
        /// </summary>
        protected override LogOutputRecord Apply()
        {
            // A new record is returned rather than a change to Value; unset reactive values carry
            // over as-is, for example a null message.
            return new LogOutputRecord()
            {
                LogSettingVariableName = ConditionalVariable.Value,
                LogMessage = LogMessage.Value,
                LogLevel = OutputLogLevel.Value
            };
        }

        /// <summary>
        /// ログレベル辞書
        /// </summary>
        public static Dictionary<string, LogLevel> DicLogLevel { get; } =
            ((LogLevel[])Enum.GetValues(typeof(LogLevel))).ToDictionary(l => l.GetEnumValueAttribute<LogLevelAttribute>(true).Title, l => l);

        /// <summary>
        /// 使用可能な変数一覧
        /// </summary>
        public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }
        /// <summary>
        /// 使用可能な変数一覧
        /// </summary>
        public ReactiveCollection<IVariableParameter> VariableCandidateList { get; }

        /// <summary>
        /// ダイアログサービス
        /// </summary>
        [Dependency]
        public IDialogService DialogService { get; set; }

        /// <summary>
        /// 条件判定変数
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> ConditionalVariable { get; }

        /// <summary>
        /// メッセージ
        /// </summary>
        public ReactiveProperty<string> LogMessage { get; }

        /// <summary>
        /// ログレベル
        /// </summary>
        public ReactivePropertySlim<LogLevel> OutputLogLevel { get; }
    }
}
