/*
 * Runs a "log settings" step by wrapping its LogSettingRecord in a new PluginLogging and storing
 * that object in the run's variable collection under the record's variable name. Later log-output
 * steps fetch the object by that name, so this step must run before them. Its category order is 1,
 * while LogOutputPlugin uses 2. The icon getters and EditControlName follow the same pattern as
 * LogOutputPlugin, using this plugin's own asset names and LogSettingView.
 */
using WelveMex.ClickerAce.Builtin.Plugin.PlanInclude;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.LogOutputPlugin.Commons;
using WelveMex.LogOutputPlugin.Views;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelveMex.LogOutputPlugin
{
    /// <summary>
    /// ログ設定プラグインクラス
    /// </summary>
    public class LogSettingPlugin : PluginBase<LogSettingRecord>, IAddablePlugin, IEditablePlugin
    {
        #region IPlugin メンバー

        /// <summary>
        /// プラグイン名称
        /// </summary>
        public override string Title => "ログ設定";

        /// <summary>
        /// プラグイン小サイズアイコン
        /// </summary>
        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new BitmapImage(
                new System.Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/LogSettingIcon_x16.png")));

        /// <summary>
        /// プラグイン中サイズアイコン
        /// </summary>
        public override ImageSource Icon =>
            _icon ?? (_icon = new BitmapImage(
                new System.Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/LogSettingIcon_x32.png")));

        /// <summary>
        /// プラグイン大サイズアイコン
        /// </summary>
        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new BitmapImage(
                new System.Uri($@"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/LogSettingIcon_x48.png")));

        /// <summary>
        /// プラグインが属する機能カテゴリ
        /// </summary>
        public override PluginCategory Category { get; } 
            = new PluginCategory(DefinedPluginCatetory.Builtin, 1);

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
            if (!(parameter.Record is LogSettingRecord record)) { return false; }
            // ログ記録
            var logging = new PluginLogging(record);
            // 変数に記録
            parameter.VariableParameters[record.LogSettingVariable.Name] = logging;
            // The value is written through the indexer, so running this step again with the same
            // variable name replaces the earlier PluginLogging in a standard dictionary instead of
            // failing.
            return true;
        }

        #endregion

        #region IEditPlugin メンバー

        /// <summary>
        /// プラグイン編集ダイアログ名
        /// </summary>
        public string EditControlName => typeof(LogSettingView).FullName;

        #endregion

        /// <summary>
        /// Icon caches; each is filled on the first getter call and reused after that.
        /// </summary>
        private ImageSource _smallIcon;
        private ImageSource _icon;
        private ImageSource _largeIcon;

    }
}
