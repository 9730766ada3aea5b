/*
 * Backs the edit dialog for one PluginRecord, covering the connection name, SQL text, timeout,
 * output file, output format and CSV-only options. The constructor builds every reactive property,
 * its validation and the lookup lists, and registers each in ReactiveDisposer. OnDialogOpened then
 * fills the connection candidates from the dialog parameters and copies a stored record into the
 * properties, and Apply copies them back into a new record. The character set is kept as a code
 * page in FileEncoding and shown as text through SelectedFileEncoding. The two GetEncoding
 * overloads convert between the two forms and grow EncodingList as new encodings are resolved.
 */
using ClosedXML.Excel;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Common;
using WelveMex.DataBaseSelectPlugin.Commons;
using WelveMex.DataBaseSelectPlugin.Constants;
using WelveMex.Logging;
using WelveMex.Validator;
using WelveMex.Validator.Numerics;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.Services;
using WelveMex.Wpf.Framework.Services.Dialogs;
using WelveMex.Wpf.Framework.Services.Settings;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using System.Data.Common;
using WelveMex.Wpf.Framework.Exceptions;
using System.IO;
using static WelveMex.Wpf.Framework.Exceptions.MessageException;
using Prism.Mvvm;
using System.Text;
using System.Windows;
using Prism.Commands;

namespace WelveMex.DataBaseSelectPlugin.ViewModels
{
    public class EditViewModel : EditDialogBaseViewModel<PluginRecord>
    {
        /// <summary>
        /// Every reactive property, collection and subscription created in the constructor is added
        /// here through AddTo, so they can be disposed as one group.
        /// </summary>
        CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();
        #region properties
        /// <summary>
        /// Unity fills this by property injection after the constructor has run, so the constructor
        /// must not use it.
        /// </summary>
        [Unity.Dependency]
        public Prism.Services.Dialogs.IDialogService DialogService { get; set; }

        [Unity.Dependency]
        public ICommonDialogService CommonDialogService { get; set; }

        /// <summary>
        /// Holds only the parent variables whose ValueType is DbConnection. DbDefinition is valid
        /// only when its text equals the Name of one of these.
        /// </summary>
        public ReactiveCollection<IVariableParameter> VariableCandidateList { get; }
        /// <summary>
        /// 接続定義名
        /// </summary>
        public ReactiveProperty<string> DbDefinition { get; }

        /// <summary>
        /// SQL
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> SqlText { get; }

        /// <summary>
        /// タイムアウト値
        /// </summary>
        [IntegerRangeValidator(0, int.MaxValue, ErrorMessage = "整数で指定してください")]
        public ReactiveProperty<int?> SqlTimeout { get; }
        

        /// <summary>
        /// タイムアウト無制限
        /// </summary>
        public ReactivePropertySlim<bool> IsTimeoutUnlimited { get; }

        /// <summary>
        /// 出力先ファイルパス
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> SelectedFilePath { get; }


        /// <summary>
        /// 出力ファイル形式のリスト
        /// </summary>
        public ReactiveCollection<OutputFormatHolder> OutputFormatList { get; }

        /// <summary>
        /// 出力ファイル形式
        /// </summary>
        public ReactivePropertySlim<OutputFormats> SelectedFormat { get; }
        /// <summary>
        /// ヘッダーを出力するか
        /// </summary>
        public ReactivePropertySlim<bool> IsWriteHeader { get; }

        /// <summary>
        /// 文字コード
        /// </summary>
        private ReactivePropertySlim<int?> FileEncoding { get; }

        /// <summary>
        /// Two-way text view of FileEncoding. A code page is shown through GetEncodingName, and
        /// typed or selected text is turned back into a code page through GetEncoding(string).
        /// </summary>
        public ReactiveProperty<string> SelectedFileEncoding { get; }


        /// <summary>
        /// 文字コードのリスト
        /// </summary>
        public ReactiveCollection<EncodingHolder> EncodingList { get; }

        /// <summary>
        /// 文字コードとの変換用のリスト
        /// </summary>
        public Dictionary<int?, Encoding> DicEncoding = new Dictionary<int?, Encoding>();

        /// <summary>
        /// Stands for a null code page in EncodingList, in the text view and in both conversion
        /// directions.
        /// </summary>
        public string AutoEncodingName { get; } = "<自動判定>";

        /// <summary>
        /// 助測対オプションが活性かどうか
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> EnableOptions { get; }

        /// <summary>
        /// サンプル改行コードの定義
        /// </summary>
        public static Dictionary<string, string> DicNewLineCode { get; } = new Dictionary<string, string>() { { "Windows形式(CR+LF)", "\r\n" }, { "MacOS形式(CR)", "\r" }, { "Unix形式(LF)", "\n" } };


