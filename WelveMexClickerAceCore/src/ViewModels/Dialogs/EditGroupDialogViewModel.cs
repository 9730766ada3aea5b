/*
 * Dialog view model for editing a group entry's title and icon. On open it reads an IPluginRecord
 * from the "Value" parameter, fills in the title, and either selects the plugin whose icon is
 * shown or displays the record's custom icon. The icon comes either from a selected plugin or from
 * an image file picked in a file dialog; choosing one clears the other. OK is enabled only while
 * the title and the image path have no validation errors. OnOk clones the record, writes the title
 * and icon choice into the clone, and closes with it under "Value".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Logging;
using WelveMex.Validator;
using WelveMex.Wpf.Framework.Services.Settings;
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    public class EditGroupDialogViewModel : CommonDialogViewModelBase
    {
        #region Constants

        /// <summary>
        /// Per-line width limit for the title, in width units: 1 for a character that is one byte
        /// in UTF-8, 2 for any other character.
        /// </summary>
        private const int MAX_TITLE_LENGTH = 50;

        #endregion
        #region Fields

        /// <summary>
        /// Disposed in Dispose after base.Dispose; SelectedPlugin and Icon register with
        /// base.ReactiveDisposable instead.
        /// </summary>
        private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        #endregion
        #region Property

        /// <summary>
        /// The record received in OnDialogOpened; OnOk writes to the object its Clone returns.
        /// </summary>
        private IPluginRecord ArgumentValue { get; set; }
        private PluginManager PluginManager => PluginManager.Instance;
        public IEnumerable<IPlugin> PluginList { get; }

        [RequiredValidator(ErrorMessage = "必須入力")]
        public ReactiveProperty<string> GroupTitle { get; }

        public ReactivePropertySlim<IPlugin> SelectedPlugin { get; }

        public ReactivePropertySlim<ImageSource> Icon { get; }
        public ReadOnlyReactivePropertySlim<double> IconWidth { get; }
        public ReadOnlyReactivePropertySlim<double> IconHeight { get; }

        public int ICON_WIDTH { get; } = 32;
        public int ICON_HEIGHT { get; } = 32;

        public ReactivePropertySlim<bool> IsEnableSelectIcon { get; }
        public ReactiveCommand EnableSelectIconCommand { get; }
        public ReadOnlyReactivePropertySlim<string> EnableSelectIconText { get; }

        public ReactiveProperty<string> ImageFilePath { get; }
        public ReactiveCommand ImageFileSelectCommand { get; }

        #endregion
        #region Setup / Cleanup

        public EditGroupDialogViewModel() : base()
        {
            this.GroupTitle = new ReactiveProperty<string>()
                .SetValidateAttribute(() => GroupTitle)
                .SetValidateNotifyError(v =>
                {
                    try
                    {
                        if (v == null) return null;

                        var lines = v.Split('\n');
                        // Splitting on '\n' allows at most one line break: "a\nb" passes,
                        // "a\nb\nc" fails, and a trailing break still counts as a second line.
                        if (2 < lines.Length) return "タイトルは2行以内で指定します。";

                        foreach (var line in lines)
                        {
                            // Line width: ASCII letters count 1 and a character such as あ (3 bytes
                            // in UTF-8) counts 2. So 50 ASCII characters or 25 wide ones fit, and
                            // a 26th wide one (52) fails.
                            if (MAX_TITLE_LENGTH < line.Select(c => System.Text.Encoding.UTF8.GetByteCount(new[] { c }) >= 2 ? 2 : 1).Sum())
                            {
                                // A single over-long line gets a hint to insert a break. With two
                                // lines already, only the plain error is returned, because a third
                                // line isn't allowed.
                                if (lines.Length == 1) return "横幅の上限を超えています、改行してください。";
                                return "横幅の上限を超えています。";
                            }
                        }

                        return null;
                    }
                    catch (Exception ex)
                    {
                        // Any exception becomes the validation message instead of escaping the
                        // validator.
                        return ex.Message;
                    }
                })
                .AddTo(ReactiveDisposer);
            this.SelectedPlugin = new ReactivePropertySlim<IPlugin>()
                .AddTo(base.ReactiveDisposable);
            // Picking a plugin shows that plugin's icon and clears ImageFilePath. Null, which is
            // set when an image file is chosen, is ignored, so the two sources don't keep clearing
            // each other.
            this.SelectedPlugin.Subscribe(p =>
            {
                if (p == null) return;
                Icon.Value = p.Icon;
                ImageFilePath.Value = null;
            });

            this.IsEnableSelectIcon = new ReactivePropertySlim<bool>(false)
                .AddTo(ReactiveDisposer);
            this.EnableSelectIconCommand = new ReactiveCommand()
                .WithSubscribe(EnableSelectIconEvent)
                .AddTo(ReactiveDisposer);
            this.EnableSelectIconText = IsEnableSelectIcon.Select(b => !b ? "選択→" : "閉じる")
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);

            // The validator also applies the file: if the first frame decodes, the image goes to
            // Icon and SelectedPlugin is cleared. A null path passes and a missing file is
            // reported directly. Any read or decode failure is logged and reported as an error.
            this.ImageFilePath = new ReactiveProperty<string>()
                .SetValidateNotifyError(f =>
                {
                    if (f == null) return null;
                    if (!File.Exists(f)) return "ファイルが存在しません。";
                    try
                    {
                        // Opened read-only but shares read, write and delete, so a file another
                        // process holds open can still be opened.
                        using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            var decoder = BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.Default);
                            var bitmap = new WriteableBitmap(decoder.Frames[0]);
                            bitmap.Freeze();
                            Icon.Value = bitmap;
                        }
                        SelectedPlugin.Value = null;
                        return null;
                    }
                    catch (Exception ex)
                    {
                        OsLogger.Warn(ex);
                        return "画像ファイルを指定してください。";
                    }
                })
                .AddTo(ReactiveDisposer);
            this.ImageFilePath.Subscribe(v =>
            {
                // Skips a null path and any path the property currently reports as erroneous, so
                // only a file the validator accepted is loaded again here.
                if (v == null || ImageFilePath.HasErrors) return;

                var bitmap = new BitmapImage();
                // Opened with the validator's share flags, so a file it could read loads here too.
                using (var stream = new FileStream(ImageFilePath.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    bitmap.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the stream can close at the
                    // end of the using block without losing the picture.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }
                Icon.Value = bitmap;
                // The SelectedPlugin subscription ignores null, so clearing the plugin here
                // doesn't reset ImageFilePath in turn.
                SelectedPlugin.Value = null;
            });
            this.Icon = new ReactivePropertySlim<ImageSource>()
                .AddTo(base.ReactiveDisposable);
            this.ImageFileSelectCommand = new ReactiveCommand()
                .WithSubscribe(() =>
                {
                    var setting = new OpenFileDialogSettings()
                    {
                        Title = "画像選択 - ClickerAce",
                        FileName = ImageFilePath.Value,
                        Filter = "PNGファイル|*.png|GIFファイル|*.gif|Jpegファイル|*.jpg;*.jpeg;*.jpe|すべてのファイル|*.*",
                        FilterIndex = 1,
                    };
                    // Only a confirmed dialog updates ImageFilePath, which then runs validation
                    // and the load above.
                    if (CommonDialogService.ShowDialog(setting))
                    {
                        ImageFilePath.Value = setting.FileName;
                    }
                })
                .AddTo(ReactiveDisposer);

            // Deferred LINQ query: VisiblePlugins is read and sorted by category priority again
            // each time the list is enumerated.
            this.PluginList = PluginManager.VisiblePlugins.OrderBy(p => p.Category.Priority);

            // OK is enabled only while neither the title nor the image path has validation errors.
            CombineLatestEnumerableExtensions.CombineLatestValuesAreAllFalse(new[]
            {
                this.GroupTitle.ObserveHasErrors,
                this.ImageFilePath.ObserveHasErrors
            })
            .Subscribe(r => base.EnableOk.Value = r)
            .AddTo(ReactiveDisposer);
        }

        /// <summary>ダイアログが開かれると呼ばれます。</summary>
        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // The caller must pass an IPluginRecord under "Value"; anything else throws
            // ArgumentException.
            if (!parameters.TryGetValue("Value", out IPluginRecord record)) throw new ArgumentException();
            this.ArgumentValue = record;
            var viewRecord = record as ICustomViewRecord;

            // A custom title wins. A record that isn't an ICustomViewRecord, or has no custom
            // title, shows FlowTitle.
            GroupTitle.Value = viewRecord?.CustomTitle ?? record.FlowTitle;
            if (viewRecord?.CustomIcon == null)
            {
                // Without a custom icon, this selects the listed plugin whose runtime type matches
                // FromIconPlugin, or the record's own plugin when FromIconPlugin is null. The
                // SelectedPlugin subscription then shows that plugin's icon, and if nothing
                // matches the selection stays null.
                SelectedPlugin.Value = PluginList.FirstOrDefault(p => p.GetType() == (viewRecord?.FromIconPlugin?.GetType() ?? record.Plugin?.GetType()));
            }
            else
            {
                Icon.Value = viewRecord?.CustomIcon ?? record.MiddleIcon;
            }

            // A null property name, by the INotifyPropertyChanged convention, tells bindings that
            // every property may have changed.
            RaisePropertyChanged(null);
        }

        private void EnableSelectIconEvent()
        {
            try
            {
                IsEnableSelectIcon.Value = !IsEnableSelectIcon.Value;
            }
            catch (Exception ex)
            {
                base.ErrorHandler(ex);
            }
        }

        protected override void OnOk()
        {
            try
            {
                // A record that isn't an ICustomViewRecord becomes null and throws
                // NotSupportedException below, and one that is but isn't ICloneable fails the
                // cast. Both go to ErrorHandler, and RaiseRequestClose is not reached.
                var cloneable = (ICloneable)(ArgumentValue as ICustomViewRecord);
                if (cloneable == null) throw new NotSupportedException();
                var record = cloneable.Clone() as ICustomViewRecord;

                record.CustomTitle = GroupTitle.Value;

                // A plugin icon and a custom image are exclusive: whichever is kept, the other
                // field is cleared.
                if (SelectedPlugin.Value != null)
                {
                    record.FromIconPlugin = SelectedPlugin.Value;
                    record.CustomIcon = null;
                }
                else 
                {
                    record.CustomIcon = Icon.Value;
                    record.FromIconPlugin = null;
                }

                // The edited clone goes back under the same "Value" key the dialog was opened
                // with.
                var parameters = new DialogParameters
                {
                    { "Value", record }
                };
                var result = new DialogResult(ButtonResult.OK, parameters);
                this.RaiseRequestClose(result);
            }
            catch (Exception ex)
            {
                base.ErrorHandler(ex);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Releases the subscriptions registered with this class's own disposer; those on
            // base.ReactiveDisposable are left to the base class.
            this.ReactiveDisposer?.Dispose();
        }

        #endregion
    }
}
