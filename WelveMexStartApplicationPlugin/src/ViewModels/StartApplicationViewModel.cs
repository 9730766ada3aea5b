/*
 * Backs the edit dialog for a launch record with reactive properties that validate the path,
 * folder and timeout as the user types. OnDialogOpened fills them from an existing record and
 * takes the offered variables from the dialog parameters. Apply builds a fresh record from them,
 * strips surrounding quotes, and decides from the path whether Action waits for the program to go
 * idle. HasErrors merges the validation streams and drives CanExecuteOk. Everything is added to
 * ReactiveDisposer, which OnDialogClosed disposes, so the properties stop notifying after the
 * dialog closes.
 */
using Prism.Services.Dialogs;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Validator;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.Services;
using WelveMex.Wpf.Framework.Services.Settings;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Unity;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.StartApplicationPlugin.Commons;
using System.IO;

namespace WelveMex.StartApplicationPlugin.ViewModels
{
    public class StartApplicationViewModel : EditDialogBaseViewModel<StartApplicationRecord>
    {
        #region memberFields
        /// <summary>
        /// Collects every reactive property, subscription and command built in the constructor so
        /// they can all be released together.
        /// </summary>
        protected CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();
        #endregion // memberFields

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public StartApplicationViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/StartApplicationPlugin";
            // Both the required-value attribute on the property and this existence check apply;
            // Utils.CheckFile decides what counts as an existing file.
            FilePath = new ReactiveProperty<string>(string.Empty)
                .SetValidateAttribute(() => FilePath)
                .SetValidateNotifyError(f =>
                {
                    if (!Utils.CheckFile(f))
                        return "存在しないファイルです";
                    return null;
                })
                .AddTo(ReactiveDisposer);
            Arguments = new ReactiveProperty<string>(string.Empty)
                .SetValidateAttribute(() => Arguments)
                .AddTo(ReactiveDisposer);
            // Starts as null rather than empty, unlike FilePath and Arguments.
            WorkDirectory = new ReactiveProperty<string>()
                .SetValidateAttribute(() => WorkDirectory)
                .SetValidateNotifyError(d =>
                {
                    if (!Utils.CheckDirectory(d))
                        return "存在しないフォルダです";
                    return null;
                })
                .AddTo(ReactiveDisposer);
            IsWaitProcessFinish = new ReactivePropertySlim<bool>(false)
                .AddTo(ReactiveDisposer);
            IsBackGroundProcess = new ReactivePropertySlim<bool>(false)
                .AddTo(ReactiveDisposer);
            // -1 stands for no time limit, which Action treats as waiting without end.
            RecWaitTimeoutSeconds = new ReactiveProperty<int>(-1).AddTo(ReactiveDisposer);
            // The string property is the text-box side of RecWaitTimeoutSeconds. Any stored value
            // of -1 or less shows as empty text, and null, empty or unparsable text converts back
            // to -1. For example, "30" stores 30, "" stores -1, and a stored -5 shows as an empty
            // box.
            WaitTimeoutSeconds = RecWaitTimeoutSeconds
                .ToReactivePropertyAsSynchronized(p => p.Value, p =>  p > -1 ? p.ToString() : string.Empty, v => v != null && !string.Empty.Equals(v) && int.TryParse(v.ToString(), out int val) ? val : -1)
                .SetValidateAttribute(() => WaitTimeoutSeconds)
                .AddTo(ReactiveDisposer);
            VariableParameters = new ReactivePropertySlim<IVariableParameter[]>(default)
                .AddTo(ReactiveDisposer);

            // エラー検知
            HasErrors = new[]{
                FilePath.Select(f => f == null || string.Empty.Equals(f)),
                FilePath.ObserveHasErrors,
                Arguments.ObserveHasErrors,
                WorkDirectory.ObserveHasErrors,
                WaitTimeoutSeconds.ObserveHasErrors}
                .CombineLatestValuesAreAllFalse()
                .Inverse()
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);

