/*
 * View model for a dialog where the user picks a license type and, for the commercial type, enters
 * a license code. The constructor takes the initial choice from the singleton SettingManager's
 * LicenseSetting and makes the code's validation depend on that choice. OK is enabled only when
 * the choice is not the checking type and the code has no errors. On OK, a commercial code is
 * verified through CheckAndSetLicenseCodeAsync before the chosen type is written back to
 * LicenseSetting and the dialog closes with an OK result. Cancel closes with a null result.
 */
using WelveMex.ClickerAce.Library.Settings;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using WelveMex.ClickerAce.Library;
    using WelveMex.ClickerAce.Library.Commons;
    using static WelveMex.ClickerAce.Library.Settings.LicenseSetting;
    using WelveMex.Common;
    using WelveMex.Validator;
    using WelveMex.Wpf.Framework.Extensions;
    using WelveMex.Wpf.Framework.ViewModels;
    using Prism.Common;
    using Prism.Services.Dialogs;
    using global::Reactive.Bindings;
    using global::Reactive.Bindings.Extensions;

    public class LicenseCheckDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseCheckDialogViewModel()
        {
            // The stored type is read once, here, and seeds both the initial selection and
            // IsConsideration.
            var type = SettingManager.LicenseSetting.LicenseType;
            SelectedLicenseType = new ReactivePropertySlim<LicenseTypes>(type)
                .AddTo(ReactiveDisposable);

            // The code is validated in two layers: the RegexValidator attribute allows only
            // letters and digits and accepts an empty string, and the rule below adds a
            // required-input error only for the commercial type. For example, an empty code passes
            // under any other type but fails once the commercial type is selected.
            LicenseCode = new ReactiveProperty<string>(string.Empty)
                .SetValidateAttribute(() => LicenseCode)
                .SetValidateNotifyError(v =>
                {
                    if (SelectedLicenseType.Value == LicenseTypes.CommecialLicense)
                        return OsUtils.IsNotEmpty(v, false) ? null : "必須入力。";
                    return null;
                })
                .AddTo(ReactiveDisposable);

            // The required rule reads SelectedLicenseType rather than the code itself, so changing
            // the type alone would not re-run it. Forcing validation keeps the error state, and
            // with it OK's enablement, in step with the selection.
            SelectedLicenseType.Subscribe(_ =>
                    {
                        LicenseCode.ForceValidate();
                    })
                .AddTo(ReactiveDisposable);

            // This is true only when the stored type is CheckingLicense. It is set once and
            // nothing here updates it afterwards.
            IsConsideration = new ReactivePropertySlim<bool>(type == LicenseTypes.CheckingLicense)
                .AddTo(ReactiveDisposable);

            PurchaseLicenseCommand = new ReactiveCommand()
                .WithSubscribe(PurchaseLicenseEvent)
                .AddTo(this.ReactiveDisposable);
            // Both streams must be true at once. For example, commercial type with an empty code
            // gives HasErrors true, so OK stays disabled. As an async command it also stays
            // disabled while OkEvent is awaiting.
            OkCommand = new[]
                {
                    SelectedLicenseType.Select(t => t != LicenseTypes.CheckingLicense),
                    LicenseCode.ObserveHasErrors.Inverse()
                }
                .CombineLatestValuesAreAllTrue()
                .ToAsyncReactiveCommand()
                .WithSubscribe(OkEvent)
                .AddTo(this.ReactiveDisposable);
            CancelCommand = new ReactiveCommand()
                .WithSubscribe(CancelEvent)
                .AddTo(this.ReactiveDisposable);
        }

        /// <summary>
        /// ダイアログが開かれた時に実行されます。
        /// </summary>
        /// <param name="parameters"></param>
        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // A "Caption" parameter from the caller sets the title. Without one, the entry
            // assembly's title attribute is used.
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

        #endregion

        #region プロパティ

        /// <summary>
        /// ライセンスの種類
        /// </summary>
        public ReactivePropertySlim<LicenseTypes> SelectedLicenseType { get; }

        /// <summary>
        /// ライセンスコード
        /// </summary>
        [RegexValidator(@"^[0-9a-zA-Z]*?$", ErrorMessage = "半角英数字のみ許可されています。")]
        public ReactiveProperty<string> LicenseCode { get; }

        /// <summary>
        /// 今後の検討可否
        /// </summary>
        public ReactivePropertySlim<bool> IsConsideration { get; }

        #endregion

        #region コマンド

        /// <summary>
        /// ライセンス購入イベント
        /// </summary>
        public ReactiveCommand PurchaseLicenseCommand { get; }
        /// <summary>
        /// ライセンス登録イベント
        /// </summary>
        public AsyncReactiveCommand OkCommand { get; }

        /// <summary>
        /// ライセンス登録キャンセル
        /// </summary>
        public ReactiveCommand CancelCommand { get; }

        #endregion

        #region ===== Private Method =====

        #region コマンドイベント

        /// <summary>
        /// ライセンス購入イベント
        /// </summary>
        private void PurchaseLicenseEvent()
        {
            try
            {
                // Any exception from the purchase action is routed to ErrorHandler, so the dialog
                // stays open.
                SettingManager.LicenseSetting.PurchaseLicense();
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }
        /// <summary>
        /// ライセンス登録イベント
        /// </summary>
        private async Task OkEvent()
        {
            // Only the commercial type contacts the license check. Any other type skips straight
            // to storing the selection.
            if (SelectedLicenseType.Value == LicenseTypes.CommecialLicense)
            {
                try
                {
                    (bool isSuccess, string reason) = await SettingManager.LicenseSetting.CheckAndSetLicenseCodeAsync(LicenseCode.Value);
                    if (isSuccess)
                    {
                        // Expires may be null, in which case the date part of the message is
                        // empty.
                        DialogService.ShowMessageDialog(
                            $"ライセンスが登録されました。\n有効期限：{SettingManager.LicenseSetting.Expires?.ToString(CAceUtils.GetDateFormatInfo().ShortDatePattern)}",
                            $"有償サポート");
                    }
                    else
                    {
                        DialogService.ShowMessageDialog(
                            $"ライセンスが確認出来ませんでした。\n\n{reason}",
                            $"有償サポート");
                        // Returning here keeps the dialog open and leaves the stored license type
                        // unchanged.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ErrorHandler(ex);
                    // An exception during the check also leaves the type unchanged and the dialog
                    // open.
                    return;
                }
            }

            // The type is stored in memory only. Nothing here saves it to disk; the viewer dialog
            // calls Save after this dialog closes with OK.
            SettingManager.LicenseSetting.LicenseType = SelectedLicenseType.Value;
            RaiseRequestClose(new DialogResult(ButtonResult.OK));
        }
        /// <summary>
        /// ライセンス登録キャンセル
        /// </summary>
        private void CancelEvent()
        {
            // A null result is a close without OK, so callers that act only on an OK result ignore
            // it.
            RaiseRequestClose(null);
        }

        #endregion

        #endregion
    }
}
