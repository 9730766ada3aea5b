/*
 * Backs a ribbon menu. It exposes the play, recording, license and plan-mode state of shared
 * manager singletons as reactive properties and turns ribbon clicks into commands. The
 * parameterless constructor builds every property and command and collects them in
 * ReactiveDisposable. The injecting constructor then hooks ExitCommand into the application's Exit
 * and Exiting commands, and FinalizeViewModel removes it again. Exiting runs the plan-closing
 * operation command, which can cancel the shutdown. Entering the view stores the current version
 * in the settings when it is newer than the stored maximum.
 */
using System;
using System.ComponentModel;
using System.Windows;
using WelveMex.ClickerAce.Core.Commands;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Library.Commons;
using WelveMex.Common;
using WelveMex.Wpf.Framework.Extensions;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.Diagnostics;


namespace WelveMex.ClickerAce.Core.ViewModels
{
    /// <summary>
    /// リボンメニュービューモデル
    /// </summary>
    public class RibbonMenuViewModel : Wpf.Framework.ViewModels.NavigationalViewModelBase
    {
        /// <summary>
        /// Builds all reactive state and commands. Each one is added to ReactiveDisposable, so its
        /// subscription ends when that container is disposed. The injecting constructor chains
        /// here, so ExitCommand exists before it is registered.
        /// </summary>
        public RibbonMenuViewModel()
        {
            IsTestPlayStart = PlanManagers.ObserveProperty(m => m.IsTestPlayStart).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
            IsTestPlayStop = PlanManagers.ObserveProperty(m => m.IsTestPlayStop).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
            // Unlike its neighbours this is a writable ReactiveProperty, but it only follows
            // RecordManager. Setting its Value does not write back to the manager's IsRecording.
            IsRecording = RecordManager.ObserveProperty(m => m.IsRecording).ToReactiveProperty().AddTo(ReactiveDisposable);
            IsPlaying = PlanManagers.ObserveProperty(m => m.IsPlaying).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
            // This line and the next observe the same EnableLicense flag, one of them inverted, so
            // exactly one of the trial and service buttons is enabled at a time.
            EnableTrialButton = SettingManager.LicenseSetting.ObserveProperty(m => m.EnableLicense).Inverse().ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
            EnableServiceButton = SettingManager.LicenseSetting.ObserveProperty(m => m.EnableLicense).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
		
            FileHelpCommand = new ReactiveCommand()
                .WithSubscribe(FileHelpEvent)
                .AddTo(ReactiveDisposable);

            FileLicenseCommand = new ReactiveCommand()
                .WithSubscribe(FileLicenseEvent)
                .AddTo(ReactiveDisposable);

            FileVersionCommand = new ReactiveCommand()
                .WithSubscribe(FileVersionEvent)
                .AddTo(ReactiveDisposable);

            // Takes CancelEventArgs so that a caller that is closing can see whether the exit was
            // vetoed. ExitEvent also accepts null.
            ExitCommand = new ReactiveCommand<CancelEventArgs>()
                .WithSubscribe(ExitEvent)
                .AddTo(ReactiveDisposable);

            FileTrialCommand = new ReactiveCommand()
                .WithSubscribe(FileTrialEvent)
                .AddTo(ReactiveDisposable);

            // Two-way link to PlanManagers.IsServiceMode. True reads as ServicePlan and false as
            // NormalPlan. Assigning ServicePlan writes true, and assigning NormalPlan writes
            // false.
            SelectedPlanType = PlanManagers
                .ToReactivePropertySlimAsSynchronized(m => m.IsServiceMode, v => v ? PlanTypes.ServicePlan : PlanTypes.NormalPlan, v => v == PlanTypes.ServicePlan)
                .AddTo(ReactiveDisposable);

            PlanTypeChangeCommand = new ReactiveCommand<string>()
                .WithSubscribe(PlanTypeChangeEvent)
                .AddTo(ReactiveDisposable);                
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="applicationCommands"></param>
        public RibbonMenuViewModel(IApplicationCommands applicationCommands, IOperationCommands operationCommands) : this()
        {
            // The same ExitCommand is registered under both application commands.
            // FinalizeViewModel undoes both registrations through the injected ApplicationCommands
            // property rather than this parameter.
            applicationCommands.Exit.RegisterCommand(ExitCommand);
            applicationCommands.Exiting.RegisterCommand(ExitCommand);
        }

        /// <summary>
        /// ViewModel最終化
        /// </summary>
        protected override void FinalizeViewModel()
        {
            ApplicationCommands.Exiting.UnregisterCommand(ExitCommand);
            ApplicationCommands.Exit.UnregisterCommand(ExitCommand);
        }
        /// <summary>
        /// ViewModel入室
        /// </summary>
        /// <param name="navigationContext"></param>
        protected override void EnterViewModel(Prism.Regions.NavigationContext navigationContext)
        {
            base.EnterViewModel(navigationContext);
            var maxVersion = SettingManager.ClickerAceSetting.ExecutingMaxVersion;
            // Only major and minor are compared. Example: a stored 2.1 with current 2.3 updates. A
            // stored 2.3 with current 2.3.5 does not, and neither does a stored 3.0 with current
            // 2.9. A missing stored value always updates.
            if (maxVersion == null || CAceUtils.CurrentVersion.Major > maxVersion.Major || (CAceUtils.CurrentVersion.Major == maxVersion.Major && CAceUtils.CurrentVersion.Minor > maxVersion.Minor))
            {
                SettingManager.ClickerAceSetting.ExecutingMaxVersion = CAceUtils.CurrentVersion;
                // Saves only the settings type of ClickerAceSetting, so the new maximum is
                // persisted.
                SettingManager.Save(SettingManager.ClickerAceSetting.GetType());
            }
        }

        /// <summary>
        /// Each manager is fetched from OsSingleton on every access instead of being held in a
        /// field.
        /// </summary>
        private PlanManagers PlanManagers => OsSingleton<PlanManagers>.Instance;
        private RecordManager RecordManager => OsSingleton<RecordManager>.Instance;
        private SettingManager SettingManager => OsSingleton<SettingManager>.Instance;

        /// <summary>
        /// アプリケーションコマンド
        /// </summary>
        [Unity.Dependency]
        public IApplicationCommands ApplicationCommands { get; set; }

        /// <summary>
        /// 操作コマンド
        /// </summary>
        [Unity.Dependency]
        public IOperationCommands OperationCommands { get; set; }

        /// <summary>
        /// テストプレイ開始ボタン有効化
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsTestPlayStart { get; private set; }
        
        /// <summary>
        /// テストプレイ停止ボタン有効化
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsTestPlayStop { get; private set; }
        /// <summary>
        /// モニタが記録中であるかどうか
        /// </summary>
        public ReactiveProperty<bool> IsRecording { get; private set; }

        /// <summary>
        /// 再生中かどうかを表す
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsPlaying { get; private set; }

        /// <summary>
        /// バックヤードモードを管理しているプロパティ
        /// </summary>
        public ReactivePropertySlim<PlanTypes> SelectedPlanType { get; private set; }

        /// <summary>
        /// 無償ボタン表示
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> EnableTrialButton { get; private set; }

        /// <summary>
        /// 有償ボタン表示
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> EnableServiceButton { get; private set; }

        /// <summary>
        /// ヘルプのリンクを実行するコマンド
        /// </summary>
        public ReactiveCommand FileHelpCommand { get; private set; }
        /// <summary>
        /// 有償ボタンのコマンド
        /// </summary>
        public ReactiveCommand FileLicenseCommand { get; }
        /// <summary>
        /// バージョン情報ダイアログを開くコマンド
        /// </summary>
        public ReactiveCommand FileVersionCommand { get; private set; }
        /// <summary>
        /// アプリケーション終了コマンド
        /// </summary>
        public ReactiveCommand<CancelEventArgs> ExitCommand { get; private set; }
        /// <summary>
        /// 無償ボタンのリンクを実行するコマンド
        /// </summary>
        public ReactiveCommand FileTrialCommand { get; }

        public ReactiveCommand<string> PlanTypeChangeCommand { get; }
        public enum PlanTypes
        {
            NormalPlan,
            ServicePlan,
        }

        /// <summary>
        /// TryParse is case-sensitive and also accepts numeric text, so "ServicePlan" and "1" both
        /// select ServicePlan. Null or an unknown name leaves the selection and IsServiceMode
        /// unchanged.
        /// </summary>
        private void PlanTypeChangeEvent(string planType)
        {
            if (Enum.TryParse<PlanTypes>(planType, out var parsedValue))
            {
                SelectedPlanType.Value = parsedValue;
            }
        }

        // ヘルプをクリック
        private void FileHelpEvent()
        {
            try
            {
                // Any failure from Process.Start is passed to ErrorHandler rather than escaping
                // the command.
                Process.Start(CAceUtils.ClickerAceHelpUrl);
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        // バージョンのリンクをクリック
        private void FileVersionEvent()
        {
            try
            {
                // Shows the dialog registered as "VersionInfo". Exceptions from the dialog service
                // go to ErrorHandler.
                DialogService.ShowCustomDialog("VersionInfo");
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        // ライセンス情報照会をクリック
        private void FileLicenseEvent()
        {
            try
            {
                // A Service license only gets the view dialog, and its result is ignored. Every
                // other license type falls through to the check dialog.
                if (SettingManager.LicenseSetting.LicenseType == LicenseSetting.LicenseTypes.Service)
                {
                    DialogService.ShowDialog("LicenseViewDialog", new DialogParameters { { "Caption", "有償サポート - ClickerAce" } },
                        res =>
                        {
                        });
                    return;
                }

                DialogService.ShowDialog("LicenseCheckDialog", new DialogParameters { { "Caption", "有償サポートのご案内 - ClickerAce" } },
                    res =>
                    {
                        // LicenseSetting is saved only when the check dialog closes with OK. Any
                        // other result saves nothing.
                        if (res.Result == ButtonResult.OK)
                        {
                            SettingManager.Save(typeof(LicenseSetting));
                        }
                    });
            }
            catch (Exception e)
            {
                ErrorHandler(e);
            }
        }

        // 終了ボタンをクリック
        private void ExitEvent(CancelEventArgs cancelEventArgs = null)
        {
            try
            {
                // A fresh CancelEventArgs lets ClosePlan run with Cancel set to false when the
                // command is executed without arguments.
                var args = cancelEventArgs ?? new CancelEventArgs();
                OperationCommands.ClosePlan.Execute(args);
                // ClosePlan handlers may set Cancel to keep the application open. If ClosePlan
                // throws, Shutdown is skipped and the exception goes to ErrorHandler.
                if (!args.Cancel)
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        // 無償ボタンをクリック
        private void FileTrialEvent()
        {
            try
            {
                // As with help, a failure to start the trial link is handed to ErrorHandler
                // instead of propagating.
                Process.Start(CAceUtils.TrialLicenseUrl);
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }
    }
}
