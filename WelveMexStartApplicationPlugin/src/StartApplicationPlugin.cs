/*
 * Launches a program from a saved record: Action resolves and checks the file and working folder,
 * expands variables in the arguments, starts the process, and can then wait for it to go idle and
 * to exit. Failures are raised as StartApplicationException carrying a private ErrorTypes value.
 * GetErrorMessage turns that value back into the text shown in the UI, so the enum and the switch
 * must stay in step. Cancellation is checked only inside the two wait loops and surfaces as
 * OperateBreakException. The plugin also supplies its title, cached icons, category and version
 * data, and the name of its edit view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Exceptions;
using System.Windows.Media;
using static System.Environment;
using System.Windows.Media.Imaging;
using WelveMex.StartApplicationPlugin.Commons;

namespace WelveMex.StartApplicationPlugin
{
    public class StartApplicationPlugin : PluginBase<StartApplicationRecord>, IAddablePlugin, IEditablePlugin
    {

        public override string Title => "アプリケーション起動";

        /// <summary>
        /// Each icon is built on first read and kept in its field, so later reads return the same
        /// instance.
        /// </summary>
        public override ImageSource SmallIcon => _smallIcon ?? (_smallIcon = new BitmapImage(new Uri("pack://application:,,,/StartApplicationPlugin;component/Assets/StartApplicationIcon_x16.png")));
        private ImageSource _smallIcon;


        public override ImageSource Icon => _Icon ?? (_Icon = new BitmapImage(new Uri("pack://application:,,,/StartApplicationPlugin;component/Assets/StartApplicationIcon_x32.png")));
        private ImageSource _Icon;

        public override ImageSource LargeIcon => _largeIcon ?? (_largeIcon = new BitmapImage(new Uri("pack://application:,,,/StartApplicationPlugin;component/Assets/StartApplicationIcon_x48.png")));
        private ImageSource _largeIcon;

        public override bool CanService => true;

        /// <summary>
        /// プラグインカテゴリ取得
        /// </summary>
        public override PluginCategory Category { get; } = DefinedPluginCatetory.Application;

        /// <summary>
        /// プラグインバージョン取得
        /// </summary>
        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        /// <summary>
        /// 要求する最低バージョン
        /// </summary>
        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(1, 4, 0);

        /// <summary>
        /// Must equal "WelveMex." plus the view's type name, because that is the key the module
        /// registers each view under.
        /// </summary>
        public string EditControlName => "WelveMex.StartApplicationView";

        public bool IsLicensedUserOnly => false;

        public override bool Action(IOperateParameter parameter)
        {
            // A record of any other type is ignored and reported as success.
            if (!(parameter.Record is StartApplicationRecord rec))
            {
                return true;
            }
            // ファイルが存在しているか
            string fullpath = Utils.GetFullPath(rec.FilePath);
            // File.Exists returns false for a null or empty path, so a null result from
            // Utils.GetFullPath also ends here as FileNotFound.
            if (!File.Exists(fullpath)) 
                throw new StartApplicationException(ErrorTypes.FileNotFound);

            // 作業フォルダが存在しているか
            string fullWorkDir = Utils.GetFullPath(rec.WorkDirectory);
            // The folder is checked only when one was entered; a null or empty WorkDirectory skips
            // the check.
            if (rec.WorkDirectory != null && !string.Empty.Equals(rec.WorkDirectory) && !Directory.Exists(fullWorkDir))
                throw new StartApplicationException(ErrorTypes.WorkDirectoryNotFound);

            // 引数の実行時変換
            string args = CAPluginUtils.GetVarExpansionString(rec.Arguments, parameter != null ? parameter.VariableParameters : null);

            // プロセス開始
            var si = new ProcessStartInfo
            {
                FileName = fullpath,
                Arguments = args,
                WorkingDirectory = fullWorkDir
            };
            // CreateNoWindow is honoured only when the process is created directly, so background
            // mode turns shell execution off. A path that needs its file association to open
            // cannot be launched this way.
            if (rec.IsBackGroundProcess)
            {
                si.CreateNoWindow = true;
                si.UseShellExecute = false;
            }
            // Process.Start can return null when an existing process is reused through the shell;
            // there is then no process to wait for, and each wait below fails with its own error.
            var process = Process.Start(si);

            if (rec.IsWaitProcessStart)
            {
                try
                {
                    // Polls in 1 ms steps rather than making one long WaitForInputIdle call, so
                    // cancellation can be checked between tries. When the tries run out, the loop
                    // ends without an error and the launch counts as started.
                    int tryCnt = 10000; // 最大10秒
                    while (!process.WaitForInputIdle(1) && --tryCnt > 0) // アイドル状態になるまで
                    {
                        Task.Delay(1).Wait();
                        if (parameter.CancelToken.IsCancellationRequested)
                            throw new OperateBreakException();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Process に、関連付けられたウィンドウがありません(プロセスがWindowsUIガイドラインに従っていない場合に出る)
                }
                catch (Exception e) when (!(e is OperateBreakException))
                {
                    // Other failures, including a null process from Process.Start, keep the
                    // underlying message, which GetErrorMessage shows in parentheses.
                    throw new StartApplicationException(ErrorTypes.CanNotWaitForInputIdle, e.Message);
                }
            }

            if (rec.IsWaitProcessFinish)
            {
                if (process == null)
                    throw new StartApplicationException(ErrorTypes.CanNotWaitForFinish);
                bool finished = true;
                // A negative WaitTimeoutSeconds removes the limit, because the countdown runs only
                // when it is zero or more. With 3, each missed WaitForExit(1000) counts 3→2→1→0,
                // so the loop breaks after about three seconds. With 0, the first miss reaches -1,
                // so zero still waits about one second.
                int tryCnt = rec.WaitTimeoutSeconds;
                while (!(finished = process.WaitForExit(1000))) // 1秒待つ
                {
                    if (!finished && parameter.CancelToken.IsCancellationRequested)
                        throw new OperateBreakException();
                    if (rec.WaitTimeoutSeconds >= 0 && --tryCnt <= 0) // 最大待ち時間が超えた？
                        break;
                }
                // Reached only through the timeout break, because cancellation throws inside the
                // loop.
                if (!finished)
                    throw new StartApplicationException(ErrorTypes.FinishTimeout);
            }
            return true;
        }

        /// <summary>
        /// エラー定数
        /// </summary>
        enum ErrorTypes
        {
            /// <summary>
            /// ファイルが見つからない
            /// </summary>
            FileNotFound,
            /// <summary>
            /// 作業フォルダが見つからない
            /// </summary>
            WorkDirectoryNotFound,
            /// <summary>
            /// 入力待機できない
            /// </summary>
            CanNotWaitForInputIdle,
            /// <summary>
            /// 待機タイムアウト
            /// </summary>
            FinishTimeout,
            /// <summary>
            /// 終了を待機できない
            /// </summary>
            CanNotWaitForFinish,
        };

        /// <summary>
        /// UI向けエラーメッセージの取得
        /// </summary>
        public override string GetErrorMessage(Exception e)
        {
            if (e is StartApplicationException realException)
            {
                // The typed patterns match only ErrorTypes values, so an error type from another
                // enum falls through to the base message.
                switch (realException.ErrorType)
                {
                    case ErrorTypes val when val == ErrorTypes.FileNotFound:
                        return "プログラム／スクリプトが見つかりません。";
                    case ErrorTypes val when val == ErrorTypes.WorkDirectoryNotFound:
                        return "開始フォルダが見つかりません";
                    case ErrorTypes val when val == ErrorTypes.CanNotWaitForInputIdle:
                        // e is the same exception, so e.Message is the inner failure's message
                        // handed to the constructor at the input-idle wait.
                        return "開始の待機に失敗しました(" + e.Message + ")";
                    case ErrorTypes val when val == ErrorTypes.FinishTimeout:
                        return "最大待機時間を超えました。";
                    case ErrorTypes val when val == ErrorTypes.CanNotWaitForFinish:
                        return "終了の待機に失敗しました(既存のプロセスで開かれました)。";
                }
            }
            return base.GetErrorMessage(e);
        }
    }
}
