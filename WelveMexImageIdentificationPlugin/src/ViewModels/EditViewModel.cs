/*
 * Backs the edit dialog for an image-identification step. The user picks or pastes a search image,
 * marks a target point on it, and sets the match rate, wait time and action; Apply turns these
 * into a PluginRecord. Reactive properties are chained so that loading an image recenters the
 * target point. When the check display is on, the chain also recaptures the screen, runs the image
 * search and draws the hits on DetectionImage. The target point is held in the coordinates of the
 * image padded by ImageMagin on every side, and is shifted by that margin when reading or writing
 * the record. OnDialogOpened fills the properties from an existing record under the IsInit flag,
 * and all subscriptions are released through ReactiveDisposer on close or Dispose.
 */
using WelveMex.ImageIdentificationPlugin.Commons;
using WelveMex.ImageIdentificationPlugin.Enums;
using WelveMex.ImageIdentificationPlugin.Structures;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Logging;
using WelveMex.Validator;
using WelveMex.WinApi;
using WelveMex.Wpf.Framework;
using WelveMex.Wpf.Framework.Services;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using WelveMex.Wpf.Framework.Services.Settings;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Unity;
using Point = System.Windows.Point;
using Rect = OpenCvSharp.Rect;

namespace WelveMex.ImageIdentificationPlugin.ViewModels
{
    /// <summary>
    /// 編集画面のViewModel
    /// </summary>
    public class EditViewModel : EditDialogBaseViewModel<PluginRecord>, IDisposable
    {
        /// <summary>
        /// リアクティブプロパティ一時保存用のIDisposableをまとめて開放
        /// </summary>
        protected CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        /// <summary>
        /// Unity fills these properties by property injection after the constructor has run, so
        /// they cannot be used in the constructor itself. CommonDialogService is only read when the
        /// file-selection command executes.
        /// </summary>
        [Dependency]
        public IDialogService DialogService { get; set; }

        [Dependency]
        public ICommonDialogService CommonDialogService { get; set; }
        /// <summary>
        /// 初期化中使用フラグ
        /// </summary>
        private bool IsInit { get; set; }

        /// <summary>
        /// 検査画像　ファイルパス
        /// </summary>
        public ReactiveProperty<string> ImageFilePath { get; }

        /// <summary>
        /// 検査画像
        /// </summary>
        public ReactivePropertySlim<BitmapSource> SearchTargetImage { get; }

        /// <summary>
        /// マージンを含めた検出画像の幅
        /// </summary>
        public ReadOnlyReactivePropertySlim<double> ImageWidth { get; }

        /// <summary>
        /// マージンを含めた検出画像の高さ
        /// </summary>
        public ReadOnlyReactivePropertySlim<double> ImageHeight { get; }

        /// <summary>
        /// 検出画像のマージン
        /// </summary>
        public ReactivePropertySlim<double> ImageMagin { get; }

        /// <summary>
        /// 対象座標
        /// </summary>
        public ReactivePropertySlim<Point?> TargetPoint { get; }

        /// <summary>
        /// 一致率
        /// </summary>
        public ReactivePropertySlim<int> MatchRate { get; }

        /// <summary>
        /// 無制限指定フラグ
        /// </summary>
        public ReactivePropertySlim<bool> IsSearchUnlimited { get; }

        /// <summary>
        /// 検出失敗時に待機する時間
        /// </summary>
        public ReactivePropertySlim<TimeSpan> SearchWaitTime { get; }

        /// <summary>
        /// 動作区分　バリアブル名
        /// </summary>
        [RequiredValidator(ErrorMessage = "必須入力")]
        [VariableNameValidator]
        public ReactiveProperty<string> VariableName { get; }

        /// <summary>
        /// 動作区分の選択肢
        /// </summary>
        public ReactivePropertySlim<ActionTypes> SelectedActionType { get; }

        /// <summary>
        /// 検出した画像をどうするか
        /// </summary>
        public ReactivePropertySlim<DetectionTypes> SelectedDetectionType { get; }

        /// <summary>
        /// 検査画像　ファイル選択ボタンコマンド
        /// </summary>
        public ReactiveCommand ImageFileSelectCommand { get; }

        /// <summary>
        /// 座標指定ボタンコマンド
        /// </summary>
        public ReactiveCommand<Point> PositionClickCommand { get; }

        /// <summary>
        /// 検査画像　貼り付けボタンコマンド
        /// </summary>
        public AsyncReactiveCommand PasteCommand { get; }

