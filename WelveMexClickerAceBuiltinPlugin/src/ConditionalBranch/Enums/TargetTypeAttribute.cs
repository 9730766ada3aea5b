/*
 * Attaches to a ConditionTypes value the data type its condition compares against.
 */
using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums
{
    public class TargetTypeAttribute : Attribute
    {
        public TargetTypeAttribute(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; private set; }
    }
}