        /// <summary>
        /// 改行コード
        /// </summary>
        public ReactivePropertySlim<string> SelectedNewLineCode { get; }

        /// <summary>
        /// 選択するファイルの候補
        /// </summary>
        public ReactiveCommand FileSelectCommand { get; }

        /// <summary>
        /// ファイルを選択するイベント
        /// </summary>
        private void FileSelectEvent()
        {
            try
            {
                // The filter is built from the listed formats, so with Excel and Csv it becomes
                // "Excelファイル|*.xlsx|CSVファイル|*.csv".
                var dialog = new SaveFileDialogSettings
                {
                    Title = "出力先選択 - ClickerAce",
                    FileName = SelectedFilePath.Value,
                    Filter = OutputFormatList.Select(f => $"{f.Name}|*{f.Extension}")
                        .Aggregate((s1, s2) => { return $"{s1}|{s2}"; }),
                };

                // The dialog's FilterIndex counts from 1, so the list position is shifted by one:
                // Csv at position 1 gives FilterIndex 2.
                var selectedFormat = OutputFormatList.FirstOrDefault(f => SelectedFormat.Value == f.Format);
                var index = OutputFormatList.IndexOf(selectedFormat);
                dialog.FilterIndex = index + 1;
                if (dialog.FilterIndex == -1)
                {
                    dialog.FilterIndex = OutputFormatList.Count;
                }


                //出力先選択ダイアログを開く
                if (!CommonDialogService.ShowDialog(dialog)) return;
                // The path is stored as the user chose it, so SelectedFormat is not changed to
                // match the chosen extension.
                SelectedFilePath.Value = dialog.FileName;
            }
            catch (Exception e)
            {
                // Failures are logged and shown in a message dialog instead of leaving the command
                // handler.
                OsLogger.Warn(e);
                DialogService.ShowMessageDialog(e.Message, "エラー - ClickerAce");
            }
        }

        /// <summary>
        /// コントロールの選択候補
        /// </summary>
        public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }
        #endregion

        /// <summary>
        /// Pairs an output format with the display name and extension from its FormatAttribute. If
        /// the enum value has no attribute, Name and Extension stay null.
        /// </summary>
        public class OutputFormatHolder
        {
            public OutputFormatHolder(OutputFormats format)
            {
                Format = format;
                if (OsAttribute.GetEnumValueAttribute<FormatAttribute>(format, true) is FormatAttribute attribute)
                {
                    Extension = attribute.Extension;
                    Name = attribute.Name;
                }
            }

            public OutputFormats Format { get; }
            public string Name { get; }
            public string Extension { get; }
        }

        /// <summary>
        /// The steps run in a fixed order. The parameter lists are read first, the method throws if
        /// no connection is available, and only then is a stored record copied in.
        /// </summary>
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            var paramName = "VariableList";
            if (parameters.ContainsKey(paramName))
            {
                var variables = parameters.GetValue<IVariableParameter[]>(paramName);
                // Only variables without a value type are offered as controls.
                VariableList.Value = variables.Where(v => v.ValueType == null).ToArray();
            }

