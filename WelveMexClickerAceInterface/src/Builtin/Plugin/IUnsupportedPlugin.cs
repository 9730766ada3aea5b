using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Interface.Builtin.Plugin
{
    /// <summary>
    /// Stands in for a step whose plug-in is not installed; a plan that uses it is not loaded.
    /// </summary>
    public interface IUnsupportedPlugin : IPlugin
    {
    }
}
