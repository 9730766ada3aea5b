/*
 * View model for a dialog that shows the current license and its license-only plugins. Name,
 * expiry and code are projected from LicenseSetting through ObserveProperty, so the display
 * follows changes made by the expiry check or by the LicenseCheckDialog. One command re-runs the
 * code check while raising a busy flag, then saves the setting. Another opens the
 * LicenseCheckDialog, and if that returns OK, it saves the setting and closes this dialog. The
 * third simply closes.
 */
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    using System;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows;
    using WelveMex.ClickerAce.Library;
    using WelveMex.ClickerAce.Library.Commons;
    using WelveMex.ClickerAce.Library.Settings;
    using static WelveMex.ClickerAce.Library.Settings.LicenseSetting;
    using WelveMex.ClickerAce.Plugin;
    using WelveMex.ClickerAce.Core.ViewModels.Dialogs.Structs;
    using WelveMex.Common;
    using WelveMex.Common.Collections;
    using WelveMex.Wpf.Framework.ViewModels;
    using Prism.Common;
    using Prism.Services.Dialogs;
    using global::Reactive.Bindings;
    using global::Reactive.Bindings.Extensions;
    using WelveMex.Wpf.Framework.Extensions;


    public class LicenseViewDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseViewDialogViewModel()
        {
            // ObserveProperty pushes the current value on subscribe, so each display property is
            // filled immediately and then tracks later changes.
            LicenseName = LicenseSetting.ObserveProperty(m => m.LicenseType)
                .Select(t => LicenseSetting.GetLicenseName(t))
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposable);

            // A missing expiry shows as null. Otherwise it is formatted with the short date
            // pattern from CAceUtils.GetDateFormatInfo.
            Expires = LicenseSetting.ObserveProperty(m => m.Expires)
                .Select(t =>
                {
                    if (!t.HasValue) return null;
                    return t.Value.ToString(CAceUtils.GetDateFormatInfo().ShortDatePattern);
                })
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposable);

            // Codes longer than 6 characters keep their first and last 3 characters and star out
            // the middle. For example, "ABCDEFGH" (length 8) becomes "ABC" padded to 5 as "ABC**"
            // plus "FGH", giving "ABC**FGH" with the same length. Null codes and codes of 6 or
            // fewer characters are shown as they are.
            LicenseCode = LicenseSetting.ObserveProperty(m => m.LicenseCode)
                            .Select(cd => cd?.Length > 6
                                                ? $"{cd.Substring(0, 3).PadRight(cd.Length - 3, '*')}{cd.Substring(cd.Length - 3)}"
                                                : cd)
                            .ToReadOnlyReactivePropertySlim()
                            .AddTo(ReactiveDisposable);

            // CheckLicenseExpiresEvent raises this flag while the check runs.
            IsUpdatingExpires = new ReactivePropertySlim<bool>(false)
                .AddTo(base.ReactiveDisposable);

            // This keeps only entries whose Plugin value is an IAddablePlugin and whose
            // IsLicenseOnly is true, each wrapped in AddablePluginInfo.
            Plugins = PluginManager.VisiblePlugins.ToFilteredReadOnlyObservableCollection(
                                                    p => new AddablePluginInfo(p),
                                                    p => p.Plugin.Value is IAddablePlugin && p.IsLicenseOnly.Value == true)
                                                    .ToReadOnlyReactiveCollection()
                                                    .AddTo(base.ReactiveDisposable);

            // The async command disables itself while a check is running, so checks cannot
            // overlap.
            CheckLicenseExpiresCommand = new AsyncReactiveCommand()
                .WithSubscribe(CheckLicenseExpiresEvent)
                .AddTo(this.ReactiveDisposable);
            UpdateLicenseCommand = new ReactiveCommand()
                .WithSubscribe(UpdateLicenseEvent)
                .AddTo(this.ReactiveDisposable);
            CloseCommand = new ReactiveCommand()
                .WithSubscribe(CloseEvent)
                .AddTo(this.ReactiveDisposable);
        }

        /// <summary>
        /// ダイアログが開かれた時に実行されます。
        /// </summary>
        /// <param name="parameters"></param>
        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // A "Caption" parameter sets the title. Otherwise the entry assembly's title attribute
            // is used.
            if (parameters.TryGetValue("Caption", out string caption))
                Title = caption;
            else
                Title = System.Reflection.Assembly.GetEntryAssembly()
                    .GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>()
                    .Title;
        }

        #region 内部プロパティ

        /// <summary>
        /// 設定管理
        /// </summary>
        private SettingManager SettingManager => OsSingleton<SettingManager>.Instance;

        /// <summary>
        /// This is evaluated on every access and goes through the same singleton as SettingManager.
        /// </summary>
        private LicenseSetting LicenseSetting => OsSingleton<SettingManager>.Instance.LicenseSetting;

        private PluginManager PluginManager => WelveMex.ClickerAce.Plugin.PluginManager.Instance;

        #endregion

        #region プロパティ

        /// <summary>
        /// ライセンス名称
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> LicenseName { get; }

        /// <summary>
        /// ライセンス有効期限
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> Expires { get; }
        /// <summary>
        /// ライセンスコード
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> LicenseCode { get; }

        /// <summary>
        /// 更新中フラグ
        /// </summary>
        public ReactivePropertySlim<bool> IsUpdatingExpires { get; }

        /// <summary>
        /// 追加アプリケーションプラグイン
        /// </summary>
        public ReadOnlyReactiveCollection<AddablePluginInfo> Plugins { get; }

        #endregion


        #region コマンド

        /// <summary>
        /// ライセンス有効期限確認イベント
        /// </summary>
        public AsyncReactiveCommand CheckLicenseExpiresCommand { get; }

        /// <summary>
        /// ライセンス更新イベント
        /// </summary>
        public ReactiveCommand UpdateLicenseCommand { get; }

        /// <summary>
        /// Closeコマンド
        /// </summary>
        public ReactiveCommand CloseCommand { get; }

        #endregion


        #region ===== Private Method =====

        #region コマンドイベント

        /// <summary>
        /// ライセンス有効期限確認イベント
        /// </summary>
        private async Task CheckLicenseExpiresEvent()
        {
            try
            {
                IsUpdatingExpires.Value = true;

                // Waiting on a 500 ms delay alongside the check keeps the busy flag up for at
                // least that long, even when the check returns quickly. The returned success and
                // reason are not used here; any changes to the setting reach the display through
                // the ObserveProperty bindings.
                await Task.WhenAll(
                    LicenseSetting.CheckAndSetLicenseCodeAsync(LicenseSetting.LicenseCode),
                    Task.Delay(500));

                IsUpdatingExpires.Value = false;
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
            finally
            {
                // Save runs whether the check succeeded or threw, persisting whatever state
                // CheckAndSetLicenseCodeAsync left in LicenseSetting.
                SettingManager.Save(typeof(LicenseSetting));
            }
        }

        /// <summary>
        /// ライセンス更新イベント
        /// </summary>
        private void UpdateLicenseEvent()
        {
            try
            {
                // The caption passed here becomes the LicenseCheckDialog's title through its
                // "Caption" parameter.
                DialogService.ShowDialog("LicenseCheckDialog", new DialogParameters{
                    { "Caption", "拡張機能 - ClickerAce" }
                }, res =>
                {
                    // LicenseCheckDialog returns OK only after it has stored the selected type in
                    // memory, so this branch persists that type and then closes this dialog. Any
                    // other result leaves this dialog open.
                    if (res.Result == ButtonResult.OK)
                    {
                        SettingManager.Save(typeof(LicenseSetting));
                        CloseEvent();
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        /// <summary>
        /// This is shared by CloseCommand and by the successful update path in UpdateLicenseEvent.
        /// </summary>
        private void CloseEvent()
        {
            try
            {
                RaiseRequestClose(null);
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        #endregion

        #endregion
    }
}
