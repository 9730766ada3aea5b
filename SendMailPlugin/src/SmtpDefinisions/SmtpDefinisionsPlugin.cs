using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace SendMailPlugin.SmtpDefinisions
{
    /// <summary>
    /// SMTPサーバの設定を変数に格納し、メール送信で使えるようにするプラグイン。
    /// </summary>
    public class SmtpDefinisionsPlugin : PluginBase<SmtpDefinisionsPluginRecord>, IAddablePlugin, IEditablePlugin
    {
        public override string Title => "メールサーバ設定";

        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        private ImageSource _smallIcon;
        /// <summary>
        /// The pack URI uses this plugin's assembly name, so the icon is read from its own
        /// resources. Each icon is built once and then reused.
        /// </summary>
        public override ImageSource SmallIcon
            => this._smallIcon ?? (this._smallIcon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/SmtpDefinisionsIcon_x16.png")));

        private ImageSource _icon;
        public override ImageSource Icon
            => this._icon ?? (this._icon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/SmtpDefinisionsIcon_x32.png")));

        private ImageSource _largeIcon;
        public override ImageSource LargeIcon
            => this._largeIcon ?? (this._largeIcon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/SmtpDefinisionsIcon_x48.png")));

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Others;

        /// <summary>
        /// This is the full type name of the edit view, so renaming or moving the view class
        /// changes it.
        /// </summary>
        public string EditControlName => typeof(Views.SmtpDefinisionsView).FullName;

        public override bool Action(IOperateParameter parameter)
        {
            // A record of another type reports false. Otherwise the whole record is stored under
            // its variable name, replacing any value already stored there.
            if (!(parameter.Record is SmtpDefinisionsPluginRecord rec))
                return false;
            // 変数に格納し、メール送信から参照させる
            parameter.VariableParameters[rec.SmtpSettings.Name] = rec;
            return true;
        }
    }
}
