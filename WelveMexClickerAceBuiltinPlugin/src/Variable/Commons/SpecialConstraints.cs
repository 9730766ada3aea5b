/*
 * Declares two capture targets and three special constraints. Each constraint carries a Japanese
 * label for date, time or date-time, plus a Now placeholder with its format.
 */
using WelveMex.ClickerAce.Builtin.Plugin.Variable.Attributes;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable.Commons
{
    /// <summary>
    /// キャプチャの対象
    /// </summary>
    public enum CaptureTargets
    {
        Window,
        MainDisplay
    }

    public enum SpecialConstraints
    {
        [SpecialConstraint("日付", "$(Now:yyyyMMdd)")]
        Date,
        [SpecialConstraint("時刻", "$(Now:HHmmss)")]
        Time,
        [SpecialConstraint("日時", "$(Now:yyyyMMddHHmmss)")]
        DateTime
    }
}
