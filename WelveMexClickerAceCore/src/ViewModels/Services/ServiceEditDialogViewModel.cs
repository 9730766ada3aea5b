/*
 * Backs a dialog that registers a new service entry or edits an existing one built from an
 * operation plan file. OnDialogOpened loads an existing ServiceData passed under "Value" and
 * builds the status choices, and the constructor wires the reactive properties. Choosing a plan
 * file revalidates it, may rename the service and resets the chosen status. OK packs the edited
 * values into a new ServiceData returned under "Value", while cancel closes with a null result.
 */
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Services;
using WelveMex.Common;
using WelveMex.Logging;
using WelveMex.Wpf.Framework.Services.Settings;
using WelveMex.Wpf.Framework.ViewModels;
using Prism.Common;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using WelveMex.Validator;
using System.IO;

namespace WelveMex.ClickerAce.Core.ViewModels.Services
{
    /// <summary>
    /// サービスプラン編集ダイアログビューモデルクラス
    /// </summary>
    public class ServiceEditDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// モデルクラス
        /// </summary>
        public ServiceData SelectedData { get; private set; }

        /// <summary>
        /// Starts true and is set false only when OnDialogOpened receives an existing entry; the
        /// path validator and OkEvent branch on it.
        /// </summary>
        public ReactivePropertySlim<bool> IsNewData { get; }

        /// <summary>
        /// 操作プラン
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> PlanFilePath { get; }

        /// <summary>
        /// サービス名
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> ServiceName { get; }

        /// <summary>
        /// These display-only values are copied from the existing entry when the dialog opens.
        /// </summary>
        public ReactivePropertySlim<DateTime?> LastStartDateTime { get; }
        public ReactivePropertySlim<DateTime?> LastStopDateTime { get; }

        public ReactivePropertySlim<string> ErrorMessage { get; }

        public ReactivePropertySlim<ServiceStatus> SelectedStatus { get; }

        /// <summary>
        /// 操作プラン選択コマンド
        /// </summary>
        public ReactiveCommand PlanFileSelectCommand { get; }

        /// <summary>
        /// True while either the plan path or the service name has a validation error, and false
        /// before any validation runs.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        /// <summary>
        /// OKコマンド
        /// </summary>
        public ReactiveCommand OkCommand { get; }
        /// <summary>
        /// キャンセルコマンド
        /// </summary>
        public ReactiveCommand CancelCommand { get; }

        /// <summary>
        /// Maps each status's StringAttribute text to the status, so the view shows labels and
        /// binds back to enum values.
        /// </summary>
        public ReactivePropertySlim<Dictionary<string, ServiceStatus>> StatusList { get; }

        /// <summary>
        /// 初期化イベント
        /// </summary>
        /// <param name="parameters"></param>
        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            Title = "サービスプラン登録 - ClickerAce";
            var serviceStatusList = new List<ServiceStatus>();

            // A "Value" entry that is not a ServiceData throws ArgumentException instead of
            // silently opening as new.
            if (parameters.ContainsKey("Value"))
            {
                if (!parameters.TryGetValue("Value", out ServiceData value))
                {
                    throw new ArgumentException();
                }

                SelectedData = value;
                IsNewData.Value = false;
                PlanFilePath.Value = SelectedData.OriginalFileName;
                ServiceName.Value = SelectedData.Name;
                LastStartDateTime.Value = SelectedData.LastStartDateTime;
                LastStopDateTime.Value = SelectedData.LastStopDateTime;
                ErrorMessage.Value = SelectedData.ErrorMessage;
                SelectedStatus.Value = SelectedData.Status;
                // Worked cases: existing Running gives Waiting, Running, ErrorFree; existing
                // Waiting gives Waiting, ErrorFree, since the Any check skips the duplicate;
                // existing ErrorFree gives Ready, ErrorFree; a new entry keeps the constructor
                // default Ready and gives Ready, ErrorFree.
                if (SelectedStatus.Value != ServiceStatus.ErrorFree)
                {
                    serviceStatusList.Add(ServiceStatus.Waiting);
                }
            }

            if (SelectedStatus.Value != ServiceStatus.ErrorFree)
            {
                if(!serviceStatusList.Any(s => s == SelectedStatus.Value))
                {
                    serviceStatusList.Add(SelectedStatus.Value);
                }
            }
            else
            {
                serviceStatusList.Add(ServiceStatus.Ready);
            }

