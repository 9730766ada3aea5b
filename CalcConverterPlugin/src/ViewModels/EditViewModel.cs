/*
 * The view model for the plugin's edit dialog holds the formula and the result-variable name as
 * validated reactive properties. The constructor wires up their validation and an aggregated
 * HasErrors flag. OnDialogOpened fills the variable list and, when editing, loads the existing
 * record. Apply turns the current inputs into a new PluginRecord unless validation fails, and
 * OnDialogClosed disposes every subscription created in the constructor.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.ClickerAce.Library.Commons;
using WelveMex.Validator;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using Unity;

namespace CalcConverterPlugin.ViewModels
{
    public class EditViewModel : EditDialogBaseViewModel<PluginRecord>
    {
        /// <summary>
        /// Collects every reactive property and subscription built in the constructor so that
        /// OnDialogClosed can dispose them all together.
        /// </summary>
        private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        [Dependency]
        public IDialogService DialogService { get; set; }

        #region Properties

        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> FormulaText { get; }

        /// <summary>
        /// The formula's validation message, shown above the formula; null while it is valid.
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> FormulaTextErrorMessage { get; }

        [RequiredValidator(ErrorMessage = "必須入力")]
        [VariableNameValidator]
        public ReactiveProperty<string> VariableName { get; }

        public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }

        private ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        #endregion

        public EditViewModel() : base()
        {
            HelpUrl = $"{CAceUtils.ClickerAceUrl}help/CalcConverterPlugin";

            FormulaText =
                new ReactiveProperty<string>().SetValidateAttribute(() => FormulaText)
                                              .SetValidateNotifyError(v =>
                                              {
                                                  // Empty input gets no custom error here; that case
                                                  // is left to the required attribute.
                                                  if (string.IsNullOrEmpty(v))
                                                  {
                                                      return null;
                                                  }

                                                  try
                                                  {
                                                      // Each %name% token is replaced with 1 so the syntax
                                                      // can be checked without real variable values. For
                                                      // example, "%a% * (2 + 3)" is evaluated as "1 * (2 +
                                                      // 3)" and passes, while "%a% *" throws and yields
                                                      // the error message.
                                                      var exp = new NCalc.Expression(VARIABLE_PATTERN.Replace(v, "1"));
                                                      exp.Evaluate();
                                                  }
                                                  catch
                                                  {
                                                      return "計算式に誤りがあります。";
                                                  }
                                                  return null;
                                              })
                                              .AddTo(ReactiveDisposer);
            FormulaTextErrorMessage = FormulaText.ObserveValidationErrorMessage()
                                              .ToReadOnlyReactivePropertySlim()
                                              .AddTo(ReactiveDisposer);

            // Starts with a default name, so a new record has a target variable without any user
            // input.
            VariableName =
                new ReactiveProperty<string>("計算結果", ReactivePropertyMode.Default)
                                              .SetValidateAttribute(() => VariableName)
                                              .AddTo(ReactiveDisposer);

            // Receives the variables passed in by the dialog opener and stays null when none are
            // passed.
            VariableList = new ReactivePropertySlim<IVariableParameter[]>(mode: ReactivePropertyMode.Default)
                                            .AddTo(ReactiveDisposer);

            // True while either input has validation errors. The combined values are all false
            // only when both inputs are error-free, and Inverse flips that result.
            HasErrors =
                new IObservable<bool>[]
                {
                    FormulaText.ObserveHasErrors,
                    VariableName.ObserveHasErrors,
                }.CombineLatestValuesAreAllFalse()
                 .Inverse()
                 .ToReadOnlyReactivePropertySlim()
                 .AddTo(ReactiveDisposer);
        }

        #region EditDialogBaseViewModel members

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // Only variables whose ValueType is null are kept in the list.
            if (parameters?.ContainsKey(nameof(VariableList)) == true)
            {
                var variables = parameters.GetValue<IVariableParameter[]>(nameof(VariableList));
                VariableList.Value = variables
                                         .Where(v => v.ValueType == null)
                                         .ToArray();
            }

            // When editing, an existing record is required. Its formula and variable name are
            // copied in, which runs validation on them again.
            if (IsNew == false)
            {
                if (Value == null)
                {
                    throw new ArgumentNullException();
                }

                FormulaText.Value = Value.Formula;
                VariableName.Value = Value.Variable.Name;
            }

            // A null property name tells bindings that every property may have changed.
            RaisePropertyChanged(null);
        }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();

            // After this the reactive properties of this instance are disposed; they are only
            // created in the constructor.
            this.ReactiveDisposer?.Dispose();
        }

        protected override PluginRecord Apply()
        {
            // Returns null instead of a record while either input is invalid.
            if (HasErrors.Value)
            {
                return null;
            }

            // Builds a fresh record rather than changing Value, and the new variable carries only
            // the entered name.
            return new PluginRecord
            {
                Formula = this.FormulaText.Value,
                Variable = new VariableParameter(this.VariableName.Value),
            };
        }

        #endregion

        /// <summary>
        /// Lazily matches a %name% token with no whitespace or % inside. "%x%+%y%" yields two
        /// matches, while "% x%" is left unchanged.
        /// </summary>
        private static Regex VARIABLE_PATTERN { get; }
            = new Regex(@"\%([^\s%]+?)\%", RegexOptions.Compiled);
    }
}
