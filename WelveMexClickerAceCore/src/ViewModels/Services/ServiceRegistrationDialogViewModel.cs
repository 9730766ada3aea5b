/*
 * Runs a dialog where the user edits a working list of service entries and then installs the whole
 * list or uninstalls the service. Opening the dialog requires an operation plan parameter, loads
 * the manager's saved entries and copies them, sorted by name, into EditingServiceList. Add, edit
 * and delete change only that working list and raise HasChanged, which is the only thing that
 * enables OK. OK checks that every entry's file exists, installs the list through the manager and
 * closes. All async commands share SharedCanExecute, and IsBussy blocks closing while an install
 * or uninstall runs.
 */
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Library.Services;

using Prism.Services.Dialogs;

using Reactive.Bindings;
using Reactive.Bindings.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using WelveMex.Common;
using WelveMex.Wpf.Framework.ViewModels;
using WelveMex.Wpf.Framework.Services.Dialogs;
using WelveMex.Logging;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.ClickerAce.Plugin.Commons;
using System.Diagnostics;

namespace WelveMex.ClickerAce.Core.ViewModels.Services
{
    public class ServiceRegistrationDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Its token is passed to both the install and the uninstall call.
        /// </summary>
        private CancellationTokenSource CTSource { get; } = new CancellationTokenSource();
        /// <summary>
        /// Resolved through OsSingleton on every access rather than stored in a field.
        /// </summary>
        private ServiceRegistrationManager ServiceRegistrationManager => OsSingleton<ServiceRegistrationManager>.Instance;
        public OperationPlan Plan { get; set; }

