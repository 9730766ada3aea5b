/*
 * Backs the edit dialog for a plan-include step: reactive properties hold the form values,
 * OnDialogOpened loads an existing record into them, and Apply builds a fresh record from them.
 * Paths are shown either absolute or relative to the plan being edited; switching UseRelativePath
 * rewrites the current path through GetRelativePath or GetAbsolutePath, both resolving against
 * EditingPlanFilePath. OK stays disabled while the path or variable name has a validation error.
 * OpenPlanCommand launches another copy of the host program on the chosen plan and stays busy
 * until that copy responds.
 */
using WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Wpf.Framework.Services.Settings;
using WelveMex.WinApi;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reactive.Linq;
using System.Threading.Tasks;
using static WelveMex.ClickerAce.Plugin.Commons.CAPluginUtils;
using WelveMex.Validator;

namespace WelveMex.ClickerAce.Builtin.Plugin.PlanInclude.ViewModels
{
    public class PlanIncludeViewModel : BuiltinEditDialogBaseViewModel<PlanIncludeRecord>
    {
        #region OriginalReactiveProperties

        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> PlanFilePath { get; }
        public ReactivePropertySlim<bool> IsFailEvenContinue { get; }
        [VariableNameValidator]
        public ReactiveProperty<string> VariableName { get; }
        public ReactivePropertySlim<bool> UseRelativePath { get; }
        /// <summary>
        /// Set in OnDialogOpened from EditingPlanFilePath, so later checks use the base as it was
        /// when the dialog opened.
        /// </summary>
        public ReactivePropertySlim<string> BasePlanDirectoryPath { get; }
        /// <summary>
        /// True only when that base is non-empty; without a saved plan there is nothing to resolve
        /// relative paths against.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> EnableUseRelativePath { get; }

        #endregion
        #region Commands
        public ReactiveCommand FileSelectCommand { get; }
        public AsyncReactiveCommand OpenPlanCommand { get; }
        #endregion

        public PlanIncludeViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/PlanIncludePlugin";
            UseRelativePath = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposer);

