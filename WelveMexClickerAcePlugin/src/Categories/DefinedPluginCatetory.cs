namespace WelveMex.ClickerAce.Plugin.Categories
{
    /// <summary>
    /// The categories of the add-step dialog, in their order.
    /// </summary>
    public static class DefinedPluginCatetory
    {
        public static PluginCategory Builtin { get; } = new PluginCategory("基本", 100);
        public static PluginCategory Control { get; } = new PluginCategory("制御", 200);
        public static PluginCategory Behavior { get; } = new PluginCategory("動作", 300);
        public static PluginCategory Application { get; } = new PluginCategory("アプリケーション", 400);
        public static PluginCategory Converter { get; } = new PluginCategory("変換", 500);
        public static PluginCategory String { get; } = new PluginCategory("文字列", 600);
        public static PluginCategory PlanExecution { get; } = new PluginCategory("プラン実行", 700);
        public static PluginCategory System { get; } = new PluginCategory("システム", 800);
        public static PluginCategory Others { get; } = new PluginCategory("その他", 900);
    }
}
