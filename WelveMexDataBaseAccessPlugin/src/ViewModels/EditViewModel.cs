/*
 * Backs the edit dialog for a query step. OnDialogOpened fills the connection candidates from the
 * parent variables and either loads an existing record or picks a default. Apply then builds a new
 * PluginRecord from the validated fields. DbDefinition is checked against the candidate list, so
 * OnDialogOpened must run before that check means anything. Every reactive member is registered in
 * ReactiveDisposer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Reactive.Disposables;
using Prism.Services.Dialogs;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Validator;
using WelveMex.Validator.Numerics;
using WelveMex.Wpf.Framework.Exceptions;
using WelveMex.Wpf.Framework.Services;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Unity;

namespace WelveMex.DataBaseAccessPlugin.ViewModels
{
    public class EditViewModel : EditDialogBaseViewModel<PluginRecord>
    {
        private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        public EditViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/DataBaseAccessPlugin";

            VariableCandidateList = new ReactiveCollection<IVariableParameter>().AddTo(ReactiveDisposer);

            DbDefinition = new ReactiveProperty<string>()
                    .SetValidateAttribute(() => DbDefinition)
                    .SetValidateNotifyError(d =>
                    {
                        // Candidates are added only in OnDialogOpened, so a name is valid only if
                        // it matches a DbConnection variable passed in as ParentVariableList.
                        if (!VariableCandidateList.Any(v => v.Name == d)) return "接続定義された名前が見つかりません。";
                        return null;
                    })
                    .AddTo(ReactiveDisposer);
            SqlText = new ReactiveProperty<string>().SetValidateAttribute(() => SqlText).AddTo(ReactiveDisposer);
            // Starts at 5, the same fallback used when loading and applying an unlimited timeout.
            SqlTimeout = new ReactiveProperty<int?>(5)
                .SetValidateAttribute(() => SqlTimeout)
                .AddTo(ReactiveDisposer);
            // New steps start with the timeout unlimited.
            IsTimeoutUnlimited = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);
            VariableList = new ReactivePropertySlim<IVariableParameter[]>().AddTo(ReactiveDisposer);

        }

        [Dependency]
        public IDialogService DialogService { get; set; }

        [Dependency]
        public ICommonDialogService CommonDialogService { get; set; }

        public ReactiveCollection<IVariableParameter> VariableCandidateList { get; }

        public ReactiveProperty<string> DbDefinition { get; }

        [RequiredValidator(ErrorMessage = @"必須入力")]
        public ReactiveProperty<string> SqlText { get; }

        /// <summary>
        /// Accepts integers from 0 up to int.MaxValue.
        /// </summary>
        [IntegerRangeValidator(0, int.MaxValue, ErrorMessage = @"整数で指定してください")]
        public ReactiveProperty<int?> SqlTimeout { get; }

        public ReactivePropertySlim<bool> IsTimeoutUnlimited { get; }

        public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }


        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            if (parameters.ContainsKey(@"VariableList"))
            {
                var variables = parameters.GetValue<IVariableParameter[]>(@"VariableList");
                // Keeps only the variables whose ValueType is null.
                VariableList.Value = variables.Where(v => v.ValueType == null).ToArray();
            }

            if (parameters?.ContainsKey(@"ParentVariableList") == true)
            {
                var variables = parameters.GetValue<IVariableParameter[]>(@"ParentVariableList");
                // The type check uses exact equality, so a variable typed as a subclass of
                // DbConnection is not added as a candidate.
                variables.Where(v => v.ValueType == typeof(DbConnection)).ToList().ForEach(VariableCandidateList.Add);
            }

            // This check runs after VariableList is filled, and it blocks the dialog when there is
            // no connection variable to choose from.
            if (!VariableCandidateList.Any())
            {
                throw new MessageException(MessageException.MessageLevel.Warn, "ODBC接続設定がありません。\nこの操作は[ODBC接続設定]操作グループの中に追加してください。", false);
            }

            if (!IsNew)
            {
                if (Value == null) throw new ArgumentNullException();
                DbDefinition.Value = Value.DbDefinision;
                SqlText.Value = Value.SqlText;
                // When the stored step is unlimited, the timeout field shows 5 instead of the
                // stored number, because Apply always saves 5 in that case.
                SqlTimeout.Value = Value.TimeoutUnlimited ? 5 : Value.SqlTimeout;
                IsTimeoutUnlimited.Value = Value.TimeoutUnlimited;
            }
            else
            {
                // The check above guarantees at least one candidate, so a new step starts with the
                // first candidate's name and never with null.
                DbDefinition.Value = VariableCandidateList.FirstOrDefault()?.Name;
            }

            // Passing null raises a change notification for every property, which refreshes the
            // whole view.
            RaisePropertyChanged(null);
        }

        protected override PluginRecord Apply()
        {
            // For example, with unlimited on and 30 entered, the record stores TimeoutUnlimited
            // true and SqlTimeout 5. With unlimited off and an empty field, the null value also
            // becomes 5.
            return new PluginRecord
            {
                DbDefinision = DbDefinition.Value,
                SqlText = SqlText.Value,
                TimeoutUnlimited = IsTimeoutUnlimited.Value,
                SqlTimeout = IsTimeoutUnlimited.Value ? 5 : SqlTimeout.Value.GetValueOrDefault(5),
            };
        }

    }
}