            PlanFilePath= new ReactiveProperty<string>().SetValidateAttribute(()=>PlanFilePath)
                .SetValidateNotifyError(v =>
                {
                    // An empty value is left to the RequiredValidator attribute.
                    if (string.IsNullOrEmpty(v))
                    {
                        return null;
                    }

                    // When a saved plan exists, the value is resolved against it first, so a
                    // relative path is checked where it points rather than in the working
                    // directory.
                    if (!File.Exists(GetAbsolutePath(PlanFilePath.Value)))
                    {
                        return "ファイルが存在しません。";
                    }

                    return null;
                }).AddTo(ReactiveDisposer);
            IsFailEvenContinue = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposer);
            VariableName = new ReactiveProperty<string>("プラン読み込み結果").SetValidateAttribute(() => VariableName).AddTo(ReactiveDisposer);
            BasePlanDirectoryPath = new ReactivePropertySlim<string>().AddTo(ReactiveDisposer);
            EnableUseRelativePath =
                BasePlanDirectoryPath.Select(p => !string.IsNullOrEmpty(p))
                    .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            FileSelectCommand = new ReactiveCommand().WithSubscribe(FileSelectEvent).AddTo(ReactiveDisposer);
            // The open button is enabled only when the path is set and names an existing file,
            // resolved against the editing plan whenever a base exists.
            OpenPlanCommand = PlanFilePath.Select(p => !string.IsNullOrEmpty(p) && File.Exists(EnableUseRelativePath.Value ? GetAbsolutePath(p) : p))
                .ToAsyncReactiveCommand().WithSubscribe(OpenPlanEvent).AddTo(ReactiveDisposer);
            UseRelativePath.Subscribe(UseRelativePathChangedEvent).AddTo(ReactiveDisposer);
            //エラー入力の場合は、OKを押せないようにする
            new[] { PlanFilePath.ObserveHasErrors, VariableName.ObserveHasErrors}.CombineLatestValuesAreAllFalse()
                .Subscribe(b => CanExecuteOk = b).AddTo(ReactiveDisposer);
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            // 操作プランの場所が開いた時点でのBasePlanFilePathとなる(PlanFilePathが相対パスで設定されている場合、開いた時点のディレクトリによって異なるため、BasePlanDirectoryPathは開いた時点のディレクトリで固定しておく)
            BasePlanDirectoryPath.Value = EditingPlanFilePath;
            // UseRelativePath is set before PlanFilePath so the change handler converts the
            // still-empty path and the saved path is then loaded exactly as stored.
            if (!IsNew)
            {
                UseRelativePath.Value = Value.UseRelativePath;
                PlanFilePath.Value = Value.PlanFilePath;
                IsFailEvenContinue.Value = Value.IsFailEvenContinue;
                VariableName.Value = Value.PlanExecuteResult?.Name;
            }
            // A null name signals that every property changed, so all bindings refresh.
            RaisePropertyChanged(null);
        }

        protected override PlanIncludeRecord Apply()
        {
            var rec = new PlanIncludeRecord()
            {
                UseRelativePath = this.UseRelativePath.Value,
                PlanFilePath = this.PlanFilePath.Value,
                IsFailEvenContinue = this.IsFailEvenContinue.Value
            };
            // Without continue-on-failure, PlanExecuteResult stays null and the plugin attaches no
            // result callback.
            if (IsFailEvenContinue.Value)
            {
                // Typed bool because the plugin writes the boolean outcome of the included plan
                // into this variable.
                rec.PlanExecuteResult=new VariableParameter(VariableName.Value, typeof(bool));
            }
            return rec;
        }

        #region ViewMethod

        /// <summary>
        /// Runs after UseRelativePath has changed, which the helpers rely on. With the editing plan
        /// at C:\plans\main.capl, turning it on changes C:\plans\sub\a.capl to sub\a.capl; turning
        /// it off changes it back.
        /// </summary>
        private void UseRelativePathChangedEvent(bool isUseRelativePath)
        {
            if (isUseRelativePath)
            {
                PlanFilePath.Value = GetRelativePath(PlanFilePath.Value);
            }
            else
            {
                PlanFilePath.Value = GetAbsolutePath(PlanFilePath.Value);
            }
        }
        private void FileSelectEvent()
        {
            var settings = new OpenFileDialogSettings
            {
                Title = "操作プラン選択 - ClickerAce",
                FileName = PlanFilePath.Value,
                Filter = "ClickerAce操作プランファイル|*.capl|すべてのファイル|*.*",
                FilterIndex = 1
            };
            if(UseRelativePath.Value)
            {
                // In relative mode the dialog starts in the folder of the current target; with an
                // empty path the directory is null.
                settings.InitialDirectory = Path.GetDirectoryName(GetAbsolutePath(PlanFilePath.Value));
            }

            if (CommonDialogService.ShowDialog(settings))
            {
                // The picked file is stored relative to the editing plan when relative mode is on.
                PlanFilePath.Value = UseRelativePath.Value
                    ? GetRelativePath(settings.FileName)
                    : settings.FileName;
            }
        }

        /// <summary>
        /// Without a path or a file to open, a completed task is returned so the awaiting command
        /// simply ends.
        /// </summary>
        private Task OpenPlanEvent()
        {
            if (string.IsNullOrEmpty(PlanFilePath.Value))
            {
                return Task.CompletedTask;
            }
            
            var absFilePath = UseRelativePath.Value ? GetAbsolutePath(PlanFilePath.Value) : PlanFilePath.Value;
            if (!File.Exists(absFilePath))
            {
                return Task.CompletedTask;
            }

            // Starts a new instance of the host executable with the plan path as its argument,
            // quoted so a path with spaces stays one argument.
            var psi = new ProcessStartInfo()
            {
                FileName = Assembly.GetEntryAssembly().Location,
                Arguments = $"\"{absFilePath}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            var process = Process.Start(psi);

            // The task ends only once the new instance is idle and responding;
            // AsyncReactiveCommand keeps the command disabled until then, preventing repeated
            // launches.
            return Task.Run(() =>
            {
                // 完全にアイドル状態になるまで待機
                process.WaitForInputIdle();
                
                // 応答可能状態になるまでタスクを待機させる
                while (!process.Responding)
                {
                    // 10ms待機
                    Task.Delay(TimeSpan.FromMilliseconds(10)).Wait();
                    // Responding keeps the value first read until the process is refreshed.
                    process.Refresh();
                }   
            });

        }

        private string GetRelativePath(string value)
        {
            // 相対パスを使用しない場合は対象外; an empty or typed relative path is kept as it is.
            if (!UseRelativePath.Value || !Uri.TryCreate(value, UriKind.Absolute, out var path))
            {
                return value;
            }
            // MakeRelativeUri works from the base file's folder: C:\plans\main.capl against
            // C:\plans\sub\a.capl gives sub/a.capl, and against C:\other\b.capl gives
            // ../other/b.capl.
            var basePath = new Uri(EditingPlanFilePath);
            var relPath = basePath.MakeRelativeUri(path);
            // URI separators are turned back into Windows backslashes; a plan on another host (a
            // network share) has no relative form and is kept as given.
            return relPath.IsAbsoluteUri ? value : relPath.ToString().Replace('/', '\\');
        }

        private string GetAbsolutePath(string value)
        {
            // 操作プランが保存されていない場合は対象外; an empty path stays empty (null), as against
            // the base it would name the editing plan itself.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(EditingPlanFilePath))
            {
                return string.IsNullOrEmpty(value) ? null : value;
            }

            // The value resolves against the editing plan's folder: sub\a.capl becomes
            // C:\plans\sub\a.capl and ..\x.capl becomes C:\x.capl.
            var absPath = new Uri(new Uri(EditingPlanFilePath), value);
            return absPath.LocalPath;
        }

        #endregion
    }
}
