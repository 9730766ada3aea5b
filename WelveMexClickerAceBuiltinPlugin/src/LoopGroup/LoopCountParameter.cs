/*
 * A variable parameter that refers to a variable rather than defining one, and carries a loop type
 * that is serialized only when it is not the default.
 */
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Plugin;
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup
{
  [DataContract]
  public class LoopCountParameter : VariableParameter
  {
    public override bool IsReference => true;
    public override bool IsDefinition => false;

    [DataMember(EmitDefaultValue = false)]
    public LoopTypes LoopType { get; set; }

    private LoopCountParameter() : base() { }
    public LoopCountParameter(int count) : base(count) { }
    public LoopCountParameter(string name) : base(name, null)
    { }
  }
}
