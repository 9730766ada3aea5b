using System;
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Plugin
{
    public interface IVariableParameter
    {
        string Name { get; }

        /// <summary>
        /// Null for a text variable.
        /// </summary>
        Type ValueType { get; }

        /// <summary>
        /// True for a literal held in Value rather than a variable.
        /// </summary>
        bool IsConst { get; }
    }

    /// <summary>
    /// A variable that a step reads or writes, saved with its record.
    /// </summary>
    [DataContract]
    public class VariableParameter : IVariableParameter
    {
        protected VariableParameter()
        {
        }

        public VariableParameter(string name) : this(name, null)
        {
        }

        public VariableParameter(string name, Type valueType)
        {
            Name = name;
            ValueType = valueType;
        }

        /// <summary>
        /// A literal value instead of a variable.
        /// </summary>
        public VariableParameter(object constValue)
        {
            Value = constValue;
            IsConst = true;
        }

        [DataMember]
        public string Name { get; set; }

        public Type ValueType { get; protected set; }

        [DataMember(EmitDefaultValue = false)]
        private string ValueTypeName
        {
            get => ValueType?.AssemblyQualifiedName;
            set => ValueType = value == null ? null : Type.GetType(value);
        }

        [DataMember(EmitDefaultValue = false)]
        public object Value { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsConst { get; private set; }

        public virtual bool IsReference => false;

        public virtual bool IsDefinition => false;

        public override string ToString() => Name;
    }
}