        /// <summary>
        /// 確認ボタンコマンド
        /// </summary>
        public AsyncReactiveCommand CheckMainDisplayCommand { get; }

        /// <summary>
        /// 確認画像表示フラグ
        /// </summary>
        public ReactivePropertySlim<bool> IsShowCheckMainDisplay { get; }

        /// <summary>
        /// 検出結果の元になるスクリーンショット
        /// </summary>
        private ReactivePropertySlim<BitmapSource> ScreenImage { get; }

        /// <summary>
        /// 検出結果表示画面
        /// </summary>
        public ReactivePropertySlim<BitmapSource> DetectionImage { get; }

        /// <summary>
        /// 検出結果に出力中フラグ
        /// </summary>
        private ReactivePropertySlim<bool> RefresingDetectionImage { get; }

        /// <summary>
        /// 検出結果リスト
        /// </summary>
        public ReactiveCollection<HitTargetInfo> HitTargetList { get; }

        /// <summary>
        /// 確認ボタンコマンド
        /// </summary>
        public AsyncReactiveCommand ReconfirmationCommand { get; }

        /// <summary>
        /// 検査画像　貼り付けボタンコマンド
        /// </summary>
        public AsyncReactiveCommand CopyFromClipBoardCommand { get; }

        /// <summary>
        /// Builds every reactive property and command and wires their subscriptions. ScreenImage
        /// takes a screen capture here, so DetectionImage starts as the unmarked screen.
        /// </summary>
        public EditViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/ImageIdentificationPlugin";

            #region リアクティブプロパティ定義

