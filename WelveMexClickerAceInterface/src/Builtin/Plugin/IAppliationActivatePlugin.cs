using WelveMex.ClickerAce.Plugin;
using WelveMex.WinApi;
using System;

namespace WelveMex.ClickerAce.Interface.Builtin.Plugin
{
    /// <summary>
    /// 애플리케이션 활성화 플러그인
    /// </summary>
    public interface IAppliationActivatePlugin : WelveMex.ClickerAce.Plugin.IPlugin
    {
        /// <summary>
        /// Window Handle -> gui:// or text://
        /// </summary>
        IPluginRecord WindowHandleToValue(HWND hWnd
            , TimeSpan? maxWaitTime = null);
    }
}
