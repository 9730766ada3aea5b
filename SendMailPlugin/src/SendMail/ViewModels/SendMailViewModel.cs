/*
 * Backs the edit dialog for a send-mail step. When the dialog opens, it loads a
 * SendMailPluginRecord into reactive properties; the user then picks an SMTP source, subject,
 * body, attachment source and error handling, and Apply builds the result from a clone of the
 * loaded record. The SMTP list always starts with the inline entry DefaultValue and then gains one
 * entry per SMTP-record variable passed in on open. The inline entry's record is edited through
 * the SMTP definitions plugin's own dialog. Every reactive member and subscription is added to
 * ReactiveDisposer, which is disposed when the dialog closes. OK is enabled only while none of
 * subject, body, path and name reports a validation error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Unity;
using Prism.Services.Dialogs;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Logging;
using WelveMex.Wpf.Framework.Services;
using WelveMex.Wpf.Framework.Services.Settings;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using SendMailPlugin.Commons;
using SendMailPlugin.SendMail.Commons;
using SendMailPlugin.SmtpDefinisions;
using static WelveMex.Wpf.Framework.Extensions.DialogServiceExtensions;
using WelveMex.Common;

namespace SendMailPlugin.SendMail.ViewModels
{
    public class SendMailViewModel : EditDialogBaseViewModel<SendMailPluginRecord>
    {
        #region Properties

        /// <summary>
        /// Gathers everything created in the constructor so OnDialogClosed can release it all in
        /// one call.
        /// </summary>
        protected CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        #endregion
        #region Injectables

        [Dependency]
        public IDialogService DialogService { get; set; }

        [Dependency]
        public ICommonDialogService CommonDialogService { get; set; }

        #endregion

        /// <summary>
        /// Read from the dialog parameters and forwarded unchanged to the SMTP settings dialog.
        /// </summary>
        private bool IsServiceMode { get; set; }

        public ReactiveCollection<ServerValue> ServerSettingList { get; }
        public ReactivePropertySlim<ServerValue> SelectedServerSetting { get; }
        public ReactiveCommand ServerSettingCommand { get; }

        public ReactiveProperty<string> MailSubject { get; }
        public ReactiveProperty<string> MailBody { get; }

        /// <summary>
        /// Maps each attachment-type label to its enum member for the picker.
        /// </summary>
        public ReactivePropertySlim<Dictionary<string, TempTypes>> TempTypeList { get; }
        public ReactivePropertySlim<TempTypes> SelectedTempType { get; }
        public ReactiveProperty<string> TempFilePath { get; }
        public ReactiveCommand TempFileCommand { get; }
        public ReactiveCommand TempClipBoardTipsCommand {  get; }
        public ReactiveProperty<string> TempFileName { get; }
        public ReactivePropertySlim<Dictionary<string, ErrorActions>> ErrorActionList { get; }
        public ReactivePropertySlim<ErrorActions> SelectedErrorAction { get; }

        /// <summary>
        /// The record being edited, which Apply uses as its base.
        /// </summary>
        public ReactivePropertySlim<SendMailPluginRecord> PluginRecord { get; }
        /// <summary>
        /// Only plain variables, those without a ValueType, as filtered in OnDialogOpened.
        /// </summary>
        public ReactivePropertySlim<IVariableParameter[]> VariableList { get; }

        /// <summary>
        /// The inline server entry. Apply saves its Value as SmtpSettings even when a variable is
        /// selected, so the inline settings survive a switch to a variable and back.
        /// </summary>
        ServerValue DefaultValue { get; } = new ServerValue("(未設定)", null, null);

        public SendMailViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/SendMailPlugin";

            // smtp settings
            ServerSettingList = new ReactiveCollection<ServerValue>().AddTo(ReactiveDisposer);
            // Because the inline entry is added first, the initial selection from FirstOrDefault
            // is DefaultValue.
            ServerSettingList.Add(DefaultValue);
            SelectedServerSetting = new ReactivePropertySlim<ServerValue>(ServerSettingList.FirstOrDefault()).AddTo(ReactiveDisposer);
            // The edit command is enabled only while the selected entry has no variable name, so
            // variable entries cannot be edited here.
            ServerSettingCommand = SelectedServerSetting.Select(v => (v.VariableName is null)).ToReactiveCommand().WithSubscribe(ServerSettingEvent).AddTo(ReactiveDisposer);

            // mail exsamples
            MailSubject = new ReactiveProperty<string>().AddTo(ReactiveDisposer);
            // SetValidateAttribute applies whatever validation attributes are declared on the
            // MailBody property itself.
            MailBody = new ReactiveProperty<string>().SetValidateAttribute(() => MailBody).AddTo(ReactiveDisposer);

            PluginRecord = new ReactivePropertySlim<SendMailPluginRecord>(null).AddTo(ReactiveDisposer);
            VariableList = new ReactivePropertySlim<IVariableParameter[]>().AddTo(ReactiveDisposer);

            // file temp setting
            TempTypeList = new ReactivePropertySlim<Dictionary<string, TempTypes>>(
                            Enum.GetValues(typeof(TempTypes))
                            .OfType<TempTypes>()
                            .ToDictionary(v => v.GetEnumValueAttribute<StringAttribute>().Value))
                                .AddTo(ReactiveDisposer);
            // The label map above uses ToDictionary, which throws if two members share a label; a
            // member without StringAttribute would fail on .Value. The attachment type starts at
            // None.
            SelectedTempType = new ReactivePropertySlim<TempTypes>(TempTypes.None).AddTo(ReactiveDisposer);
            TempFilePath = new ReactiveProperty<string>().AddTo(ReactiveDisposer);
            // Opens a file or folder picker, depending on SelectedTempType.
            TempFileCommand = new ReactiveCommand().WithSubscribe(TempFileEvent).AddTo(ReactiveDisposer);
            TempClipBoardTipsCommand = new ReactiveCommand().WithSubscribe(TempClipBoardTipsEvent).AddTo(ReactiveDisposer);

            // The name starts as an empty string, not null.
            TempFileName = new ReactiveProperty<string>(string.Empty).AddTo(ReactiveDisposer);

            // error action setting
            ErrorActionList = new ReactivePropertySlim<Dictionary<string, ErrorActions>>(
                            Enum.GetValues(typeof(ErrorActions))
                            .OfType<ErrorActions>()
                            .ToDictionary(v => v.GetEnumValueAttribute<StringAttribute>().Value))
                                .AddTo(ReactiveDisposer);
            // The error action defaults to ending the operation as an error.
            SelectedErrorAction = new ReactivePropertySlim<ErrorActions>(ErrorActions.Error).AddTo(ReactiveDisposer);

            // file temp setting collection bind
            SelectedTempType.Subscribe(t =>
            {
                // Revalidates path and name on every type change, so their error state, and with
                // it the OK button, is recomputed for the new type.
                TempFilePath.ForceValidate();
                TempFileName.ForceValidate();

            }).AddTo(ReactiveDisposer);

            // message box Ok enabled
            new IObservable<bool>[]
            {
                MailSubject.ObserveHasErrors,
                MailBody.ObserveHasErrors,
                TempFilePath.ObserveHasErrors,
                TempFileName.ObserveHasErrors,
            }
            .CombineLatestValuesAreAllFalse()
            .Subscribe((enable) => CanExecuteOk = enable)
            .AddTo(ReactiveDisposer);
        }

        #region DialogAware member

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // The base call comes first, because the IsNew and Value checks below read state held
            // by the base class.
            base.OnDialogOpened(parameters);

            if (parameters is not null)
            {
                // variable collection
                if (parameters.ContainsKey(nameof(VariableList)))
                {
                    var vars = parameters.GetValue<IVariableParameter[]>(nameof(VariableList));
                    // Typed variables are kept out of VariableList; those typed as
                    // SmtpDefinisionsPluginRecord become extra server entries after DefaultValue,
                    // identified by name alone.
                    VariableList.Value = vars.Where(v => v.ValueType is null).ToArray();

                    // add smtpsettings 
                    vars.Where(v => v.ValueType == typeof(SmtpDefinisionsPluginRecord))
                        .ToList().ForEach(v => ServerSettingList.Add(new ServerValue(v.Name)));
                }

                // service debug
                if (parameters.ContainsKey(nameof(IsServiceMode)) && parameters.TryGetValue(nameof(IsServiceMode), out bool isService))
                {
                    // The flag stays false when the key is missing.
                    IsServiceMode = isService;
                }
            }

            // An existing step loads every field from Value, while a new step keeps the
            // constructor defaults.
            if (!IsNew)
            {
                if (Value is null)
                {
                    // An existing step must arrive with a record.
                    throw new ArgumentNullException();
                }

                // smtp settins; a variable no longer offered falls back to the inline entry
                SelectedServerSetting.Value = ServerSettingList.FirstOrDefault(v => v?.VariableName == Value.SmtpVariableName) ?? DefaultValue;
                DefaultValue.Value = Value.SmtpSettings;

                // body
                MailSubject.Value = Value.Subject;
                MailBody.Value = Value.Body;

                // Kept as the clone base for Apply.
                PluginRecord.Value = Value;

                // temp file settings
                SelectedTempType.Value = Value.TempType;
                TempFilePath.Value = Value.TempFilePath;
                TempFileName.Value = Value.TempFileName;
                SelectedErrorAction.Value = Value.TempErrorAction;
            }
            else
            {
                // A fresh record becomes the clone base, so Apply still has something to copy.
                PluginRecord.Value = new SendMailPluginRecord();
            }
        }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();

            // Releases every reactive member and subscription created in the constructor.
            ReactiveDisposer?.Dispose();
        }

        /// <summary>
        /// 添付ファイルを選択
        /// </summary>
        private void TempFileEvent()
        {
            try
            {
                // The current path seeds the picker so that it opens at the existing choice.
                string initFilePath = TempFilePath.Value;

                // Only the file and folder types open a picker; None and ClipBoard do nothing
                // here.
                switch (SelectedTempType.Value)
                {
                    case TempTypes.FilePath:
                        var openFileDialogSetting = new OpenFileDialogSettings
                        {
                            Title = "添付ファイル選択 - ClickerAce",
                            FileName = initFilePath,
                            Filter = "すべてのファイル|*.*",
                            FilterIndex = 0,
                        };

                        if (CommonDialogService.ShowDialog(openFileDialogSetting))
                        {
                            // The path changes only when the user confirms; on cancel the old
                            // value stays.
                            TempFilePath.Value = openFileDialogSetting.FileName;
                        }
                        break;

                    case TempTypes.FolderPath:
                        // Example: "C:\work\a.txt" is not an existing folder, so the picker starts
                        // at "C:\work". A null path stays null.
                        if (!Directory.Exists(initFilePath))
                        {
                            // Directory stringの場合、ファイル名まで含まれている場合は、エラーとなるため、強制的にフォルダ名のみに変換
                            initFilePath = Path.GetDirectoryName(initFilePath);
                        }

                        var folderBrowserDialogSettings = new FolderBrowserDialogSettings
                        {
                            Title = "添付フォルダ選択 - ClickerAce",
                            SelectedPath = initFilePath,
                            ShowNewFolderButton = true,
                        };

                        if (CommonDialogService.ShowDialog(folderBrowserDialogSettings))
                        {
                            TempFilePath.Value = folderBrowserDialogSettings.SelectedPath;
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // Picker failures are logged as warnings instead of escaping the command.
                OsLogger.Warn(ex);
            }
        }
        /// <summary>
        /// クリップボードに関する説明
        /// </summary>
        private void TempClipBoardTipsEvent()
        {
            try
            {
                // メッセージ作成
                var sb = new System.Text.StringBuilder();
                // The text explains how clipboard images and files are attached and named, and
                // that other data falls back to the selected error action.
                sb.AppendLine($"クリップボードに登録された画像、ファイルデータを添付ファイルとして送信します。");
                sb.AppendLine($"・画像データ");
                sb.AppendLine($"画面キャプチャなど画像データをはじめ、");
                sb.AppendLine($"Excelなどでコピーされた画像として変換可能なデータをPNG形式で添付します。");
                sb.AppendLine($"[添付ファイルの名前]を登録していた場合は登録名、");
                sb.AppendLine($"空欄とした場合には[clipborad.png]の名前で添付されます。");
                sb.AppendLine();
                sb.AppendLine($"・ファイルデータ");
                sb.AppendLine($"クリップボードに登録されたファイルデータをそのまま添付します。");
                sb.AppendLine($"単一のファイルで[添付ファイルの名前]を登録していた場合は登録名、");
                sb.AppendLine($"名前が空欄、または複数のファイルやフォルダが対象の場合は元のファイル名で添付されます。");
                sb.AppendLine();
                sb.AppendLine($"画像、ファイルとして取り扱えないデータは[エラー時の動作]で指定された操作を行います。");

                // Shown as a plain message dialog that has no effect on the form.
                DialogService.ShowMessageDialog(sb.ToString(), $"クリップボードについて - ClickerAce");
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings rather than thrown from the command.
                OsLogger.Warn(ex);
            }
        }

        /// <summary>
        /// 返却値作成
        /// </summary>
        /// <returns></returns>
        protected override SendMailPluginRecord Apply()
        {
            // Starts from a clone of the loaded record, so fields this dialog does not edit come
            // from it.
            var value = (SendMailPluginRecord)PluginRecord.Value.Clone();

            // smtp settings
            value.SmtpVariableName = SelectedServerSetting.Value?.VariableName;
            // SmtpVariableName is null for the inline entry. SmtpSettings comes from DefaultValue
            // in every case, including when a variable is chosen.
            value.SmtpSettings = DefaultValue.Value;

            // body 
            value.Subject = MailSubject.Value ?? string.Empty;
            // A null subject or body is stored as an empty string.
            value.Body = MailBody.Value ?? string.Empty;

            // temp settings
            value.TempType = SelectedTempType.Value;
            // Path and name are saved whatever the attachment type, so switching back to a file
            // type later finds them again.
            value.TempFilePath = TempFilePath.Value;
            value.TempFileName = TempFileName.Value;
            value.TempErrorAction = SelectedErrorAction.Value;

            return value;
        }
        #endregion

        /// <summary>
        /// サーバー情報選択イベント
        /// </summary>
        private void ServerSettingEvent()
        {
            try
            {
                // Looks up the SMTP definitions plugin among the loaded plugins; if it is absent
                // or not addable, the command silently does nothing.
                var plugin = PluginManager.Instance.Plugins.FirstOrDefault(p => p is SmtpDefinisionsPlugin) as IAddablePlugin;
                if (plugin is null)
                {
                    return;
                }

                // Opens that plugin's own edit control with variables disabled. The control edits
                // the selected entry's record, or a fresh instance of the plugin's record type
                // when none is set yet.
                var result = DialogService.ShowCustomDialog(plugin.EditControlName, new DialogParameters()
                {
                    { "Caption", $"{plugin.Title} - ClickerAce"},
                    { "Plugin", plugin },
                    { "Value", SelectedServerSetting.Value?.Value ?? Activator.CreateInstance(plugin.RecordType) },
                    { "EnableVariable", false }, // 変数を使用させない
                    { "IsServiceMode", IsServiceMode }, // サービスデバッグ
                });

                if (result.Result == ButtonResult.OK)
                {
                    // Only an OK result that carries a SmtpDefinisionsPluginRecord under "Value"
                    // updates the inline entry; any other outcome leaves it unchanged.
                    if (result.Parameters.TryGetValue<SmtpDefinisionsPluginRecord>("Value", out var value))
                    {
                        DefaultValue.Value = value;
                        // Setting Value already relabels the entry when the record changes. This
                        // call covers the case where the same instance comes back, because
                        // SetProperty then fires no callback.
                        DefaultValue.UpdateDisplayName();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings rather than thrown from the command.
                OsLogger.Warn(ex);
            }
        }
    }
}
