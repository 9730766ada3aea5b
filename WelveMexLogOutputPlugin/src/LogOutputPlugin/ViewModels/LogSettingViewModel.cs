/*
 * Backs a dialog that edits one log-output setting record: file path, log level, title, output
 * columns and their order, column delimiter, date format, file encoding, line break and variable
 * name. The constructor builds every reactive property, validator and command. OnDialogOpened then
 * fills them either from attribute defaults or from the existing Value, and Apply turns their
 * current values into a new record. Each column is a single PatternHolder instance shared by
 * PatternColumns and OutputColumns, and its IsTarget flag marks whether it is in the output list;
 * CandidateColumns shows the rest. The encoding is edited as text that is kept in sync with a
 * nullable code page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Data;
using WelveMex.ClickerAce.Builtin.Plugin.PlanInclude;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Common;
using WelveMex.Logging;
using WelveMex.LogOutputPlugin.Commons;
using WelveMex.Validator;
using WelveMex.Wpf.Framework.Services;
using WelveMex.Wpf.Framework.Services.Settings;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Unity;
using LogLevel = WelveMex.LogOutputPlugin.Commons.LogLevel;

namespace WelveMex.LogOutputPlugin.ViewModels
{
    /// <summary>
    /// Inherits IsNew, Value, CanExecuteOk and HelpUrl from the edit-dialog base and produces a
    /// LogSettingRecord through Apply.
    /// </summary>
    public class LogSettingViewModel : EditDialogBaseViewModel<LogSettingRecord>
    {
        /// <summary>
        /// Seeds both DicEncoding and the selectable EncodingList. ToDictionary is keyed by
        /// CodePage, so every entry here must have a distinct code page or the constructor throws.
        /// </summary>
        private static List<Encoding> DefaultEncodings { get; } = new List<Encoding>()
        {
            Encoding.GetEncoding("shift_jis"), Encoding.GetEncoding("euc-jp"), Encoding.GetEncoding("iso-2022-jp"),
            Encoding.Unicode, Encoding.BigEndianUnicode, Encoding.UTF8, Encoding.UTF7,
        };

        /// <summary>
        /// 改行コードリスト
        /// </summary>
        public static Dictionary<string, string> DicNewLineCode { get; } = new Dictionary<string, string>()
        {
            {"Windows形式(CR+LF)", "\r\n"},
            {"MacOS形式(CR)", "\r"},
            {"Unix形式(LF)", "\n"},
        };

        /// <summary>
        /// ログレベルリスト
        /// </summary>
        public static Dictionary<string, LogLevel> DicLogLevel { get; } = Enum.GetValues(typeof(LogLevel))
            .OfType<LogLevel>().ToDictionary(l => l.GetEnumValueAttribute<LogLevelAttribute>(true).Title, l => l);

        /// <summary>
        /// Display text for the null code page, meaning no explicit encoding; it is always the
        /// first EncodingList entry.
        /// </summary>
        public string AutoEncodingName { get; } = "<自動設定>";
        /// <summary>
        /// Lookup consulted by GetEncoding(int) before it asks Encoding.GetEncoding.
        /// </summary>
        public Dictionary<int?, Encoding> DicEncoding = new Dictionary<int?, Encoding>();
        /// <summary>
        /// Collects every reactive property, collection and command created in the constructor so
        /// they can be disposed together.
        /// </summary>
        public CompositeDisposable ReactiveDisposer = new CompositeDisposable();

        public LogSettingViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/LogSettingPlugin";

            DicEncoding = DefaultEncodings.ToDictionary(e => (int?) e.CodePage, e => e);

            EncodingList = new ReactiveCollection<EncodingHolder>().AddTo(ReactiveDisposer);
            EncodingList.Add(new EncodingHolder(AutoEncodingName, null));
            DefaultEncodings.ForEach(e => EncodingList.Add(new EncodingHolder(e.EncodingName, e.CodePage)));

            // An empty path passes this check because the RequiredValidator attribute reports it.
            // Otherwise IndexOfAny finds the first invalid character. For example, an invalid
            // character at index 3 makes Substring(3, 1) put just that character in the message.
            LogFilePath = new ReactiveProperty<string>().SetValidateAttribute(() => LogFilePath)
                .SetValidateNotifyError(v =>
                {
                    if (string.IsNullOrEmpty(v))
                        return null;
                    var c = v.IndexOfAny(Path.GetInvalidPathChars());
                    return c != -1 ? $"ファイル名に使用できない文字 [{v.Substring(c, 1)}] が含まれています。" : null;
                })
                .AddTo(ReactiveDisposer);
            FileSelectCommand = new ReactiveCommand().WithSubscribe(FileSelectEvent).AddTo(ReactiveDisposer);
            LogTitle = new ReactivePropertySlim<string>().AddTo(ReactiveDisposer);

            VariableName = new ReactiveProperty<string>("ログ設定").SetValidateAttribute(() => VariableName)
                .AddTo(ReactiveDisposer);

            // Adds one holder per enum value, in enum order, with IsTarget preset from each
            // value's attribute.
            PatternColumns = new ReactiveCollection<PatternHolder>().AddTo(ReactiveDisposer);
            Enum.GetValues(typeof(PatternColumns)).OfType<PatternColumns>().ToList()
                .ForEach(p => PatternColumns.Add(new PatternHolder(p)));
            OutputColumns = new ReactiveCollection<PatternHolder>().AddTo(ReactiveDisposer);

            // Recomputed on every add, remove or move. It starts at false until the collection
            // first changes, and OnDialogOpened always adds columns.
            HasOutputColumns = OutputColumns.ToCollectionChanged()
                .Select(_ => OutputColumns.Any())
                .ToReadOnlyReactivePropertySlim(false)
                .AddTo(ReactiveDisposer);
            OutputColumnsMessage = HasOutputColumns.Select(b => b ? null : "出力項目が選択されていません")
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);

            // The filter is not re-run when IsTarget changes, so every method that changes
            // membership calls Refresh afterwards.
            CandidateColumns = CollectionViewSource.GetDefaultView(PatternColumns);
            CandidateColumns.Filter = item => !((PatternHolder)item).IsTarget;

            SelectedOutputColumns = new ReactivePropertySlim<PatternHolder>().AddTo(ReactiveDisposer);
            SelectedCandidateColumns = new ReactivePropertySlim<PatternHolder>().AddTo(ReactiveDisposer);

            ColumnAddCommand = SelectedCandidateColumns.Select(v => v != null).ToReactiveCommand(true)
                .WithSubscribe(ColumnAddEvent).AddTo(ReactiveDisposer);
            ColumnDropCommand = SelectedOutputColumns.Select(v => v != null).ToReactiveCommand(true)
                .WithSubscribe(ColumnDropEvent).AddTo(ReactiveDisposer);
            // These conditions are re-evaluated only when the selection emits, not when the list
            // reorders. That is why the move handlers call ForceNotify.
            ColumnMoveUpCommand = new[]
            {
                SelectedOutputColumns.Select(v => v != null),
                SelectedOutputColumns.Select(v => OutputColumns.IndexOf(v) > 0),
            }.CombineLatestValuesAreAllTrue().ToReactiveCommand(true).WithSubscribe(ColumnMoveUpEvent).AddTo(ReactiveDisposer);
            // With Count 3, move down is enabled for indexes 0 and 1 only.
            ColumnMoveDownCommand = new[]
            {
                SelectedOutputColumns.Select(v => v != null),
                SelectedOutputColumns.Select(v => OutputColumns.IndexOf(v) < OutputColumns.Count - 1),
            }.CombineLatestValuesAreAllTrue().ToReactiveCommand(true).WithSubscribe(ColumnMoveDownEvent).AddTo(ReactiveDisposer);

            ColumnDelimiterText = new ReactivePropertySlim<string>(",").AddTo(ReactiveDisposer);
            OutputLogLevel = new ReactivePropertySlim<LogLevel>(LogLevel.Info).AddTo(ReactiveDisposer);
            // Validates by formatting the current time with the pattern and showing the exception
            // message if formatting throws.
            LogDateFormat = new ReactiveProperty<string>(CultureInfo.CurrentUICulture.DateTimeFormat.SortableDateTimePattern)
                .SetValidateNotifyError(v =>
                {
                    try
                    {
                        DateTime.Now.ToString(v);
                        return null;
                    }
                    catch (Exception e)
                    {
                        return e.Message;
                    }
                })
                .AddTo(ReactiveDisposer);
            // Holds the chosen code page; null means automatic.
            FileEncoding = new ReactivePropertySlim<int?>().AddTo(ReactiveDisposer);
            // Two-way sync with FileEncoding: GetEncodingName turns a code page into display text
            // and GetEncoding(string) turns text back into a code page. The final true keeps text
            // that fails validation from being written back. The validator itself calls
            // GetEncoding(string), which can add a newly resolved encoding to EncodingList.
            SelectedFileEncoding = FileEncoding
                .ToReactivePropertyAsSynchronized(p => p.Value, e => GetEncodingName(e), s => GetEncoding(s),
                    ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError, true)
                .SetValidateNotifyError(s => AutoEncodingName.Equals(s) || GetEncoding(s).HasValue ? null : "指定した文字コードが見つかりません。")
                .AddTo(ReactiveDisposer);            

            // CR+LF is the default and matches the stored null RowDelimiter.
            SelectedNewLineCode = new ReactivePropertySlim<string>("\r\n").AddTo(ReactiveDisposer);

            // OK is enabled only while all four streams are false: no errors on the path, date
            // format or variable name, and at least one output column.
            new[]
            {
                LogFilePath.ObserveHasErrors, LogDateFormat.ObserveHasErrors, VariableName.ObserveHasErrors,
                HasOutputColumns.Inverse(),
            }.CombineLatestValuesAreAllFalse().Subscribe(b => CanExecuteOk = b).AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// Property-injected by Unity and used only by FileSelectEvent.
        /// </summary>
        [Dependency] public ICommonDialogService CommonDialogService { get; set; }


        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> LogFilePath { get; }

        public ReactiveCommand FileSelectCommand { get; }

        public ReactivePropertySlim<string> LogTitle { get; }

        public ReactiveCollection<PatternHolder> OutputColumns { get; }

        public ReadOnlyReactivePropertySlim<bool> HasOutputColumns { get; }

        public ReadOnlyReactivePropertySlim<string> OutputColumnsMessage { get; }
        public ReactiveCollection<PatternHolder> PatternColumns { get; }

        public ICollectionView CandidateColumns { get; }

        public ReactivePropertySlim<PatternHolder> SelectedOutputColumns { get; }
        public ReactivePropertySlim<PatternHolder> SelectedCandidateColumns { get; }
        public ReactiveCommand ColumnAddCommand { get; }
        public ReactiveCommand ColumnDropCommand { get; }
        public ReactiveCommand ColumnMoveUpCommand { get; }
        public ReactiveCommand ColumnMoveDownCommand { get; }

        public ReactivePropertySlim<string> ColumnDelimiterText { get; }

        public ReactivePropertySlim<LogLevel> OutputLogLevel { get; }

        public ReactiveProperty<string> LogDateFormat { get; }

        public ReactiveCollection<EncodingHolder> EncodingList { get; }
        private ReactivePropertySlim<int?> FileEncoding { get; }
        public ReactiveProperty<string> SelectedFileEncoding { get; }

        public ReactivePropertySlim<string> SelectedNewLineCode { get; }

        [RequiredValidator(ErrorMessage = "必須入力")]
        [VariableNameValidator]
        public ReactiveProperty<string> VariableName { get; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            // IsNew and Value are read only after the base call.
            if (IsNew)
            {
                // A new record starts with the columns whose attribute default marks them as
                // targets, in enum order.
                PatternColumns.ToList().ForEach(p =>
                {
                    if (p.IsTarget)
                        OutputColumns.Add(p);
                });
            }
            else
            {
                LogFilePath.Value = Value.LogFilePath;
                OutputLogLevel.Value = Value.OutputLogLevel;
                LogTitle.Value = Value.LogTitle;
                VariableName.Value = Value.LogSettingVariable?.Name;
                // Clears every flag first so that only the stored patterns end up marked.
                PatternColumns.ToList().ForEach(c => c.IsTarget = false);
                ColumnDelimiterText.Value = Value.ColumnDelimiter;
                // Rebuilds the output order from the stored pattern order. First always finds a
                // match because PatternColumns holds every enum value.
                Value.LogPatterns.ToList().ForEach(p =>
                {
                    var c = PatternColumns.First(h => h.Pattern == p);
                    c.IsTarget = true;
                    OutputColumns.Add(c);
                });
                LogDateFormat.Value = Value.LogDateFormat;
                FileEncoding.Value = Value.LogEncoding;
                // A null delimiter means CR+LF, which mirrors Apply.
                SelectedNewLineCode.Value = Value.RowDelimiter ?? "\r\n";
            }

            CandidateColumns.Refresh();
            // A null property name notifies bindings that every property may have changed.
            RaisePropertyChanged(null);
        }

        protected override LogSettingRecord Apply()
        {
            // LogPatterns follows the current OutputColumns order. The variable parameter is typed
            // as PluginLogging.
            return new LogSettingRecord()
            {
                LogFilePath = LogFilePath.Value,
                OutputLogLevel = OutputLogLevel.Value,
                LogTitle = LogTitle.Value,
                LogPatterns = OutputColumns.Select(c => c.Pattern).ToArray(),
                ColumnDelimiter = ColumnDelimiterText.Value,
                LogDateFormat = LogDateFormat.Value,
                LogEncoding = FileEncoding.Value,
                RowDelimiter = SelectedNewLineCode.Value == "\r\n" ? null : SelectedNewLineCode.Value,
                LogSettingVariable = new VariableParameter(VariableName.Value, typeof(PluginLogging))
            };
        }

        private void FileSelectEvent()
        {
            var saveFileDialogSettings = new SaveFileDialogSettings()
            {
                Title = "ログファイル出力先選択 - ClickerAce",
                FileName = LogFilePath.Value,
                Filter = "テキストファイル(txt)|*.txt|ログファイル(log)|*.log|すべてのファイル|*.*",
                FilterIndex = 1,
            };
            // The path changes only when the user confirms the dialog.
            if (CommonDialogService.ShowDialog(saveFileDialogSettings))
                LogFilePath.Value = saveFileDialogSettings.FileName;
        }

        private void ColumnAddEvent()
        {
            try
            {
                var c = SelectedCandidateColumns.Value;
                if (c == null || OutputColumns.Contains(c))
                    return;
                c.IsTarget = true;
                // Inserts before the selected output column, or appends when nothing is selected.
                // For example, with outputs [A, B, C] and B selected, adding X gives [A, X, B, C].
                // X then becomes the selected output.
                var i = OutputColumns.IndexOf(SelectedOutputColumns.Value);
                if (i == -1)
                    OutputColumns.Add(c);
                else
                    OutputColumns.Insert(i, c);
                CandidateColumns.Refresh();
                SelectedCandidateColumns.Value = null;
                SelectedOutputColumns.Value = c;
            }
            catch (Exception e)
            {
                ErrorHandler(e);
            }
        }

        private void ColumnDropEvent()
        {
            try
            {
                var c = SelectedOutputColumns.Value;
                if (c == null || !OutputColumns.Contains(c))
                    return;
                // The dropped column becomes the selected candidate, so it can be added straight
                // back.
                c.IsTarget = false;
                OutputColumns.Remove(c);
                CandidateColumns.Refresh();
                SelectedOutputColumns.Value = null;
                SelectedCandidateColumns.Value = c;
            }
            catch (Exception e)
            {
                ErrorHandler(e);
            }
        }

        private void ColumnMoveUpEvent()
        {
            try
            {
                var c = SelectedOutputColumns.Value;
                var i = OutputColumns.IndexOf(c);
                // Moving from index 2 calls Move(2, 1). The selected value stays the same object,
                // so ForceNotify re-evaluates the move commands' enable state.
                if (c == null || i < 1) return;
                OutputColumns.Move(i, i - 1);
                SelectedOutputColumns.ForceNotify();
            }
            catch (Exception e)
            {
                ErrorHandler(e);
            }
        }

        private void ColumnMoveDownEvent()
        {
            try
            {
                var c = SelectedOutputColumns.Value;
                var i = OutputColumns.IndexOf(c);
                // ColumnMoveDownCommand's enable condition limits this to rows above the last one.
                if (c == null || i > OutputColumns.Count - 1) return;
                OutputColumns.Move(i, i + 1);
                SelectedOutputColumns.ForceNotify();
            }
            catch (Exception e)
            {
                ErrorHandler(e);
            }
        }

        /// <summary>
        /// Wraps one column enum value together with its title and default target flag from
        /// LogPatternAttribute. SetProperty raises change notification so bindings see IsTarget
        /// changes.
        /// </summary>
        public class PatternHolder : BindableBase
        {
            public PatternHolder(PatternColumns pattern)
            {
                Pattern = pattern;
                var attr = pattern.GetEnumValueAttribute<LogPatternAttribute>(true);
                Title = attr.Title;
                IsTarget = attr.IsTarget;
            }

            public PatternColumns Pattern { get; }

            public string Title { get; }

            private bool _isTarget;

            public bool IsTarget
            {
                get => _isTarget;
                set => SetProperty(ref _isTarget, value);
            }
        }

        /// <summary>
        /// A code page of -1 means not found. Known pages come from DicEncoding, others from
        /// Encoding.GetEncoding, and any failure yields null.
        /// </summary>
        private Encoding GetEncoding(int codePage)
        {
            if (codePage == -1)
                return null;

            if (DicEncoding.ContainsKey(codePage))
                return DicEncoding[codePage];

            try
            {
                return Encoding.GetEncoding(codePage);
            }
            catch
            {
                return null;
            }
        }

        private string GetEncodingName(int? codePage)
        {
            // A null code page shows the automatic entry; a code page that cannot be resolved
            // gives null text.
            return !codePage.HasValue ? AutoEncodingName : GetEncoding(codePage.Value)?.EncodingName;
        }

        /// <summary>
        /// Resolution order: empty or automatic text gives null, then a display name already in
        /// EncodingList, then numeric text as a code page, then the text as an encoding name such
        /// as "utf-8". Anything that cannot be resolved returns null.
        /// </summary>
        private int? GetEncoding(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            if (AutoEncodingName.Equals(text))
                return null;

            var code = EncodingList.FirstOrDefault(e => e.EncodeName.Equals(text))?.CodePage;
            // The automatic entry's null page is handled above, so -1 here only means no list
            // match.
            var enc = GetEncoding(code ?? -1);
            try
            {
                if (enc == null)
                {
                    if (int.TryParse(text, out var codePage))
                        enc = Encoding.GetEncoding(codePage);
                    else
                        enc = Encoding.GetEncoding(text);
                }

                return enc?.CodePage;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs even when resolution succeeds, so an encoding the user typed becomes a list
                // entry unless its code page is already listed.
                if (enc != null && !EncodingList.Any(e => e.CodePage == enc.CodePage))
                    EncodingList.Add(new EncodingHolder(enc.EncodingName, enc.CodePage));
            }
        }

        /// <summary>
        /// Logs a warning and swallows the exception, so a failed column command leaves the dialog
        /// open.
        /// </summary>
        private void ErrorHandler(Exception e)
        {
            OsLogger.Warn(e);
        }
    }
}
