/*
 * Runs one variable step. The variable-list tab expands each entry's value and stores it in the
 * shared variable dictionary on the calling thread. The clipboard and screen-capture tabs read the
 * clipboard text or a capture into a named variable on the UI thread, retried through
 * OsUtils.RepeatUntilSuccessful. Icons load lazily, and the edit view is found by its navigation
 * name.
 */
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using System;
using System.Windows;
using System.Text.RegularExpressions;
using WelveMex.WinApi;
using WelveMex.Common;
using Variables = WelveMex.ClickerAce.Builtin.Plugin.Variable.Commons;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable
{
    public class VariablePlugin : BuiltinPlugin<VariableRecord>,
        IAddablePlugin, IEditablePlugin
    {
        #region IPlugin implements

        /// <summary>
        /// 保有アセンブリのバージョン情報を返します
        /// </summary>
        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        /// <summary>
        /// アセンブリがサポートする最少バージョンを返します
        /// </summary>
        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        /// <summary>
        /// このモジュールの名前を返します
        /// </summary>
        public override string Title => "変数作成";

        /// <summary>
        /// アイテムサムネイルに使用するアイコンを返します
        /// </summary>
        public override System.Windows.Media.ImageSource SmallIcon
            => _smallIcon ?? (_smallIcon = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/Variable/Assets/VariableIcon_x16.png")));
        /// <summary>
        /// Filled on first access; each of the three icon getters creates its bitmap only once and
        /// then reuses it.
        /// </summary>
        private System.Windows.Media.ImageSource _smallIcon = null;

        /// <summary>
        /// 通常のアイコンを返します
        /// </summary>
        public override System.Windows.Media.ImageSource Icon
            => _Icon ?? (_Icon = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/Variable/Assets/VariableIcon_x32.png")));
        private System.Windows.Media.ImageSource _Icon = null;

        /// <summary>
        /// 大きめのアイコンを返します
        /// </summary>
        public override System.Windows.Media.ImageSource LargeIcon
            => _largeIcon ?? (_largeIcon = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/Variable/Assets/VariableIcon_x48.png")));
        private System.Windows.Media.ImageSource _largeIcon = null;

        /// <summary>
        /// プロパティ編集用のコントロールのNavigationNameを取得します
        /// </summary>
        public string EditControlName { get { return "Builtin.VariableView"; } }

        /// <summary>
        /// このプラグイン機能のカテゴリを返します
        /// </summary>
        public override PluginCategory Category { get; } = DefinedPluginCatetory.Builtin;

        #endregion IPlugin implements

        /// <summary>
        /// 単発レコードの実行
        /// </summary>
        /// <param name="parameter">対象のレコードと変数群</param>
        /// <returns>処理に成功したかどうか</returns>
        public override Boolean Action(IOperateParameter parameter)
        {
            var record = parameter.Record;
            if (!(record is VariableRecord))
            {
                // A record of another type is ignored and still reported as success.
                return true;
            }

            var targetRecord = record as VariableRecord;
            // Variable-list assignment runs directly on the caller's thread, without the
            // dispatcher.
            if (targetRecord.VariableTypeName == VariableRecord.TabVariable)
            {
                // Matches $(text) up to the first closing parenthesis and skips a $ that follows
                // another $, so $$(Now:HH) is left as written.
                Regex regex = new Regex(@"(?<!\$)\$\((.*?)\)");
                // 変数リスト代入の変数定義
                foreach (var variableParam in targetRecord.VariableList)
                {
                    // A null value is treated as an empty string.
                    var conv = regex.Replace(variableParam.VariableValue?.ToString() ?? "", m =>
                    {
                        var text = m.Groups[1].Value;
                        // Only tokens that start with Now: produce text, so $(Now:HHmm) becomes
                        // the current hour and minute, while any other token, such as $(Other), is
                        // removed.
                        if (text != null && text.StartsWith("Now:"))
                        {
                            // An invalid format string makes ToString throw, and this branch has
                            // no catch, so the exception leaves Action.
                            return DateTime.Now.ToString(text.Substring(4));
                        }
                        return "";
                    });
                    // The assignment overwrites any variable of the same name. Entries run in list
                    // order, so the dictionary passed to GetVarExpansionString already holds the
                    // values set by earlier entries.
                    parameter.VariableParameters[variableParam.Name] = conv.GetVarExpansionString(parameter.VariableParameters);
                }
                return true;
            }
            else
            {
                // ダイアログ中で変数を使う可能性の為、UIスレッドで動作させる
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    return OsUtils.RepeatUntilSuccessful(() =>
                    {
                        // Any exception, including NotSupportedException for an unknown tab name,
                        // becomes false so that RepeatUntilSuccessful tries again.
                        try
                        {
                            switch (targetRecord.VariableTypeName)
                            {
                                case VariableRecord.TabClipBoard:
                                    // Only Get mode writes the clipboard text; any other mode
                                    // changes nothing and still counts as success.
                                    if (targetRecord.VarClipboard.Mode == VariableMode.Get)
                                    {
                                        parameter.VariableParameters[targetRecord.VarClipboard.Name] = Clipboard.GetText();
                                    }
                                    break;
                                case VariableRecord.TabScreenCapture:
                                    switch (targetRecord.CaptureTarget)
                                    {
                                        case Variables.CaptureTargets.Window:
                                            {
                                                // Captures whichever window is in front when the
                                                // step runs, not a window chosen by the record.
                                                var foregroundWindow = Window32.GetForeground();
                                                parameter.VariableParameters[targetRecord.VarCaptureTarget.Name] = Window32.GetWindowCapture(foregroundWindow);
                                            }
                                            break;
                                        case Variables.CaptureTargets.MainDisplay:
                                            parameter.VariableParameters[targetRecord.VarCaptureTarget.Name] = Monitor32.GetDisplayCapture();
                                            break;
                                        // Any other capture target stores nothing and still
                                        // returns true.
                                        default:
                                            break;
                                    }
                                    break;
                                default:
                                    // Reached for a null or unrecognized VariableTypeName.
                                    throw new NotSupportedException();
                            }
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }, 100);    // OpenClipboard() が、TextBoxの値を取得できないので回避コードが必要。
                });
            }

        }
    }
}