            // RefresingDetectionImage is true while ReconfirmationEvent runs. Its inverse gates
            // PasteCommand and CheckMainDisplayCommand, so neither can start during a search.
            RefresingDetectionImage = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposer);
            IsShowCheckMainDisplay = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposer);
            // The validator also loads the image. A null path is no error and leaves the image
            // untouched. Any other path first clears SearchTargetImage, so a missing or
            // undecodable file leaves no image and disables OK.
            ImageFilePath = new ReactiveProperty<string>()
                .SetValidateNotifyError(f =>
                    {
                        if (f == null)
                            return null;

                        SearchTargetImage.Value = null;
                        if (!File.Exists(f))
                            return "ファイルが存在しません。";

                        try
                        {
                            // The file is opened for reading while other processes may still write
                            // or delete it. Only the first frame is decoded, so an animated GIF
                            // yields its first image.
                            using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                WriteableBitmap wb = new WriteableBitmap(
                                    BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.Default).Frames[0]);
                                // Freezing makes the bitmap immutable so it can be shared across
                                // threads.
                                wb.Freeze();
                                SearchTargetImage.Value = wb;
                            }

                            return null;
                        }
                        catch (Exception e)
                        {
                            // Decoding failures are logged and reported as a validation message
                            // instead of being thrown.
                            OsLogger.Warn(e);
                            return "画像ファイルを指定してください。";
                        }
                    }
                )
                .AddTo(ReactiveDisposer);
            SearchTargetImage = new ReactivePropertySlim<BitmapSource>().AddTo(ReactiveDisposer);
            // The margin is added on every side of the image in the editor canvas and is 50 by
            // default.
            ImageMagin = new ReactivePropertySlim<double>(50).AddTo(ReactiveDisposer);
            // Canvas width is the image width plus the margin on both sides: a 100-wide image with
            // margin 50 gives 200. With no image it is just twice the margin, 100.
            ImageWidth = SearchTargetImage
                .Select(img => img?.Width ?? 0)
                .CombineLatest(ImageMagin, (size, margin) => size + margin * 2)
                .ToReadOnlyReactivePropertySlim(0)
                .AddTo(ReactiveDisposer);
            ImageHeight = SearchTargetImage
                .Select(img => img?.Height ?? 0)
                .CombineLatest(ImageMagin, (size, margin) => size + margin * 2)
                .ToReadOnlyReactivePropertySlim(0)
                .AddTo(ReactiveDisposer);
            //対象座標
            TargetPoint = new ReactivePropertySlim<Point?>().AddTo(ReactiveDisposer);
            // The match rate is kept here in whole percent, 95 by default, and stored in the
            // record as a fraction.
            MatchRate = new ReactivePropertySlim<int>(95).AddTo(ReactiveDisposer);
            IsSearchUnlimited = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposer);
            SearchWaitTime = new ReactivePropertySlim<TimeSpan>(TimeSpan.FromSeconds(5)).AddTo(ReactiveDisposer);
            // The RequiredValidator and VariableNameValidator attributes on the property validate
            // it. Its errors only block OK when the action is Variable.
            VariableName = new ReactiveProperty<string>("画像認識結果")
                .SetValidateAttribute(() => VariableName).AddTo(ReactiveDisposer);
            SelectedActionType = new ReactivePropertySlim<ActionTypes>(ActionTypes.Click).AddTo(ReactiveDisposer);
            SelectedDetectionType = new ReactivePropertySlim<DetectionTypes>(DetectionTypes.Coordinate).AddTo(ReactiveDisposer);


            // Opens the file dialog at the current path. Only a confirmed choice is written to
            // ImageFilePath, which runs the validator above and so loads the image.
            ImageFileSelectCommand = new ReactiveCommand()
                .WithSubscribe(() =>
                {
                    var param = new OpenFileDialogSettings
                    {
                        Title = "検索画像選択 - ClickerAce",
                        FileName = ImageFilePath.Value,
                        Filter = "PNGファイル|*.png|GIFファイル|*.gif|Jpegファイル|*.jpg;*.jpeg;*.jpe|すべてのファイル|*.*",
                        FilterIndex = 4
                    };

                    if (CommonDialogService.ShowDialog(param))
                        ImageFilePath.Value = param.FileName;
                })
                .AddTo(ReactiveDisposer);
            // Every new search image goes through UpdateSearchImageEvent, which recenters the
            // target point and refreshes the detection view.
            SearchTargetImage.Subscribe(async (_) => await UpdateSearchImageEvent()).AddTo(ReactiveDisposer);
            PasteCommand = RefresingDetectionImage.Inverse().ToAsyncReactiveCommand()
                .WithSubscribe(PasteEvent)
                .AddTo(ReactiveDisposer);
            PositionClickCommand = new ReactiveCommand<Point>()
                .WithSubscribe((pt) => TargetPoint.Value = pt)
                .AddTo(ReactiveDisposer);
            // Toggles the check display. Turning it on captures the screen and searches; turning
            // it off makes ReconfirmationEvent return at once.
            CheckMainDisplayCommand = RefresingDetectionImage.Inverse().ToAsyncReactiveCommand()
                .WithSubscribe(async () =>
                {
                    IsShowCheckMainDisplay.Value = !IsShowCheckMainDisplay.Value;
                    await ReconfirmationEvent();
                })
                .AddTo(ReactiveDisposer);
            // Runs the same paste as PasteCommand but is not gated by RefresingDetectionImage.
            CopyFromClipBoardCommand = new AsyncReactiveCommand()
                .WithSubscribe(PasteEvent)
                .AddTo(ReactiveDisposer);
            SelectedActionType.Subscribe(SelectedActionTypeEvent).AddTo(ReactiveDisposer);
            // The screen is captured once here. DetectionImage shows this plain capture until the
            // first search draws hits on a fresh one.
            ScreenImage = new ReactivePropertySlim<BitmapSource>(IipUtils.GetScreenCapture()).AddTo(ReactiveDisposer);
            DetectionImage = new ReactivePropertySlim<BitmapSource>(ScreenImage.Value).AddTo(ReactiveDisposer);
            HitTargetList = new ReactiveCollection<HitTargetInfo>().AddTo(ReactiveDisposer);
            // Any change of IsShowCheckMainDisplay also triggers a search attempt.
            IsShowCheckMainDisplay.Subscribe(async (_) => await ReconfirmationEvent()).AddTo(ReactiveDisposer);
            ReconfirmationCommand = new AsyncReactiveCommand()
                .WithSubscribe(ReconfirmationEvent)
                .AddTo(ReactiveDisposer);

            #endregion

            // OK is enabled only when both observables are false. The first is true when the
            // action is Variable and VariableName has errors; the second is true when no search
            // image is loaded. For example, action Click with an invalid variable name still
            // allows OK once an image is loaded.
            CombineLatestEnumerableExtensions.CombineLatestValuesAreAllFalse(new IObservable<bool>[]
                {
                    SelectedActionType.CombineLatest(VariableName.ObserveHasErrors).Select(pair => pair.Item1 != ActionTypes.Variable || !VariableName.HasErrors).Inverse(),
                    SearchTargetImage.Select(i => i == null)
                })
                .Subscribe(r => CanExecuteOk = r)
                .AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// Releases every property, command and subscription. OnDialogClosed does the same, and
        /// disposing the CompositeDisposable again has no further effect.
        /// </summary>
        public void Dispose()
        {
            ReactiveDisposer?.Dispose();
        }

        /// <summary>
        /// ダイアログが開かれたとき
        /// </summary>
        /// <param name="parameters">パラメータ</param>
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            try
            {
                // IsInit suppresses SelectedActionTypeEvent while the record loads, so a stored
                // Pause action does not overwrite the stored unlimited flag. The finally block
                // clears the flag even if loading throws.
                IsInit = true;

                if (!IsNew)
                {
                    // Editing without a record is treated as an error, which reaches the caller
                    // after IsInit is reset.
                    if (Value == null)
                        throw new ArgumentNullException();

                    // Setting the image first recenters TargetPoint through UpdateSearchImageEvent
                    // synchronously. The stored point assigned below then replaces that center, so
                    // this order must stay.
                    SearchTargetImage.Value = Value.SearchImage;
                    // Rounded to the nearest whole percent: 0.57 * 100 is just below 57, which a
                    // bare cast would show as 56.
                    MatchRate.Value = (int)Math.Round(Value.MatchRate * 100d);
                    IsSearchUnlimited.Value = Value.IsSearchUnlimited;
                    SearchWaitTime.Value = Value.SearchWaitLimit;
                    // The record holds the point relative to the image's top-left corner. Adding
                    // the margin moves it into canvas coordinates: stored (10, 20) with margin 50
                    // becomes (60, 70).
                    TargetPoint.Value = Value.AbsolutePoint + new Point(ImageMagin.Value, ImageMagin.Value);
                    SelectedActionType.Value = Value.ActionType;
                    if (SelectedActionType.Value == ActionTypes.Variable)
                    {
                        VariableName.Value = Value.Coordinate.Name;

                        // A variable of type Point selects Coordinate and bool selects Detection.
                        // Any other type keeps the current selection.
                        if (Value.Coordinate.ValueType == typeof(Point))
                            SelectedDetectionType.Value = DetectionTypes.Coordinate;
                        else if (Value.Coordinate.ValueType == typeof(bool))
                            SelectedDetectionType.Value = DetectionTypes.Detection;
                    }
                }
            }
            finally
            {
                IsInit = false;
            }
        }

        /// <summary>
        /// ダイアログが閉じられたとき
        /// </summary>
        public override void OnDialogClosed()
        {
            base.OnDialogClosed();
            // Disposing here ends all subscriptions, so no property or command reacts after the
            // dialog closes.
            ReactiveDisposer?.Dispose();
        }

        /// <summary>
        /// InValidate時に前の設定に戻すためのフラグ保存用
        /// </summary>
        bool? PreviousSearchUnlimitedValue;

        /// <summary>
        /// 動作区分を変更したときの動作
        /// </summary>
        /// <param name="type"></param>
        private void SelectedActionTypeEvent(ActionTypes type)
        {
            // Ignored while OnDialogOpened loads a record, so the loaded values are kept as
            // stored.
            if (IsInit)
                return;

            // Pause forces the unlimited search. The previous setting is remembered and restored
            // when another action replaces Pause; a change between other actions keeps it.
            if (type == ActionTypes.Pause)
            {
                PreviousSearchUnlimitedValue = IsSearchUnlimited.Value;
                IsSearchUnlimited.Value = true;
            }
            else if (PreviousSearchUnlimitedValue is bool previous)
            {
                IsSearchUnlimited.Value = previous;
                PreviousSearchUnlimitedValue = null;
            }
        }

        /// <summary>
        /// Builds a new record from the editor state. TargetPoint must hold a value here, because
        /// reading Value of an empty nullable throws. The margin is subtracted to get the
        /// image-relative point: (60, 70) with margin 50 gives (10, 20). A match rate of 95 becomes
        /// 0.95.
        /// </summary>
        protected override PluginRecord Apply()
        {
            PluginRecord record = new PluginRecord()
            {
                SearchImage = SearchTargetImage.Value,
                AbsolutePoint = (TargetPoint.Value - new Point(ImageMagin.Value, ImageMagin.Value)).Value,
                MatchRate = (double)MatchRate.Value / 100,
                ActionType = SelectedActionType.Value,
                IsSearchUnlimited = IsSearchUnlimited.Value,
                SearchWaitLimit = SearchWaitTime.Value
            };

            // Only the Variable action gets a variable parameter, named by VariableName and typed
            // Point for Coordinate or bool for Detection. Other actions leave Coordinate at the
            // record's default.
            if (record.ActionType == ActionTypes.Variable)
            {
                switch (SelectedDetectionType.Value)
                {
                    case DetectionTypes.Coordinate:
                        {
                            record.Coordinate = new VariableParameter(VariableName.Value, typeof(Point));
                            break;
                        }
                    case DetectionTypes.Detection:
                        {
                            record.Coordinate = new VariableParameter(VariableName.Value, typeof(bool));
                            break;
                        }
                }
            }

            return record;
        }

        /// <summary>
        /// イベント
        /// </summary>
        /// <returns></returns>
        private async Task UpdateSearchImageEvent()
        {
            //初期化中は設定しない
            if (TargetPoint == null)
                return;

            // A new image puts the target at the canvas center: a 100 × 60 image with margin 50
            // gives (100, 80). Clearing the image keeps the old point.
            if (SearchTargetImage.Value != null)
                TargetPoint.Value = new Point(ImageWidth.Value / 2, ImageHeight.Value / 2);

            // Then refreshes the detection view, which does nothing unless the check display is
            // on.
            await ReconfirmationEvent();
        }

        /// <summary>
        /// 貼り付けイベント
        /// </summary>
        /// <returns></returns>
        private async Task PasteEvent()
        {
            try
            {
                // Clipboard.GetImage returns null when the clipboard holds no image; in that case
                // nothing changes.
                var bitmap = Clipboard.GetImage();

                if (bitmap != null)
                {
                    // The clipboard image is converted through OpenCV from BGRA to three-channel
                    // BGR, dropping the alpha channel.
                    using (var bitmapMat = bitmap.ToMat())
                    using (var bitmapConv = bitmapMat.CvtColor(ColorConversionCodes.BGRA2BGR))
                    {
                        bitmap = bitmapConv.ToBitmapSource();
                    }

                    // Frozen like a file-loaded image before it becomes the search image.
                    bitmap.Freeze();
                    SearchTargetImage.Value = bitmap;
                    await ReconfirmationEvent();
                }
            }
            catch (Exception e)
            {
                // Clipboard or conversion errors are only logged and are not passed to the
                // command.
                OsLogger.Warn(e);
            }
        }

        /// <summary>
        /// 確認イベント
        /// </summary>
        /// <returns></returns>
        private async Task ReconfirmationEvent()
        {
            // The search only runs with the check display on and an image loaded. Otherwise the
            // previous DetectionImage and HitTargetList stay as they are.
            if (!IsShowCheckMainDisplay.Value || SearchTargetImage.Value == null)
                return;

            try
            {
                // The flag disables PasteCommand and CheckMainDisplayCommand until the finally
                // block clears it, even after a failure.
                RefresingDetectionImage.Value = true;

                // Each run takes a fresh capture, so the hits reflect the screen at the moment of
                // checking.
                ScreenImage.Value = IipUtils.GetScreenCapture();
                // The threshold is the percentage as a fraction: 95 becomes 0.95.
                var list = await IipUtils.ImageIdentificationAsync(ScreenImage.Value, SearchTargetImage.Value, null, MatchRate.Value / 100d, 50);
                using (var initial = ScreenImage.Value.ToMat())
                using (Mat detectionMat = new Mat())
                {
                    // Hits are drawn on a copy, so ScreenImage keeps the unmarked capture.
                    initial.CopyTo(detectionMat);

                    // The list is cleared only after the search has returned, then refilled with
                    // the new hits in the order found.
                    HitTargetList.Clear();
                    list.ForEach(t =>
                    {
                        // Each hit gets a 3-pixel red border, since Scalar is in OpenCV's BGR
                        // order. Coordinates are truncated to whole pixels: X 12.7 becomes 12.
                        detectionMat.Rectangle(new Rect((int)t.X, (int)t.Y, (int)t.Width, (int)t.Height), new Scalar(0, 0, 255, 255), 3);
                        HitTargetList.Add(t);
                    });
                    DetectionImage.Value = detectionMat.ToBitmapSource();
                }
            }
            catch (Exception e)
            {
                // Capture or search errors are logged, and DetectionImage keeps its previous
                // image.
                OsLogger.Warn(e);
            }
            finally
            {
                RefresingDetectionImage.Value = false;
            }
        }
    }
}
