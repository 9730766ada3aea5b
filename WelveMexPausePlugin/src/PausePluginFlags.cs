using System;

namespace WelveMex.PausePlugin {
    /// <summary>
    /// Values are single bits so several schedule options can be combined in one setting.
    /// </summary>
    [Flags]
    public enum PausePluginFlags {
        NONE = 0x00,　// なし（未使用）
        ENABLE_WEEK = 0x01, // 設定週
        ENABLE_MONTH = 0x02, // 設定月
        ENABLE_DAY = 0x04, // 設定日
        ALL_MONTH = 0x08, // 毎月
        ALL_HOWWEEK = 0x10, // 偶数奇数
        ALL_WEEK = 0x20, // 毎週
        ALL_DAY = 0x40, // 毎日
    }
}
