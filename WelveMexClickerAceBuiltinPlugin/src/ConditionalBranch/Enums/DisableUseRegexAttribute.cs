/*
 * Marker on ConditionTypes values that makes the view model disable the regex option.
 */
using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums
{
    public class DisableUseRegexAttribute : Attribute
    {
    }
}
