/*
 * Backs the plugin's edit dialog with reactive properties for the input, pattern, replacement,
 * sample text and variable name. Their validation errors combine into HasErrors, which drives
 * CanExecuteOk. The pattern is compiled whenever its error state changes, and CheckResult
 * recomputes a preview from the compiled regex, the replacement, the sample text and a toggle
 * flag. OnDialogOpened loads an existing record into the properties, Apply builds a fresh
 * PluginRecord from them, and OnDialogClosed disposes every subscription at once.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using System.Reactive.Disposables;
using WelveMex.ClickerAce.Library.Commons;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Validator;
using Reactive.Bindings.Extensions;
using Unity;
using RegexConverterPlugin.Commons;

namespace RegexConverterPlugin.ViewModels
{
	public class EditViewModel : EditDialogBaseViewModel<PluginRecord>
	{
		/// <summary>
		/// 購読の破棄用コレクション。
		/// </summary>
		private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

		public EditViewModel()
		{
			// The help link is the host's base URL followed by this plugin's help path.
			HelpUrl = $@"{CAceUtils.ClickerAceUrl}help/RegexConverterPlugin";

			InputValue = new ReactiveProperty<string>()
				.SetValidateAttribute(() => InputValue)
				.AddTo(ReactiveDisposer);

			// 正規表現
			RegexPattern = new ReactiveProperty<string>()
				.SetValidateAttribute(() => RegexPattern)
				.SetValidateNotifyError(v =>
				{
					// An empty pattern gets no error from this check, because the
					// RequiredValidator attribute on the property reports that case.
					if(string.IsNullOrEmpty(v)) {
						return null;
					}
					try {
						// The Regex is built only to find out whether its constructor throws. If
						// it does, the parse message becomes the validation error shown for the
						// field.
						new Regex(v, RegexOptions.Compiled);
					}
					catch(Exception e) {
						return e.Message;
					}
					return null;
				})
				.AddTo(ReactiveDisposer);
			// 置換
			ReplacePattern = new ReactiveProperty<string>()
				.SetValidateAttribute(() => ReplacePattern)
				.AddTo(ReactiveDisposer);
			// 正規表現パターン
			RegexCompiledPattern = RegexPattern.ObserveHasErrors
				.Select(e =>
				{
					// A regex is produced only when the pattern has no errors. Otherwise the value
					// is null, which GetRegexResult treats as "no preview".
					if(!e) {
						return new Regex(RegexPattern.Value, RegexOptions.Compiled);
					}
					return default(Regex);
				})
				.ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
				.AddTo(ReactiveDisposer);
			// 登録確認
			RegistCheckCommand = new ReactiveCommand()
				.WithSubscribe(RegistCheckEvent)
				.AddTo(ReactiveDisposer);
			// Toggled by RegistCheckCommand. Because of DistinctUntilChanged, setting the same
			// value again raises nothing, so the preview is not recomputed.
			IsEnableCheck = new ReactivePropertySlim<bool>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
				.AddTo(ReactiveDisposer);
			// CheckText has no validator, so it never blocks OK.
			CheckText = new ReactiveProperty<string>()
				.AddTo(ReactiveDisposer);
			// 結果
			CheckResult = new[] {
					RegexCompiledPattern.ToUnit(),
					ReplacePattern.ToUnit(),
					CheckText.ToUnit(),
					IsEnableCheck.ToUnit(),
				}
				.CombineLatest(_ =>
					GetRegexResult()
				)
				.ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
				.AddTo(ReactiveDisposer);

			// 変数名
			VariableName = new ReactiveProperty<string>("テキスト変換結果")
				.SetValidateAttribute(() => VariableName)
				.AddTo(ReactiveDisposer);

			// Starts as null and is filled only when the dialog is opened with a VariableList
			// parameter.
			VariableList = new ReactivePropertySlim<IVariableParameter[]>()
				.AddTo(ReactiveDisposer);

			// True when any of the four validated properties reports an error. The sample text and
			// the preview are not part of this check.
			HasErrors = new[]
				{
					InputValue.ObserveHasErrors,
					RegexPattern.ObserveHasErrors,
					ReplacePattern.ObserveHasErrors,
					VariableName.ObserveHasErrors,
				}
				.CombineLatestValuesAreAllFalse()
				.Inverse()
				.ToReadOnlyReactivePropertySlim()
				.AddTo(ReactiveDisposer);
			// Every change to HasErrors sets CanExecuteOk to its inverse, so OK is enabled only
			// while all four inputs are valid.
			HasErrors.Subscribe(r =>
			{
				CanExecuteOk = !r;
			})
			.AddTo(ReactiveDisposer);
		}

		/// <summary>
		/// プラグイン登録ダイアログを呼び出す場合は、
		/// このプロパティに値を設定して呼び出してください。<br/>
		/// ※ダイアログ窓で使用してください。<br/>
		/// </summary>
		[Dependency]
		public IDialogService DialogService { get; set; }

		/// <summary>
		/// 変数リスト。
		/// </summary>
		public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }
		/// <summary>
		/// 入力値。
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力")]
		public ReactiveProperty<string> InputValue { get; }
		/// <summary>
		/// 正規表現。
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力")]
		public ReactiveProperty<string> RegexPattern { get; }
		/// <summary>
		/// 変換内容。
		/// </summary>
		public ReactiveProperty<string> ReplacePattern { get; }

		/// <summary>
		/// 登録確認ボタン動作。
		/// </summary>
		public ReactiveCommand RegistCheckCommand { get; }

		/// <summary>
		/// 登録確認動作フラグ。
		/// </summary>
		public ReactivePropertySlim<bool> IsEnableCheck { get; }

		/// <summary>
		/// 登録確認書式。
		/// </summary>
		public ReactiveProperty<string> CheckText { get; }

		/// <summary>
		/// 変換結果。
		/// </summary>
		public ReadOnlyReactivePropertySlim<string> CheckResult { get; }

		/// <summary>
		/// 生成された値を格納する変数名。
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力")]
		[VariableNameValidator]
		public ReactiveProperty<string> VariableName { get; }

		/// <summary>
		/// 正規表現のコンパイル結果を返します。<br/>
		/// エラーがあった場合は null を返します。
		/// </summary>
		private ReadOnlyReactivePropertySlim<Regex> RegexCompiledPattern { get; }

		/// <summary>
		/// 入力エラーの有無。
		/// </summary>
		public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

		/// <summary>
		/// ダイアログが表示されるときに呼ばれます。
		/// OnDialogOpened を override する際には、
		/// base.OnDialogOpened を必ず呼んでください。
		/// </summary>
		/// <param name="parameters">
		/// ダイアログに渡されたパラメータが格納されたコレクション。
		/// </param>
		public override void OnDialogOpened(IDialogParameters parameters)
		{
			base.OnDialogOpened(parameters);
			if(parameters != null && parameters.ContainsKey(nameof(VariableList))) {
				var variables = parameters.GetValue<IVariableParameter[]>(nameof(VariableList)).ToArray();
				// Only variables whose ValueType is null are offered in the list.
				VariableList.Value = (from v in variables where v.ValueType == null select v).ToArray();
			}
			// Editing an existing record requires Value; if it is null, an ArgumentNullException
			// is thrown. Assigning the properties below runs their validation and feeds the
			// preview pipeline.
			if(!IsNew) {
				if(Value == null) {
					throw new ArgumentNullException();
				}
				InputValue.Value = Value.InputValue;
				RegexPattern.Value = Value.RegexPattern;
				ReplacePattern.Value = Value.ReplacePattern;
				CheckText.Value = Value.CheckText;

				// Only the name is copied from the record's Variable, which must be non-null.
				// Apply later creates a new VariableParameter from this name.
				VariableName.Value = Value.Variable.Name;
				// The preview is switched on when the saved record has sample text, so reopening
				// the dialog shows the same preview again.
				IsEnableCheck.Value = !string.IsNullOrEmpty(CheckText.Value);
			}			
		}

		/// <summary>
		/// ダイアログが非表示になるときに呼ばれます。
		/// OnDialogClosed を override する際には、
		/// base.OnDialogClosed を必ず呼んでください。
		/// </summary>
		public override void OnDialogClosed()
		{
			base.OnDialogClosed();
			// Disposes every property and subscription added in the constructor, so none of them
			// update after the dialog closes.
			ReactiveDisposer.Dispose();
		}

		/// <summary>
		/// OK 操作を適用してプラグインレコードを返します。
		/// </summary>
		/// <returns>プラグインレコード。</returns>
		protected override PluginRecord Apply()
		{
			// A new record is built each time rather than changing Value. Because CheckText is
			// marked EmitDefaultValue = false, a null sample text is left out of the serialized
			// data.
			return new PluginRecord
			{
				InputValue = InputValue.Value,
				RegexPattern = RegexPattern.Value,
				ReplacePattern = ReplacePattern.Value,
				CheckText = CheckText.Value,
				Variable = new VariableParameter(VariableName.Value),
			};
		}

		private void RegistCheckEvent()
		{
			// Each press flips the preview on or off. Turning it off makes CheckResult null.
			IsEnableCheck.Value = !IsEnableCheck.Value;
		}

		private string GetRegexResult()
		{
			// Returns null when the preview is off, and empty when the pattern did not compile or
			// there is no sample text. Otherwise it returns the replaced text: pattern (\w+)@ with
			// replacement "$1 at" turns "me@" into "me at".
			if(!IsEnableCheck.Value) {
				return null;
			}
			if(RegexCompiledPattern.Value == null) {
				return string.Empty;
			}
			if(string.IsNullOrEmpty(CheckText.Value)) {
				return string.Empty;
			}
			return PluginUtils.RegexReplace(CheckText.Value, RegexCompiledPattern.Value, ReplacePattern.Value ?? string.Empty);
		}
	}
}
