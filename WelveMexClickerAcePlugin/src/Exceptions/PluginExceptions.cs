using System;

namespace WelveMex.ClickerAce.Plugin.Exceptions
{
    /// <summary>
    /// The step was cancelled.
    /// </summary>
    public class OperateBreakException : Exception
    {
        public OperateBreakException() : base("処理が中断されました。")
        {
        }
    }

    /// <summary>
    /// A licence-only step was played without an enabled licence.
    /// </summary>
    public class RequireLicensePluginException : Exception
    {
        public RequireLicensePluginException(IPlugin plugin) : base($"「{plugin?.Title}」の実行にはライセンスが必要です。")
        {
            Plugin = plugin;
        }

        public IPlugin Plugin { get; }
    }
}
