/*
 * Runs a "log output" step by finding a logging object that an earlier log-setting step stored in
 * the run's variables, then asking it to write this step's record. The record's
 * LogSettingVariableName is the lookup key, so LogSettingPlugin.Action must already have run with
 * the same variable name. The icons are built from pack URIs that include the executing assembly's
 * name, and each one is cached after its first access. EditControlName gives the full type name of
 * LogOutputView, the same string PluginModule uses as its navigation key.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.LogOutputPlugin.Commons;
using WelveMex.LogOutputPlugin.Views;
using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelveMex.LogOutputPlugin
{
    /// <summary>
    /// ログ出力プラグインクラス
    /// </summary>
    public class LogOutputPlugin : PluginBase<LogOutputRecord>, IAddablePlugin, IEditablePlugin
    {
        #region IPlugin メンバー

        /// <summary>
        /// プラグイン名称
        /// </summary>
        public override string Title => "ログ出力";

        /// <summary>
        /// プラグイン小サイズアイコン
        /// </summary>
        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new BitmapImage(
                new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/LogOutputIcon_x16.png")));

        /// <summary>
        /// プラグイン中サイズアイコン
        /// </summary>
        public override ImageSource Icon =>
            _icon ?? (_icon = new BitmapImage(
                new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/LogOutputIcon_x32.png")));

        /// <summary>
        /// プラグイン大サイズアイコン
        /// </summary>
        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new BitmapImage(
                new Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/LogOutputIcon_x48.png")));

        /// <summary>
        /// プラグインが属する機能カテゴリ
        /// </summary>
        public override PluginCategory Category { get; } 
            = new PluginCategory(DefinedPluginCatetory.Builtin, 2);

        /// <summary>
        /// プラグインバージョン
        /// </summary>
        public override PluginVersion Version { get; } 
            = new PluginVersion(CAPluginUtils.GetModuleVersion());
        /// <summary>
        /// プラグイン対応最低バージョン
        /// </summary>
        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        /// <summary>
        /// プラグイン動作処理
        /// </summary>
        /// <param name="parameter">動作パラメータ</param>
        /// <returns>true: 成功</returns>
        public override bool Action(IOperateParameter parameter)
        {
            // 引数チェック
            if (!(parameter.Record is LogOutputRecord record)) { return false; }
            // 変数存在チェック
            if (!parameter.VariableParameters.ContainsKey(record.LogSettingVariableName))
            { throw new ArgumentException($"指定されたログ設定[{record.LogSettingVariableName}]が定義されていません。"); }
            // ログ記録
            var logging = parameter.VariableParameters[record.LogSettingVariableName] as PluginLogging;
            // The "as" cast gives null when the variable exists but holds something other than a
            // PluginLogging; that case returns false, while a missing name throws
            // ArgumentException above.
            if (logging == null) { return false; }
            // ログ書き込み
            logging.Log(record, parameter.VariableParameters);
            // Reached only after Log returns normally; an exception thrown from Log propagates to
            // the caller instead of turning into false.
            return true;
        }

        #endregion

        #region IEditPlugin メンバー

        /// <summary>
        /// プラグイン編集ダイアログ名
        /// </summary>
        public string EditControlName => typeof(LogOutputView).FullName;

        #endregion

        /// <summary>
        /// Icon caches; each getter builds its BitmapImage on first access and then returns the
        /// same instance.
        /// </summary>
        private ImageSource _smallIcon;
        private ImageSource _icon;
        private ImageSource _largeIcon;
    }
}