        public ReactiveCollection<ServiceData> EditingServiceList { get; }
        public ReactivePropertySlim<ServiceData> SelectedService { get; }
        public ReadOnlyReactiveCollection<ServiceData> InstalledServiceList { get; }
        public AsyncReactiveCommand AddCommand { get; }
        public AsyncReactiveCommand DeleteCommand { get; }
        public AsyncReactiveCommand EditCommand { get; }
        ReactivePropertySlim<bool> HasChanged { get; }
        ReactivePropertySlim<bool> IsBussy { get; }
        public ReadOnlyReactivePropertySlim<bool> HasError { get; }
        public AsyncReactiveCommand OkCommand { get; }
        public AsyncReactiveCommand CancelCommand { get; }
        public AsyncReactiveCommand UninstallCommand { get; }
        /// <summary>
        /// ReactiveProperty sets a shared flag false while any command built on it runs, so one
        /// running command disables all the others.
        /// </summary>
        public ReactivePropertySlim<bool> SharedCanExecute { get; }
        public ReactiveCommand HelpCommand { get; }
        public ServiceRegistrationDialogViewModel() : base()
        {
            Title = "サービス登録 - ClickerAce";

            SharedCanExecute = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposable);
            HasChanged = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
            IsBussy = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);

            EditingServiceList = new ReactiveCollection<ServiceData>().AddTo(ReactiveDisposable);
            SelectedService = new ReactivePropertySlim<ServiceData>().AddTo(ReactiveDisposable);

            AddCommand = SharedCanExecute.ToAsyncReactiveCommand().WithSubscribe(AddEvent).AddTo(ReactiveDisposable);
            // Delete and edit need a selected entry as well as the shared flag.
            DeleteCommand = SelectedService.Select(s => s != null).ToAsyncReactiveCommand(SharedCanExecute).WithSubscribe(DeleteEvent).AddTo(ReactiveDisposable);
            EditCommand = SelectedService.Select(s => s != null).ToAsyncReactiveCommand(SharedCanExecute).WithSubscribe(EditEvent).AddTo(ReactiveDisposable);
            // OK stays disabled until the working list has been changed.
            OkCommand = HasChanged.ToAsyncReactiveCommand(SharedCanExecute).WithSubscribe(OkEvent).AddTo(ReactiveDisposable);
            CancelCommand = SharedCanExecute.ToAsyncReactiveCommand().WithSubscribe(CancelEvent).AddTo(ReactiveDisposable);
            // Uninstall is enabled by the manager's installed-state property, not by anything in
            // this dialog.
            UninstallCommand = ServiceRegistrationManager.IsServiceInstalled.ToAsyncReactiveCommand(SharedCanExecute).WithSubscribe(UninstallEvent).AddTo(ReactiveDisposable);
            HelpCommand = new ReactiveCommand().WithSubscribe(HelpEvent).AddTo(ReactiveDisposable);
        }
        /// <summary>
        /// Opens the help page through the shell, normally the default browser; any failure is
        /// written to the console and nothing else happens.
        /// </summary>
        void HelpEvent()
        {
            try
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = CAPluginUtils.ClickerAceUrl + "help/ClickerAceService",
                    UseShellExecute = true,
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        async Task AddEvent()
        {
            try
            {
                // A new entry is taken only when the edit dialog hands back a ServiceData under
                // "Value".
                if (DialogService.ShowCustomDialog(
                        "ServiceEditDialog",
                        new DialogParameters()
                        {
                            { "Caption", "サービス操作プラン選択 - ClickerAce" },
                            { "Mode", "New" },
                        },
                        DialogButtons.OKCancel, ButtonResult.OK)
                    .Parameters.TryGetValue<ServiceData>("Value", out var addData))
                {
                    // Entries with the same UniqueId count as one plan, so an overwrite asks
                    // first, with No as the default.
                    var svs = EditingServiceList.FirstOrDefault(e => e.UniqueId == addData.UniqueId);
                    if (svs != null)
                    {
                        if (ButtonResult.No == DialogService.ShowMessageDialog(
                                "同じ操作プランが登録されています。\n上書きしますがよろしいですか？",
                                "上書き確認",
                                DialogButtons.YesNo, ButtonResult.No).Result)
                        {
                            return;
                        }
                        // The old entry is removed and the new one appended, so it moves to the
                        // end. For example, with A and B listed, re-adding B's plan gives A, then
                        // the new B.
                        EditingServiceList.Remove(svs);
                    }
                    EditingServiceList.Add(addData);
                    HasChanged.Value = true;
                }
            }
            catch (Exception e)
            {
                OsLogger.Warn(e);
            }
        }


        /// <summary>
        /// Deletes the selected entry after a Yes/No confirmation that defaults to No; the change
        /// is only applied on OK.
        /// </summary>
        async Task DeleteEvent()
        {
            var service = SelectedService.Value;
            if (service != null)
            {
                try
                {
                    if (ButtonResult.Yes == DialogService.ShowMessageDialog(
                            "サービス[" + service.Name + "]を削除します。\nよろしいですか？",
                            "削除確認",
                            DialogButtons.YesNo, ButtonResult.No).Result)
                    {
                        if (EditingServiceList.Contains(service))
                        {
                            EditingServiceList.Remove(service);
                        }
                        // Set even when the entry was already gone from the list, which enables OK
                        // anyway.
                        HasChanged.Value = true;
                    }
                }
                catch (Exception e)
                {
                    OsLogger.Warn(e);
                }
            }
        }

        /// <summary>
        /// Replaces the selected entry in place, so unlike add it keeps its position. Nothing is
        /// changed unless the dialog returns OK along with a value.
        /// </summary>
        async Task EditEvent()
        {
            var edit = SelectedService.Value;
            if (edit == null) return;
            if (edit != null)
            {
                var result = DialogService.ShowCustomDialog(
                        "ServiceEditDialog",
                        new DialogParameters()
                        {
                            { "Caption", "サービス操作プラン選択 - ClickerAce" },
                            { "Value", edit },
                        },
                        DialogButtons.OKCancel, ButtonResult.OK);
                if (result.Result == ButtonResult.OK && result.Parameters.TryGetValue<ServiceData>("Value", out var newPlan))
                {
                    var index = EditingServiceList.IndexOf(edit);
                    // Thrown when the selected entry is no longer in the list. There is no catch
                    // here, so the exception leaves the command.
                    if (index == -1) throw new IndexOutOfRangeException();
                    EditingServiceList[index] = newPlan;
                    HasChanged.Value = true;
                }
            }
        }

        /// <summary>
        /// The dialog cannot work without a "Plan" parameter; a missing plan is logged and the
        /// dialog fails to open.
        /// </summary>
        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            if (!parameters.TryGetValue<OperationPlan>("Plan", out var plan))
            {
                OsLogger.Error("Not setting plan data.");
                throw new Exception("操作プランがありません");
            }
            Plan = plan;

            ServiceRegistrationManager.LoadServiceData();
            // Loading must come before reading TaskDatas. The sort only affects the initial
            // display order.
            ServiceRegistrationManager.TaskDatas.OrderBy(t => t.Name).ToList().ForEach(EditingServiceList.Add);
        }

        /// <summary>
        /// Closing is refused while an install or uninstall runs. With unsaved changes it needs an
        /// explicit OK, and Cancel is the default answer.
        /// </summary>
        protected override bool CanCloseDialog()
        {
            if (IsBussy.Value) return false;
            return (!HasChanged.Value ||
                    ButtonResult.OK == DialogService.ShowMessageDialog(
                        "サービス登録を終了します。\n行った変更は適用されませんが、よろしいですか？",
                        "終了確認",
                        DialogButtons.OKCancel, ButtonResult.Cancel).Result);
        }

        async Task OkEvent()
        {
            try
            {
                IsBussy.Value = true;
                // Only the first missing file is reported, and nothing is installed until every
                // FilePath exists.
                var nofile = EditingServiceList.FirstOrDefault(s =>
                {
                    return !System.IO.File.Exists(s.FilePath);
                });
                if (nofile != null)
                {
                    DialogService.ShowMessageDialog($"[{nofile.OriginalFileName}]" + "が見つかりません。", "エラー");
                    return;
                }

                // The whole working list is handed over at once. A false result leaves the dialog
                // open with the edits intact.
                if (!await this.ServiceRegistrationManager.InstallServiceAsync(EditingServiceList, CTSource.Token))
                {
                    DialogService.ShowMessageDialog(
                        "サービスのインストールに失敗しました。",
                        "サービス登録 - ClickerAce");
                    return;
                }
                // Cleared before closing so that CanCloseDialog does not ask about discarding
                // changes that were just installed.
                HasChanged.Value = false;
            }
            catch (Exception e)
            {
                // Errors are handed to ErrorHandler and the return skips the close, so the user
                // can retry.
                ErrorHandler(e, null);
                return;
            }
            finally
            {
                // Cleared in finally because CanCloseDialog refuses while the flag is set, and the
                // close request below depends on it.
                IsBussy.Value = false;
            }
            RaiseRequestClose(new DialogResult(ButtonResult.OK));
        }

        Task CancelEvent()
        {
            // A null result goes through CanCloseDialog, which asks for confirmation when there
            // are unsaved edits.
            RaiseRequestClose(null);
            return Task.CompletedTask;
        }

        async Task UninstallEvent()
        {
            try
            {
                // Set before the confirmation, so closing is blocked while the question is shown;
                // the finally block clears the flag even when the user cancels.
                IsBussy.Value = true;
                if (ButtonResult.OK != DialogService.ShowMessageDialog(
                        "サービスをアンインストールします。\n登録した操作プランが全て削除されますが、よろしいですか？",
                        "確認",
                        DialogButtons.OKCancel, ButtonResult.Cancel).Result)
                {
                    return;
                }
                await this.ServiceRegistrationManager.UninstallService(CTSource.Token);
                // After uninstalling, the local edits no longer count as pending, so closing does
                // not prompt.
                HasChanged.Value = false;
            }
            catch (Exception e)
            {
                ErrorHandler(e, null);
                return;
            }
            finally
            {
                IsBussy.Value = false;
            }
            // Reached only after a successful uninstall. The dialog then closes with OK, the same
            // result as a successful install.
            RaiseRequestClose(new DialogResult(ButtonResult.OK));
        }
    }
}