            paramName = "ParentVariableList";
            if (parameters?.ContainsKey(paramName)==true)
            {
                var variables = parameters.GetValue<IVariableParameter[]>(paramName);
                // Only variables of type DbConnection from the enclosing group become connection
                // candidates.
                variables.Where(v => v.ValueType == typeof(DbConnection)).ToList().ForEach(VariableCandidateList.Add);
            }
            // This check runs before any values are loaded, so a dialog opened outside a
            // connection group raises a warning-level MessageException and never shows a populated
            // form.
            if(!VariableCandidateList.Any())
            {
                throw new MessageException(MessageLevel.Warn, $"ODBC接続設定がありません。\nこの操作は[ODBC接続設定]操作グループの中に追加してください。", false);
            }
            if (!IsNew)
            {
                // Editing an existing step requires a stored record to copy from.
                if (Value == null) throw new ArgumentNullException();

                DbDefinition.Value = Value.DbDefinision;
                SqlText.Value = Value.SqlText;
                // When the timeout is unlimited, the stored number is not shown and the field
                // shows 5 instead, the same default Apply writes.
                SqlTimeout.Value = Value.TimeoutUnlimited ? 5 : Value.SqlTimeout;
                IsTimeoutUnlimited.Value = Value.TimeoutUnlimited;
                SelectedFilePath.Value = Value.OutputFilePath;
                SelectedFormat.Value = Value.OutputFormat;
                IsWriteHeader.Value = Value.IsWriteHeader;
                FileEncoding.Value = Value.FileEncodingCodePage;
                // A null NewLineCode is read as the first DicNewLineCode entry, CR+LF. This
                // reverses Apply, which stores CR+LF as null.
                SelectedNewLineCode.Value = Value.NewLineCode ?? DicNewLineCode.First().Value;
            }
            else
            {
                // A new step defaults to the first connection candidate. The check above
                // guarantees at least one candidate exists.
                DbDefinition.Value = VariableCandidateList.FirstOrDefault()?.Name;
            }
            // Passing null as the property name tells bindings that all properties changed, so the
            // whole form refreshes after the bulk assignment.
            RaisePropertyChanged(null);
        }

        protected override PluginRecord Apply()
        {
            // Builds a new record rather than changing Value, and copies every field
            // OnDialogOpened reads so that editing and saving round-trips.
            return new PluginRecord {
                DbDefinision = DbDefinition.Value,
                SqlText = SqlText.Value,
                TimeoutUnlimited = IsTimeoutUnlimited.Value,
                SqlTimeout = IsTimeoutUnlimited.Value ? 5 : SqlTimeout.Value ?? 5,
                OutputFilePath = SelectedFilePath.Value,
                OutputFormat = SelectedFormat.Value,
                IsWriteHeader = IsWriteHeader.Value,
                FileEncodingCodePage = FileEncoding.Value,
                //改行コードがWindows形式ならnullを与える
                NewLineCode = (SelectedNewLineCode.Value == DicNewLineCode.First().Value ? null : SelectedNewLineCode.Value) };
        }

        /// <summary>
        /// 文字コード候補のリスト
        /// </summary>
        static List<Encoding> DefaultEncodings { get; }
            = new List<Encoding>() { Encoding.GetEncoding("shift_jis"), Encoding.GetEncoding("euc-jp"), Encoding.GetEncoding("iso-2022-jp"), Encoding.Unicode, Encoding.BigEndianUnicode, Encoding.UTF8, Encoding.UTF7 };

        /// <summary>
        /// コードページ番号からエンコーディングを取得
        /// </summary>
        /// <param name="codePage"></param>
        /// <returns></returns>
        private Encoding GetEncoding(int codePage)
        {
            // -1 marks that no code page was found, which GetEncoding(string) passes when a name
            // lookup misses.
            if (codePage == -1) return null;
            // Encodings from the default list come from DicEncoding. Any other code page is
            // resolved by Encoding.GetEncoding, and an unknown or unsupported code page gives null
            // instead of an exception.
            if (DicEncoding.ContainsKey(codePage)) return DicEncoding[codePage];
            else
            {
                try
                {
                    return Encoding.GetEncoding(codePage);
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// コードページから名前に変換
        /// </summary>
        /// <param name="codePage"></param>
        /// <returns></returns>
        private string GetEncodingName(int? codePage)
        {
            if (codePage == null) return AutoEncodingName;// 文字コードに依存しない場合の表記を返す
            // A code page that cannot be resolved gives null text rather than a name.
            return GetEncoding(codePage.Value)?.EncodingName;
        }

        /// <summary>
        /// 文字列からコンバーター
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private int? GetEncoding(string text)
        {
            // Empty text and the automatic-detection label both map to a null code page.
            if (string.IsNullOrEmpty(text)) return default;
            if (AutoEncodingName.Equals(text)) return default;

            // Text is matched first against display names already in EncodingList. A miss becomes
            // -1, so enc stays null and the fallbacks below run.
            var hit = EncodingList.FirstOrDefault(e => e.EncodeName.Equals(text))?.CodePage;
            var enc = GetEncoding(hit ?? -1);

            try
            {
                if (enc == null)
                {
                    // Text that parses as an integer is used as a code page number, so "932" is
                    // looked up by number, while other text such as "utf-8" is looked up by name.
                    if (int.TryParse(text, out int number))
                    {
                        enc = Encoding.GetEncoding(number);
                    }
                    else
                    {
                        enc = Encoding.GetEncoding(text);
                    }
                }
                return enc?.CodePage;
            }
            catch
            {
                // An unknown name or number throws in Encoding.GetEncoding. The resulting null
                // makes the validator on SelectedFileEncoding report that the character set was
                // not found.
                return default;
            }
            finally
            {
                // The finally block runs after the return value is fixed. Any resolved encoding
                // not yet listed is appended once, keyed by code page, so a typed encoding can be
                // picked from the list later. The validator calls this method too, so validation
                // alone can add entries.
                if (enc != null && !EncodingList.Any(e => e.CodePage == enc.CodePage))
                {
                    EncodingList.Add(new EncodingHolder(enc.EncodingName, enc.CodePage));
                }
            }
        }

        public EditViewModel()
        {
            // Keys the default encodings by code page for GetEncoding(int).
            DicEncoding = DefaultEncodings.ToDictionary(e => (int?)e.CodePage);

            EncodingList = new ReactiveCollection<EncodingHolder>().AddTo(ReactiveDisposer);
            // The automatic-detection entry is added first, with a null code page, ahead of the
            // default encodings.
            EncodingList.Add(new EncodingHolder(AutoEncodingName, null));
            DefaultEncodings.ForEach(e => EncodingList.Add(new EncodingHolder(e.EncodingName, e.CodePage)));

            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/DataBaseSelectPlugin";

            VariableCandidateList = new ReactiveCollection<IVariableParameter>().AddTo(ReactiveDisposer);

            // VariableCandidateList is created just above because this validator reads it each
            // time the name changes.
            DbDefinition = new ReactiveProperty<string>().SetValidateAttribute(() => DbDefinition)
                .SetValidateNotifyError(d => VariableCandidateList.Any(v => v.Name == d) ? null : "接続定義された名前が見つかりません。")
                .AddTo(ReactiveDisposer);

            SqlText = new ReactiveProperty<string>().SetValidateAttribute(() => SqlText).AddTo(ReactiveDisposer);

            // Starts at 5 while IsTimeoutUnlimited starts true, matching the value Apply stores
            // for an unlimited timeout.
            SqlTimeout = new ReactiveProperty<int?>(5).SetValidateAttribute(() => SqlTimeout).AddTo(ReactiveDisposer);

            IsTimeoutUnlimited = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);

            SelectedFilePath = new ReactiveProperty<string>().SetValidateAttribute(() => SelectedFilePath).AddTo(ReactiveDisposer);

            OutputFormatList = new ReactiveCollection<OutputFormatHolder>().AddTo(ReactiveDisposer);
            // All is left out, so the list holds Excel then Csv, and Excel becomes the initial
            // format below.
            Enum.GetValues(typeof(OutputFormats)).OfType<OutputFormats>()
                .Where(f => f != OutputFormats.All).ToList()
                .ForEach(f => OutputFormatList.Add(new OutputFormatHolder(f)));

            SelectedFormat = new ReactivePropertySlim<OutputFormats>(OutputFormatList.First().Format).AddTo(ReactiveDisposer);
            // ReactivePropertySlim sends its current value on subscribe. That first call returns
            // early because the path is still empty. After that, changing the format swaps the
            // extension, for example "result.xlsx" becomes "result.csv" when Csv is chosen.
            SelectedFormat.Subscribe(f =>
            {
                if (string.IsNullOrEmpty(SelectedFilePath.Value)) return;
                SelectedFilePath.Value = Path.ChangeExtension(SelectedFilePath.Value, OsAttribute.GetEnumValueAttribute<FormatAttribute>(f, true).Extension);
            }).AddTo(ReactiveDisposer);

            // The CSV-only options, such as header, character set and line ending, are enabled
            // only while Csv is selected.
            EnableOptions = SelectedFormat.Select(f => f == OutputFormats.Csv).ToReadOnlyReactivePropertySlim(false).AddTo(ReactiveDisposer);

            IsWriteHeader = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);

            FileEncoding = new ReactivePropertySlim<int?>().AddTo(ReactiveDisposer);

            // EncodingList and DicEncoding must already exist here because both converters read
            // them. With the final argument true, text that fails validation is not written back
            // into FileEncoding. The initial null code page shows as the automatic label, which
            // passes validation.
            SelectedFileEncoding = FileEncoding.ToReactivePropertyAsSynchronized(p => p.Value, e => GetEncodingName(e), s => GetEncoding(s), ReactivePropertyMode.Default | ReactivePropertyMode.IgnoreInitialValidationError, true)
                .SetValidateNotifyError(s => AutoEncodingName.Equals(s) || GetEncoding(s) != null ? null : "指定した文字コードが見つかりません。")
                .AddTo(ReactiveDisposer);

            // Starts at CR+LF, the first DicNewLineCode entry, so a new step saves a null
            // NewLineCode.
            SelectedNewLineCode = new ReactivePropertySlim<string>("\r\n").AddTo(ReactiveDisposer);

            VariableList = new ReactivePropertySlim<IVariableParameter[]>().AddTo(ReactiveDisposer);

            // The command opens the save dialog through FileSelectEvent.
            FileSelectCommand = new ReactiveCommand().WithSubscribe(FileSelectEvent).AddTo(ReactiveDisposer);
        }
    }
}