            // HasErrors is true while FilePath is empty or while any of the four validated
            // properties holds an error. This subscription keeps CanExecuteOk opposite to it.
            HasErrors
                .Subscribe(r => CanExecuteOk = !r)
                .AddTo(ReactiveDisposer);

            // コマンド関連
            FileSelectCommand = new ReactiveCommand()
                .WithSubscribe(FileSelectEvent)
                .AddTo(ReactiveDisposer);
            WorkDirectorySelectCommand = new ReactiveCommand()
                .WithSubscribe(WorkDirectorySelectEvent)
                .AddTo(ReactiveDisposer);
        }

        #region Properties

        /// <summary>
        /// ファイルパス
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> FilePath { get; }
        /// <summary>
        /// 引数
        /// </summary>
        public ReactiveProperty<string> Arguments { get; }
        /// <summary>
        /// 作業フォルダ
        /// </summary>
        public ReactiveProperty<string> WorkDirectory { get; }
        /// <summary>
        /// ファイル選択コマンド
        /// </summary>
        public ReactiveCommand FileSelectCommand { get; }
        /// <summary>
        /// 作業フォルダ選択コマンド
        /// </summary>
        public ReactiveCommand WorkDirectorySelectCommand { get; }
        /// <summary>
        /// プロセス終了を待機する
        /// </summary>
        public ReactivePropertySlim<bool> IsWaitProcessFinish { get; }
        /// <summary>
        /// バックグラウンドで実行する
        /// </summary>
        public ReactivePropertySlim<bool> IsBackGroundProcess { get; }
        /// <summary>
        /// 最大待機時間(秒)
        /// </summary>
        public ReactiveProperty<int> RecWaitTimeoutSeconds { get; }
        /// <summary>
        /// 最大待機時間(秒)
        /// </summary>
        public ReactiveProperty<string> WaitTimeoutSeconds { get; }

        /// <summary>
        /// エラー検知
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        /// <summary>
        /// Set in OnDialogOpened from the "VariableList" parameter; it stays null when that
        /// parameter is absent.
        /// </summary>
        public ReactivePropertySlim<IVariableParameter[]> VariableParameters { get; }

        /// <summary>
        /// ダイアログサービス
        /// Unityによる自動インジェクションを行う
        /// </summary>
        [Dependency]
        public IDialogService DialogService { get; set; }
        /// <summary>
        /// Unity fills both services by property injection after construction, so they are used
        /// only from the command handlers, not from the constructor.
        /// </summary>
        [Dependency]
        public ICommonDialogService CommonDialogService { get; set; }
        #endregion // Properties

        #region DialogEvent

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            if (parameters != null && parameters.ContainsKey("VariableList"))
            {
                // Only variables whose ValueType is null are offered.
                VariableParameters.Value = parameters.GetValue<IVariableParameter[]>("VariableList").Where(v => v.ValueType == null).ToArray();
            }
            // For an existing record each editable value is copied in. IsWaitProcessStart is not
            // copied, because Apply works it out again from the path.
            if (!IsNew)
            {
                // Editing an existing entry without a record is treated as an error.
                if (Value == null)
                    throw new ArgumentNullException();
                FilePath.Value = Value.FilePath;
                Arguments.Value = Value.Arguments;
                WorkDirectory.Value = Value.WorkDirectory;
                IsWaitProcessFinish.Value = Value.IsWaitProcessFinish;
                IsBackGroundProcess.Value = Value.IsBackGroundProcess;
                RecWaitTimeoutSeconds.Value = Value.WaitTimeoutSeconds;
            }
        }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();
            // Releases every property, subscription and command from the constructor, so nothing
            // here notifies after close.
            ReactiveDisposer.Dispose();
        }
        #endregion

        /// <summary>
        /// Builds a new record and leaves Value itself unchanged.
        /// </summary>
        protected override StartApplicationRecord Apply()
        {
            string filePath = FilePath.Value;
            // One pair of surrounding double quotes is removed, so a value of "C:\Tools\run.exe",
            // quotes included, becomes C:\Tools\run.exe. Quotes inside the path are kept, and
            // Arguments is not changed.
            if (filePath != null && filePath.StartsWith("\"") && filePath.EndsWith("\""))
            {
                filePath = filePath.Substring(1, filePath.Length - 2);
            }
            string workDirectory = WorkDirectory.Value;
            if (workDirectory != null && workDirectory.StartsWith("\"") && workDirectory.EndsWith("\""))
            {
                workDirectory = workDirectory.Substring(1, workDirectory.Length - 2);
            }
            // FilePath is assigned first in the initializer, and its setter extracts the icon from
            // the chosen file.
            return new StartApplicationRecord()
            {
                FilePath = filePath,
                Arguments = Arguments.Value,
                WorkDirectory = workDirectory,
                IsWaitProcessStart = IsProgramPath(filePath),
                IsWaitProcessFinish = IsWaitProcessFinish.Value,
                IsBackGroundProcess = IsBackGroundProcess.Value,
                WaitTimeoutSeconds = RecWaitTimeoutSeconds.Value,
            };
        }

        #region Event

        /// <summary>
        /// ファイルの選択
        /// </summary>
        private void FileSelectEvent()
        {
            var settings = new OpenFileDialogSettings()
            {
                Multiselect = false,
                Filter = "すべてのファイル|*.*",
            };

            // A path that is already entered seeds the dialog with its file name and folder, so
            // browsing starts there.
            if (!string.Empty.Equals(FilePath.Value))
            {
                settings.FileName = Path.GetFileName(FilePath.Value);
                settings.InitialDirectory = Path.GetDirectoryName(FilePath.Value);
            }

            if (CommonDialogService.ShowDialog(settings))
            {
                // The chosen file is checked again, and only an existing one replaces FilePath;
                // cancelling the dialog leaves FilePath as it was.
                if (settings.FileName == null || !File.Exists(settings.FileName))
                {
                    DialogService.ShowMessageDialog("ファイルが存在しません。");
                    return;
                }
                FilePath.Value = settings.FileName;
            }
        }

        /// <summary>
        /// 作業フォルダの選択
        /// </summary>
        private void WorkDirectorySelectEvent()
        {
            var settings = new FolderBrowserDialogSettings()
            {
                Title = "作業フォルダを選択",
                ShowNewFolderButton = true,
            };

            // A folder that is already entered becomes the dialog's starting selection.
            if (!string.Empty.Equals(WorkDirectory.Value))
            {
                settings.SelectedPath = WorkDirectory.Value;
            }

            if (CommonDialogService.ShowDialog(settings))
            {
                // Same rule as for files: only an existing folder is taken.
                if (settings.SelectedPath == null || !Directory.Exists(settings.SelectedPath))
                {
                    DialogService.ShowMessageDialog("フォルダが存在しません。");
                    return;
                }
                WorkDirectory.Value = settings.SelectedPath;
            }
        }

        /// <summary>
        /// プロセス開始の待機対象を返すか確認する
        /// </summary>
        /// <returns>ファイルが.batまたは.ps1か、"cmd.exe" "powershell.exe"で終わるならfalseを返す</returns>
        private bool IsProgramPath(string filePath)
        {
            // The result becomes IsWaitProcessStart, so these script and shell paths make Action
            // skip the WaitForInputIdle loop; a null full path also gives false.
            string fullpath = Utils.GetFullPath(filePath);
            if (fullpath == null)
                return false;
            return !(fullpath.EndsWith(".bat") || fullpath.EndsWith(".ps1") || fullpath.EndsWith("cmd.exe") || fullpath.EndsWith("powershell.exe"));
        }

        #endregion
    }
}
