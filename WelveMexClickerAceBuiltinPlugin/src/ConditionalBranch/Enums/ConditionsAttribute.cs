using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums
{
    /// <summary>
    /// The label a condition type is shown with.
    /// </summary>
    public class ConditionsAttribute : Attribute
    {
        public ConditionsAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
