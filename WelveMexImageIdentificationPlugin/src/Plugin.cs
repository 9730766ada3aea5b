/*
 * Runs one image-recognition step of a macro. It repeatedly captures the screen and searches it
 * for the record's image until a match is found, the wait limit passes, or cancellation is
 * requested. On a match it clicks, double-clicks, writes a variable, or just returns, depending on
 * the action type, with the hit shifted by the record's offset. Icons are loaded from the
 * assembly's resources on first use and then cached.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Exceptions;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ImageIdentificationPlugin.Commons;
using WelveMex.ImageIdentificationPlugin.Enums;
using WelveMex.ImageIdentificationPlugin.Structures;
using WelveMex.ImageIdentificationPlugin.Views;
using WelveMex.Logging;

using OpenCvSharp.WpfExtensions;

namespace WelveMex.ImageIdentificationPlugin
{
    public class Plugin : PluginBase<PluginRecord>, IAddablePlugin, IEditablePlugin, IDisableServicePlugin
    {

        public override string Title => "画像認識";

        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        private ImageSource _smallIcon;
        /// <summary>
        /// Each icon is built on first access and kept in its field; the pack URI points at a
        /// resource in the assembly that holds this code.
        /// </summary>
        public override ImageSource SmallIcon => _smallIcon ?? (_smallIcon = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name};component/Assets/ImageIdentificationIcon_x16.png")));

        private ImageSource _icon;
        public override ImageSource Icon => _icon ?? (_icon = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name};component/Assets/ImageIdentificationIcon_x32.png")));

        private ImageSource _largeIcon;
        public override ImageSource LargeIcon => _largeIcon ?? (_largeIcon = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name};component/Assets/ImageIdentificationIcon_x48.png")));

        /// <summary>
        /// PluginModule registers views for navigation under their full type name, so the host can
        /// reach the editor by this name.
        /// </summary>
        public string EditControlName => typeof(EditView).FullName;

        /// <summary>
        /// Returns true on success and throws OperateBreakException on cancellation. Otherwise it
        /// throws once the search window closes without a usable match.
        /// </summary>
        public override bool Action(IOperateParameter parameter)
        {
            // パラメータ格納
            if (!(parameter.Record is PluginRecord record)) throw new Exception("検索期限内に認識画像が検出されませんでした。");

            // 処理計測用ストップウォッチ開始
            var sw = Stopwatch.StartNew();
            // As a do-while, at least one search runs even when SearchWaitLimit is zero. A
            // continue in the body jumps to the time check, not to the loop start.
            do
            {
                // キャンセル要求時は処理強制終了
                if (parameter.CancelToken.IsCancellationRequested) throw new OperateBreakException();

                // Cancellation is checked before the try, so the catch below cannot swallow the
                // break exception.
                try
                {
                    // ターゲットを検索
                    var hit = IipUtils.ImageIdentification(IipUtils.GetScreenCapture(), record.SearchImage, parameter.CancelToken, record.MatchRate, 50).FirstOrDefault();

                    // 指定された画像がヒットしなかった場合
                    if (hit == null) continue;

                    switch (record.ActionType)
                    {
                        // The hit plus the offset is truncated to whole pixels: a hit at (100.7,
                        // 50.2) with offset (5, -3) moves the cursor to (105, 47).
                        case ActionTypes.Click: // クリック

                            // アプリケーションの位置とマウスカーソル位置を合わせてクリック
                            WinApi.Mouse32.Move(new System.Drawing.Point((int)(hit.Point.X + record.AbsolutePoint.X), (int)(hit.Point.Y + record.AbsolutePoint.Y)));
                            WinApi.Mouse32.Input(0, WinApi.Mouse32.MOUSEEVENTF.LEFTDOWN);
                            WinApi.Mouse32.Input(0, WinApi.Mouse32.MOUSEEVENTF.LEFTUP);

                            break;

                        case ActionTypes.DoubleClick: // ダブルクリック

                            // アプリケーションの位置とマウスカーソル位置を合わせてクリック
                            WinApi.Mouse32.Move(new System.Drawing.Point((int)(hit.Point.X + record.AbsolutePoint.X), (int)(hit.Point.Y + record.AbsolutePoint.Y)));
                            // Two press-release pairs are sent back to back with no pause, at the
                            // position already set.
                            for (var i = 0; i < 2; i++)
                            {
                                WinApi.Mouse32.Input(0, WinApi.Mouse32.MOUSEEVENTF.LEFTDOWN);
                                WinApi.Mouse32.Input(0, WinApi.Mouse32.MOUSEEVENTF.LEFTUP);
                            }

                            break;

                        // A Point variable gets the hit plus the offset, and a bool variable gets
                        // true. A variable of any other type is left unchanged, yet the step still
                        // succeeds.
                        case ActionTypes.Variable: // 変数操作

                            // 座標格納の場合
                            if (record.Coordinate.ValueType == typeof(Point))
                            {
                                // ターゲットの座標を格納
                                if (hit != null)
                                    parameter.VariableParameters[record.Coordinate.Name] = hit.Point + record.AbsolutePoint;

                                // ターゲット未検出の場合はnullを格納
                                else parameter.VariableParameters[record.Coordinate.Name] = null;
                            }

                            // ブール格納の場合
                            else if (record.Coordinate.ValueType == typeof(bool))
                            {
                                // ブールはmatch値格納
                                parameter.VariableParameters[record.Coordinate.Name] = true;
                            }

                            break;

                        // Pause sends no input: the step waits until the image appears and then
                        // succeeds.
                        case ActionTypes.Pause:
                            break;

                        // An unrecognised action type is treated like a miss, so searching repeats
                        // until the limit and then fails.
                        default:
                            continue;
                    }

                    // 処理成功
                    return true;
                }

                // エラーは握りつぶして続ける
                catch (Exception ex)
                {
                    // Errors from capture, search or input are only logged, and the loop retries
                    // while time remains.
                    OsLogger.Warn(ex);
                }
            }
            while (record.IsSearchUnlimited || record.SearchWaitLimit > sw.Elapsed);

            // 検索タイムアウトでブールで結果返している場合
            if (record.ActionType == ActionTypes.Variable && record.Coordinate.ValueType == typeof(bool))
            {
                // ブールはmatch値格納
                parameter.VariableParameters[record.Coordinate.Name] = false;

                // 処理成功
                return true;
            }

            // マッチする画像が存在しなかった場合
            throw new Exception("検索期限内に認識画像が検出されませんでした。");
        }

        public override PluginCategory Category { get; } = DefinedPluginCatetory.System;
    }
}
