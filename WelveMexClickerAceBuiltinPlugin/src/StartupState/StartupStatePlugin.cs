using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Interface.Builtin.Plugin;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;

namespace WelveMex.ClickerAce.Builtin.Plugin.StartupState
{
    /// <summary>
    /// The group every new plan begins with; its records hold the plan's run speeds.
    /// </summary>
    public class StartupStatePlugin : BuiltinPlugin<StartupStateRecord>, IStartupStatePlugin
    {
        private ImageSource _smallIcon;
        private ImageSource _Icon;
        private ImageSource _largeIcon;

        public override string Title => "開始時の状態";

        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/StartupState/Assets/StartupStateIcon_x16.png")));

        public override ImageSource Icon =>
            _Icon ?? (_Icon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/StartupState/Assets/StartupStateIcon_x32.png")));

        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new BitmapImage(new Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/StartupState/Assets/StartupStateIcon_x48.png")));

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Builtin;

        public override PluginVersion Version { get; } = new PluginVersion(CAPluginUtils.GetModuleVersion());

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        /// <summary>
        /// The speeds at their normal values (PlanManager's defaults when a record is absent).
        /// </summary>
        public IStartupStateRecord[] CreateStartupState()
        {
            return new IStartupStateRecord[]
            {
                new StartupStateRecord(StartupStateTypes.RunSpeed, 0),
                new StartupStateRecord(StartupStateTypes.RunMoveSpeed, 9),
            };
        }

        /// <summary>
        /// The speeds are read by the play itself, so the records do nothing when played.
        /// </summary>
        public override bool Action(IOperateParameter parameter)
        {
            return true;
        }
    }
}
