/*
 * Lists the comparison kinds for a conditional branch, each tagged with a Conditions label; from
 * GreaterThanOrEqual on, all carry DisableUseRegex.
 */
using System.Diagnostics.CodeAnalysis;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums
{
    /// <summary>
    /// Numbering starts at 1, so 0 matches no member; inserting one shifts all later numbers
    /// (RateMatch is 17).
    /// </summary>
    public enum ConditionTypes
    {
        [Conditions("と等しい")]
        Equal = 1,
        [Conditions("と等しくない")]
        NotEqual,
        [Conditions("で始まる")]
        StartsWith,
        [Conditions("で始まらない")]
        NotStartsWith,
        [Conditions("で終わる")]
        EndsWith,
        [Conditions("で終わらない")]
        NotEndsWith,
        [Conditions("を含む")]
        ContainsWith,
        [Conditions("を含まない")]
        NotContainsWith,
        /// <summary>
        /// These four ordering comparisons and every member below them carry DisableUseRegex.
        /// </summary>
        [Conditions("以上")]
        [DisableUseRegex]
        GreaterThanOrEqual,
        [Conditions("より大きい")]
        [DisableUseRegex]
        GreaterThan,
        [Conditions("以下")]
        [DisableUseRegex]
        LessThanOrEqual,
        [Conditions("より小さい")]
        [DisableUseRegex]
        LessThan,
        /// <summary>
        /// Match and NotMatch declare a bool TargetType; the three below declare Bitmap.
        /// </summary>
        [Conditions("YES")]
        [DisableUseRegex]
        [TargetType(typeof(bool))]
        Match,
        [Conditions("NO")]
        [DisableUseRegex]
        [TargetType(typeof(bool))]
        NotMatch,
        [Conditions("完全に一致する")]
        [DisableUseRegex]
        [TargetType(typeof(System.Drawing.Bitmap))]
        SameMatch,
        [Conditions("一致しない部分がある")]
        [DisableUseRegex]
        [TargetType(typeof(System.Drawing.Bitmap))]
        NotSameMatch,
        [Conditions("一致率を指定する")]
        [DisableUseRegex]
        [TargetType(typeof(System.Drawing.Bitmap))]
        RateMatch,
    }
}
