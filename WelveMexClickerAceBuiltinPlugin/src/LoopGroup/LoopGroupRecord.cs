/*
 * Serializable settings for a loop group: the loop kind, a loop count parameter, a wait time, and
 * file, row and directory sources with their variables. Path members carry attributes for
 * relative-path handling. Two obsolete members take values from older saved data and forward them
 * into VarLoopCount. They always read back as their default, so with EmitDefaultValue false they
 * are not written out again.
 */
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Interface.Markups;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using System;
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup
{
  [DataContract]
  [UseRelativePathRecord]
  public class LoopGroupRecord : GroupPluginRecordBase<LoopGroupPlugin>, IWaitablePluginRecord, IVariableParameterPluginRecord
  {
    private LoopGroupTypes _loopGroupType;

    public override GroupType Type => GroupType.Loop;

    [DataMember(EmitDefaultValue = false)]
    public LoopGroupTypes LoopGroupType
    {
      get => _loopGroupType;
      // Unlike the auto-properties below, writes go through the base SetProperty helper.
      set => SetProperty(ref _loopGroupType, value);
    }

    [DataMember(EmitDefaultValue = false)]
    public VariableParameter GetLoopCountVariable { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public TimeSpan WaitTime { get; set; }

    [DataMember(EmitDefaultValue = false)]
    [RelativePath]
    public string FilePath { get; set; }

    [DataMember(EmitDefaultValue = false)]
    [UseRelativePath]
    public bool UseRelativePath { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public int FileEncodingCodePage { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public bool IsIgnoreEmptyLine { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public VariableParameter RowDataVariable { get; set; }

    [DataMember(EmitDefaultValue = false)]
    [RelativePath]
    public string DirectoryPath { get; set; }

    [DataMember(EmitDefaultValue = false)]
    public VariableParameter DirectoryDataVariable { get; set; }

    [DataMember(EmitDefaultValue = false)]
    [Obsolete]
    public int LoopCount { get => 0; set => VarLoopCount.Value = value; }

    [DataMember(EmitDefaultValue = false)]
    [Obsolete]
    public bool IsUnlimited { get => false; set => VarLoopCount.LoopType = (value ? LoopTypes.Unlimited : LoopTypes.Constants); }

    /// <summary>
    /// New records start with a count of 5.
    /// </summary>
    [DataMember]
    public LoopCountParameter VarLoopCount { get; set; } = new LoopCountParameter(5);

    /// <summary>
    /// The serializer runs no initializer; the default is set before the saved members are read.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context) => VarLoopCount = new LoopCountParameter(5);
  }
}