            serviceStatusList.Add(ServiceStatus.ErrorFree);
            // ToDictionary throws if two listed statuses share the same label, so the duplicate
            // checks above matter.
            StatusList.Value = serviceStatusList.ToDictionary(s => OsAttribute.GetEnumValueAttribute<StringAttribute>(s, true).Value, s => s);
        }





        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ServiceEditDialogViewModel()
            : base()
        {
            IsNewData = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposable);

            // Checks run in order: unchanged stored path, empty input, file existence, then plugin
            // support, with the first failure becoming the error text.
            PlanFilePath = new ReactiveProperty<string>().SetValidateAttribute(() => PlanFilePath)
                .SetValidateNotifyError(planFile =>
                {
                    // The file check runs for new entries and for a newly chosen file. An existing
                    // entry keeps its stored path even if that file no longer exists.
                    if(!IsNewData.Value && planFile == SelectedData?.OriginalFileName)
                    {
                        return null;
                    }

                    // Empty input is left to the RequiredValidator attribute, so only one message
                    // appears.
                    if(string.IsNullOrEmpty(planFile)) { return null; }
                    if (!File.Exists(planFile))
                    {
                        return "ファイルが存在しません。";
                    }
                    if(!PlanManagers.CheckServiceSupportedPlugin(planFile))
                    {
                        return "利用できないプラグインが使用されています。";
                    }
                    return null;
                })
                .AddTo(ReactiveDisposable);

            ServiceName = new ReactiveProperty<string>()
                .SetValidateAttribute(() => ServiceName)
                .AddTo(ReactiveDisposable);

            LastStartDateTime = new ReactivePropertySlim<DateTime?>().AddTo(ReactiveDisposable);
            LastStopDateTime = new ReactivePropertySlim<DateTime?>().AddTo(ReactiveDisposable);
            ErrorMessage = new ReactivePropertySlim<string>().AddTo(ReactiveDisposable);
            StatusList = new ReactivePropertySlim<Dictionary<string, ServiceStatus>>().AddTo(ReactiveDisposable);
            SelectedStatus = new ReactivePropertySlim<ServiceStatus>(ServiceStatus.Ready).AddTo(ReactiveDisposable);
            // The file dialog opens at the current path, and the path changes only when the user
            // confirms a file.
            PlanFileSelectCommand = new ReactiveCommand().WithSubscribe(() =>
            {
                var dialog = new OpenFileDialogSettings
                {
                    Title = "操作プラン選択 - ClickerAce",
                    FileName = PlanFilePath.Value,
                    Filter = "操作プランファイル|*.capl|すべてのファイル|*.*",
                    FilterIndex = 0,
                };

                if (CommonDialogService.ShowDialog(dialog))
                {
                    PlanFilePath.Value = dialog.FileName;
                }
            })
            .AddTo(ReactiveDisposable);

            // Pairwise pairs each path value with the one before it; the property first yields its
            // initial null, so the first selection arrives as a pair whose old item is null.
            PlanFilePath.Pairwise().Subscribe(pair =>
            {
                // The name follows the file only while it is empty or still equals the old file's
                // base name. For example, moving from plan1.capl to plan2.capl turns "plan1" into
                // "plan2", but a typed name is kept.
                if (string.IsNullOrEmpty(ServiceName.Value) || ServiceName.Value.Equals(System.IO.Path.GetFileNameWithoutExtension(pair.OldItem)))
                {
                    ServiceName.Value = System.IO.Path.GetFileNameWithoutExtension(pair.NewItem);
                }
                // Selects the first listed entry among Ready, Running and Waiting; for example,
                // the list Waiting, Running, ErrorFree yields Waiting. The current status stays
                // only while StatusList has not been filled.
                SelectedStatus.Value = StatusList.Value?.Where(s => OsUtils.Exists(s.Value, new[] { ServiceStatus.Ready, ServiceStatus.Running, ServiceStatus.Waiting })).FirstOrDefault().Value ?? SelectedStatus.Value;
            }).AddTo(ReactiveDisposable);

            // Emits false only while both error streams are false, then inverts to give the
            // has-errors flag.
            HasErrors = new[]
                {
                    PlanFilePath.ObserveHasErrors,
                    ServiceName.ObserveHasErrors,
                }.CombineLatestValuesAreAllFalse()
                .Inverse()
                .ToReadOnlyReactivePropertySlim(false)
                .AddTo(ReactiveDisposable);

            // The command can run only while HasErrors is false.
            OkCommand = HasErrors.Inverse().ToReactiveCommand().WithSubscribe(OkEvent).AddTo(ReactiveDisposable);
            CancelCommand = new ReactiveCommand().WithSubscribe(CancelEvent).AddTo(ReactiveDisposable);
        }

        /// <summary>
        /// OKイベント
        /// </summary>
        private void OkEvent()
        {
            if (HasErrors.Value) { return; }

            try
            {
                ServiceData data;
                // An unchanged path builds the entry from the name and the existing data, and a
                // new path is passed to the constructor as well.
                if (PlanFilePath.Value == SelectedData?.OriginalFileName)
                {
                    data = new ServiceData(ServiceName.Value, SelectedData);
                }
                else
                {
                    data = new ServiceData(PlanFilePath.Value, ServiceName.Value, SelectedData);
                }

                // New entries are stamped with the current time, and edits keep the stored update
                // time; IsNewData is false only after SelectedData was set.
                data.LastUpdateDateTime = IsNewData.Value ? DateTime.Now : SelectedData.LastUpdateDateTime;
                data.Status = SelectedStatus.Value;


                var parameters = new DialogParameters
                {
                    { "Value", data },
                };

                var result = new DialogResult(ButtonResult.OK, parameters);
                RaiseRequestClose(result);
            }
            catch (Exception ex)
            {
                // A failure while building the result is logged as a warning, and the dialog stays
                // open.
                OsLogger.Warn(ex);
            }
        }

        /// <summary>
        /// キャンセルイベント
        /// </summary>
        private void CancelEvent()
        {
            // A null result lets the caller tell cancel apart from OK, which carries "Value".
            RaiseRequestClose(null);
        }
    }
}
