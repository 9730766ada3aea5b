using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Builtin.Plugin.Sleep
{
    /// <summary>
    /// Wait step: the play waits the record's WaitTime, scaled by the run speed, before the step,
    /// so the step itself has nothing left to do.
    /// </summary>
    public class SleepPlugin : BuiltinPlugin<SleepRecord>, IAddablePlugin, IEditablePlugin
    {
        private ImageSource _smallIcon;
        private ImageSource _Icon;
        private ImageSource _largeIcon;

        public override string Title => "待機";

        /// <summary>
        /// Each icon is loaded on first access and reused after.
        /// </summary>
        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/Sleep/Assets/SleepIcon_x16.png")));

        public override ImageSource Icon =>
            _Icon ?? (_Icon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/Sleep/Assets/SleepIcon_x32.png")));

        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/Sleep/Assets/SleepIcon_x48.png")));

        public string EditControlName => "Builtin.SleepView";

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Control;

        /// <summary>
        /// The version is taken from the module rather than fixed here.
        /// </summary>
        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        /// <summary>
        /// This always succeeds and does nothing else; the delay comes from the record's WaitTime.
        /// </summary>
        public override bool Action(IOperateParameter parameter)
        {
            return true;
        }
    }
}
