using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable.Attributes
{
    /// <summary>
    /// The label and the placeholder text of a special value a variable can be given.
    /// </summary>
    public class SpecialConstraintAttribute : Attribute
    {
        public SpecialConstraintAttribute(string label, string placeholder)
        {
            Label = label;
            Placeholder = placeholder;
        }

        public string Label { get; private set; }

        public string Placeholder { get; private set; }
    }
}
