using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Interface.Builtin.Plugin
{
    /// <summary>
    /// 시작상태 플러그인 인터페이스
    /// </summary>
    public interface IStartupStatePlugin : IPlugin
    {
        /// <summary>
        /// Each returned record exposes its kind through its State property.
        /// </summary>
        IStartupStateRecord[] CreateStartupState();
    }
}
