using System.Windows.Media;
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Interface.Builtin.Plugin;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;

namespace WelveMex.ClickerAce.Builtin.Plugin.Unsupported
{
    /// <summary>
    /// Stands in for a plug-in a plan names but that is not installed; a plan holding it is not
    /// loaded, so it is never shown or played.
    /// </summary>
    public class UnsupportedPlugin : BuiltinPlugin<DefaultPluginRecord>, IUnsupportedPlugin
    {
        public override string Title => "非対応のプラグイン";

        public override ImageSource SmallIcon => null;

        public override ImageSource Icon => null;

        public override ImageSource LargeIcon => null;

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Others;

        public override PluginVersion Version { get; } = new PluginVersion(0, 0, 0);

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);

        public override bool Action(IOperateParameter parameter)
        {
            return false;
        }
    }
}
