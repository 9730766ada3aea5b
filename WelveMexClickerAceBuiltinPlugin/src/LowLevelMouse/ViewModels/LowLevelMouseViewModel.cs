/*
 * Backs the edit dialog for one low-level mouse action record. The user picks an event type, a
 * position (typed in, clicked on a loaded image, or taken from a point variable), a scroll amount
 * or X button, and a wait time. Nullable int properties hold the parsed numbers, and string
 * properties kept in sync with them carry attribute validation. The selected action decides which
 * inputs are enabled, and only errors in enabled inputs feed HasErrors, which sets CanExecuteOk.
 * OnDialogOpened loads an existing record and point variables into this state, and Apply builds a
 * new or cloned record from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Common;
using WelveMex.Validator;
using WelveMex.Validator.Numerics;
using WelveMex.WinApi;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace WelveMex.ClickerAce.Builtin.Plugin.LowLevelMouse.ViewModels
{
    public class LowLevelMouseViewModel : BuiltinEditDialogBaseViewModel<LowLevelMouseRecord>
    {
        /// <summary>
        /// Frees the GDI bitmap handle that GetHbitmap returns in the image loader.
        /// </summary>
        [DllImport("gdi32")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Runs once for all instances and pairs each event flag with its display label. The first
        /// entry, MOVE, becomes the default selection in the instance constructor.
        /// </summary>
        static LowLevelMouseViewModel()
        {
            ActionTypes = new ReactiveCollection<KeyValuePair<Mouse32.MOUSEEVENTF, string>>()
            {
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.MOVE, "移動"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.WHEEL, "スクロール"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.HWHEEL, "横スクロール"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.LEFTDOWN, "左ボタンダウン"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.LEFTUP, "左ボタンアップ"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.RIGHTDOWN, "右ボタンダウン"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.RIGHTUP, "右ボタンアップ"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.MIDDLEDOWN, "中ボタンダウン"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.MIDDLEUP, "中ボタンアップ"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.XDOWN, "Xボタンダウン"),
                new KeyValuePair<Mouse32.MOUSEEVENTF, string>(Mouse32.MOUSEEVENTF.XUP, "Xボタンアップ"),
            };
        }

        /// <summary>
        /// The number stored as the record's MouseData when an X button action is chosen.
        /// </summary>
        public enum XButtonType
        {
            X1 = 1,
            X2 = 2,
        }

        /// <summary>
        /// Parsed values behind the text properties. The Parse helper turns empty text into null.
        /// </summary>
        private ReactivePropertySlim<int?> RecPosX { get; }
        private ReactivePropertySlim<int?> RecPosY { get; }
        private ReactivePropertySlim<int?> RecScrollWeight { get; }
        private ReactivePropertySlim<int?> RecXButton { get; }
        public static ReactiveCollection<KeyValuePair<Mouse32.MOUSEEVENTF, string>> ActionTypes { get; }
        public ReactiveProperty<TimeSpan> WaitTime { get; }
        public ReactivePropertySlim<Mouse32.MOUSEEVENTF> SelectedAction { get; }
        /// <summary>
        /// Each row is a variable name followed by a display label. The first row has a null name,
        /// which stands for a fixed position typed or clicked by the user.
        /// </summary>
        public ReactiveCollection<string[]> PosVariableList { get; }
        public ReactivePropertySlim<string> PosVariableName { get; }
        /// <summary>
        /// True only while PosVariableName is null, so coordinates can be entered only for the
        /// fixed-position row.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsEnableInputPosition { get; }

        [RequiredValidator(ErrorMessage = "必須項目")]
        [IntegerValidator(ErrorMessage = "数値として認識出来ません。")]
        [IntegerLengthValidator(5, ErrorMessage = "5桁以内の整数である必要があります。")]
        public ReactiveProperty<string> PositionX { get; }

        [RequiredValidator(ErrorMessage = "必須項目")]
        [IntegerValidator(ErrorMessage = "数値として認識出来ません。")]
        [IntegerLengthValidator(5, ErrorMessage = "5桁以内の整数である必要があります。")]
        public ReactiveProperty<string> PositionY { get; }

        [RequiredValidator(ErrorMessage = "必須項目")]
        [IntegerValidator(ErrorMessage = "数値として認識出来ません。")]
        [IntegerLengthValidator(5, ErrorMessage = "5桁以内の整数である必要があります。")]
        public ReactiveProperty<string> ScrollWeights { get; }

        [RequiredValidator(ErrorMessage = "必須項目")]
        public ReactiveProperty<XButtonType> XButton { get; }

        private ReactivePropertySlim<string> ImageFilePath { get; }
        public ReadOnlyReactivePropertySlim<BitmapSource> FileImage { get; }
        public ReadOnlyReactivePropertySlim<Size> ImageSize { get; }
        public ReadOnlyReactivePropertySlim<bool> HasImage { get; }
        public ReadOnlyReactivePropertySlim<string> PositionPathData { get; }
        public ReactiveProperty<bool> IsCaptureWindow { get; }

        public ReadOnlyReactivePropertySlim<bool> EnabledPoint { get; }
        public ReadOnlyReactivePropertySlim<bool> EnabledScrollWeights { get; }
        public ReadOnlyReactivePropertySlim<bool> EnabledXButton { get; }
        public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        public ReactiveCommand<Point> PositionClickCommand { get; }
        /// <summary>
        /// Creation order matters. Each Rec property must exist before the text property
        /// synchronized with it. ImageSize must exist before PositionPathData and the clamping
        /// subscriptions that read it.
        /// </summary>
        public LowLevelMouseViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/LowLevelMousePlugin";

            SelectedAction = new ReactivePropertySlim<Mouse32.MOUSEEVENTF>().AddTo(ReactiveDisposer);
            SelectedAction.Value = ActionTypes.FirstOrDefault().Key;
            PosVariableList = new ReactiveCollection<string[]>().AddTo(ReactiveDisposer);

            PosVariableList.Add(new string[] {
                null ,
                "指定位置"
            });

            PosVariableName = new ReactivePropertySlim<string>().AddTo(ReactiveDisposer);
            IsEnableInputPosition = PosVariableName.Select(n => n == null).ToReadOnlyReactivePropertySlim(false).AddTo(ReactiveDisposer);

            RecPosX = new ReactivePropertySlim<int?>(0).AddTo(ReactiveDisposer);
            // Shows the number as text (a null int? gives an empty string) and parses edited text
            // back through Parse. SetValidateAttribute applies the validators declared on
            // PositionX.
            PositionX = RecPosX.ToReactivePropertyAsSynchronized(p => p.Value, p => p.ToString(), sp => Parse<int?>(sp)).SetValidateAttribute(() => PositionX).AddTo(ReactiveDisposer);
            RecPosY = new ReactivePropertySlim<int?>(0).AddTo(ReactiveDisposer);
            PositionY = RecPosY.ToReactivePropertyAsSynchronized(p => p.Value, p => p.ToString(), sp => Parse<int?>(sp)).SetValidateAttribute(() => PositionY).AddTo(ReactiveDisposer);
            RecScrollWeight = new ReactivePropertySlim<int?>(0).AddTo(ReactiveDisposer);
            ScrollWeights = RecScrollWeight.ToReactivePropertyAsSynchronized(p => p.Value, p => p.ToString(), sp => Parse<int?>(sp)).SetValidateAttribute(() => ScrollWeights).AddTo(ReactiveDisposer);
            RecXButton = new ReactivePropertySlim<int?>(1).AddTo(ReactiveDisposer);
            // Casts between the stored int and the enum in both directions. The initial 1 selects
            // X1.
            XButton = RecXButton.ToReactivePropertyAsSynchronized(p => p.Value, p => (XButtonType)(p.Value), sp => (int?)sp).SetValidateAttribute(() => XButton).AddTo(ReactiveDisposer);
            WaitTime = new ReactiveProperty<TimeSpan>(TimeSpan.Zero).AddTo(ReactiveDisposer);
            ImageFilePath = new ReactivePropertySlim<string>().AddTo(ReactiveDisposer);
            // Yields null when the path is null, the file is missing, or loading throws. The image
            // is drawn onto a new Bitmap before conversion.
            FileImage = ImageFilePath.Select(f =>
            {
                if (f == null || !File.Exists(f))
                {
                    return null;
                }

                try
                {
                    BitmapSource bitmapSource = null;
                    using (var bitmap = new Bitmap(f))
                    {
                        using var copy = new Bitmap(bitmap.Width, bitmap.Height);
                        using (var graphics = Graphics.FromImage(copy))
                            graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                        var hBitmap = copy.GetHbitmap();
                        try
                        {
                            // The HBITMAP is freed in the finally block, so the handle is released
                            // even if conversion throws.
                            bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));
                        }
                        finally
                        {
                            DeleteObject(hBitmap);
                        }
                    }

                    return bitmapSource;
                }
                catch
                {
                    return null;
                }
            }).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // Size.Empty (0 by 0) marks that no image is loaded. The crosshair and the clamping
            // below test for it.
            ImageSize = FileImage.Select(img => img != null ? new Size(img.PixelWidth, img.PixelHeight) : Size.Empty).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // Checks only that the file exists, so a file that fails to load still gives true here
            // while FileImage is null.
            HasImage = ImageFilePath.Select(p => p != null && File.Exists(p)).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // Builds path markup for a crosshair with 20-pixel arms, recomputed when either text
            // or the image size changes. For x=50, y=30 the result is "M50,20 50,40 M40,30 60,30".
            // With no image it is empty.
            PositionPathData = Observable.CombineLatest(PositionX.ToUnit(), PositionY.ToUnit(), ImageSize.ToUnit()).Select(_ =>
              {
                  if (ImageSize.Value == Size.Empty)
                  {
                      return string.Empty;
                  }

                  var x = RecPosX.Value;
                  var y = RecPosY.Value;
                  return string.Format("M{0},{1} {2},{3} M{4},{5} {6},{7}", x, y - 10, x, y + 10, x - 10, y, x + 10, y);
              }).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);


            IsCaptureWindow = new ReactiveProperty<bool>(false).AddTo(ReactiveDisposer);
            // Every action except the two wheel actions uses a position. Scroll weight applies
            // only to the wheels, and the X button only to XDOWN and XUP.
            EnabledPoint = SelectedAction.Select(key => !((key == Mouse32.MOUSEEVENTF.WHEEL) || (key == Mouse32.MOUSEEVENTF.HWHEEL))).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            EnabledScrollWeights = SelectedAction.Select(key => (key == Mouse32.MOUSEEVENTF.WHEEL) || (key == Mouse32.MOUSEEVENTF.HWHEEL)).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            EnabledXButton = SelectedAction.Select(key => (key == Mouse32.MOUSEEVENTF.XDOWN) || (key == Mouse32.MOUSEEVENTF.XUP)).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // Each inner pair is true when an input is enabled and has errors, and HasErrors is
            // true if any pair is. For example, with WHEEL selected, invalid PositionX text does
            // not block OK.
            HasErrors = new[] {
              new[]{EnabledPoint, PositionX.ObserveHasErrors}.CombineLatestValuesAreAllTrue(),
              new[]{EnabledPoint, PositionY.ObserveHasErrors}.CombineLatestValuesAreAllTrue(),
              new[]{EnabledScrollWeights, ScrollWeights.ObserveHasErrors}.CombineLatestValuesAreAllTrue(),
              new[]{EnabledXButton, XButton.ObserveHasErrors}.CombineLatestValuesAreAllTrue(),
            }.CombineLatestValuesAreAllFalse().Inverse().ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            HasErrors.Subscribe(r => CanExecuteOk = !r).AddTo(ReactiveDisposer);

            // Receives the clicked pixel on the image. Writing the Rec values updates the text
            // boxes and the crosshair through the synchronization.
            PositionClickCommand = new ReactiveCommand<Point>().WithSubscribe(pt =>
            {
                RecPosX.Value = pt.X;
                RecPosY.Value = pt.Y;
            }).AddTo(ReactiveDisposer);

            // Clamps only while an image is loaded. With width 800, a value of 1000 is set back to
            // 799, which re-enters this handler with a value in range. Negative values and null
            // pass unchanged. An image loaded after a value is set does not re-clamp it.
            RecPosX.Subscribe(x =>
            {
                if (ImageSize.Value == Size.Empty)
                {
                    return;
                }

                if (x > ImageSize.Value.Width - 1)
                {
                    RecPosX.Value = ImageSize.Value.Width - 1;
                }
            }).AddTo(ReactiveDisposer);

            RecPosY.Subscribe(y =>
            {
                if (ImageSize.Value == Size.Empty)
                {
                    return;
                }

                if (y > ImageSize.Value.Height - 1)
                {
                    RecPosY.Value = ImageSize.Value.Height - 1;
                }
            }).AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// Point-typed variables are appended after the fixed-position row, each using its name as
        /// both key and label.
        /// </summary>
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            if (parameters?.ContainsKey("VariableList") == true)
            {
                parameters.GetValue<IVariableParameter[]>("VariableList").Where(v => v.ValueType == typeof(System.Windows.Point)).Select(v => new string[]
                {
                    v.Name,
                    v.Name,
                }).ToList().ForEach(PosVariableList.Add);
            }

            // SelectedAction is set first because the switch below reads it to decide whether
            // MouseData is an X button or a scroll weight. Positions are set before the image
            // path, so they are not clamped on open.
            if (IsNew == false)
            {
                this.SelectedAction.Value = Value.Flags;
                this.PosVariableName.Value = Value.PosVariableName;
                this.RecPosX.Value = Value.Pt.X;
                this.RecPosY.Value = Value.Pt.Y;
                switch (SelectedAction.Value)
                {
                    case Mouse32.MOUSEEVENTF.XDOWN:
                    case Mouse32.MOUSEEVENTF.XUP:
                        RecXButton.Value = Value.MouseData;
                        break;
                    case Mouse32.MOUSEEVENTF.WHEEL:
                    case Mouse32.MOUSEEVENTF.HWHEEL:
                        RecScrollWeight.Value = Value.MouseData;
                        break;
                }

                // For MOVE the wait is stored in MoveWaitTime rather than WaitTime, and Apply
                // writes it back the same way.
                if (SelectedAction.Value == Mouse32.MOUSEEVENTF.MOVE)
                {
                    this.WaitTime.Value = Value.MoveWaitTime;
                }
                else
                {
                    this.WaitTime.Value = Value.WaitTime;
                }

                this.ImageFilePath.Value = Value.ImageFilePath;
                this.IsCaptureWindow.Value = Value.IsCaptureWindow;
            }
        }
        /// <summary>
        /// Returns null while any enabled input has errors. Editing a clone keeps fields this
        /// dialog does not set, so disabled inputs leave the clone's earlier values in place.
        /// </summary>
        protected override LowLevelMouseRecord Apply()
        {
            if (HasErrors.Value)
            {
                return null;
            }

            LowLevelMouseRecord record;
            if (IsNew)
            {
                record = new LowLevelMouseRecord();
            }
            else
            {
                record = (LowLevelMouseRecord)Value.Clone();
            }

            record.Flags = SelectedAction.Value;
            if (EnabledPoint.Value)
            {
                record.PosVariableName = PosVariableName.Value;
                record.Pt = new Point(RecPosX.Value.Value, RecPosY.Value.Value);
            }

            if (EnabledScrollWeights.Value)
            {
                record.MouseData = RecScrollWeight.Value.Value;
            }

            if (EnabledXButton.Value)
            {
                record.MouseData = RecXButton.Value.Value;
            }

            // A MOVE record gets a zero WaitTime, and its wait goes to MoveWaitTime. Other actions
            // set only WaitTime and keep the cloned MoveWaitTime.
            if (record.Flags == Mouse32.MOUSEEVENTF.MOVE)
            {
                record.WaitTime = TimeSpan.Zero;
                record.MoveWaitTime = WaitTime.Value;
            }
            else
            {
                record.WaitTime = WaitTime.Value;
            }

            record.IsCaptureWindow = IsCaptureWindow.Value;
            // A path already under TempData is kept. Otherwise a new random .bmp name in TempData
            // is assigned. Only the path is chosen here, and no file is written.
            if (record.IsCaptureWindow)
            {
                var path = ImageFilePath.Value;
                if ((path == null) || !path.StartsWith(CAPluginUtils.TempData))
                {
                    path = OsFile.GetRandomFileNameWithExtension(CAPluginUtils.TempData, ".bmp");
                }

                record.ImageFilePath = path;
            }

            return record;
        }
        /// <summary>
        /// Null or empty text returns default(T), which is null for int?, without calling
        /// OsUtils.Parse. Other text is passed to OsUtils.Parse with default(T) as its fallback.
        /// </summary>
        private T Parse<T>(String value)
        {
            if (value == null || string.Empty.Equals(value))
            {
                return default(T);
            }

            return OsUtils.Parse<T>(value, default(T));
        }
    }
}
