/*
 * Describes the builtin variable parameter: a named variable with a mode and an optional value,
 * stored by data contract, that counts as a definition only in Get mode.
 */
using WelveMex.ClickerAce.Plugin;
using System;
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable
{
    [DataContract]
    public class VariableParameter : WelveMex.ClickerAce.Plugin.VariableParameter
    {
        public override Boolean IsReference => false;

        public override Boolean IsDefinition => Mode == VariableMode.Get;

        [DataMember]
        public VariableMode Mode { get; set; }

        /// <summary>
        /// Left out of the serialized data when it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Object VariableValue { get; set; }

        public VariableParameter(VariableMode mode, String name)
            : base(name, null)
        {
            Mode = mode;
            ValueType = null;
        }

        public VariableParameter(VariableMode mode, String name, Object value)
            : this(mode, name)
        {
            Mode = mode;
            VariableValue = value;
        }
    }
}
