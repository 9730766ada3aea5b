/*
 * Holds the saved settings of one variable step. VariableTypeName picks which of the three tab
 * constants VariablePlugin.Action follows, and only that tab's properties are read there.
 * Properties marked EmitDefaultValue = false are left out of the serialized data when they are
 * null or default.
 */
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Variables = WelveMex.ClickerAce.Builtin.Plugin.Variable.Commons;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable
{
    [DataContract]
    public class VariableRecord : PluginRecordBase<VariablePlugin>, 
        IVariableParameterPluginRecord
    {
        /// <summary>
        /// Action compares these strings with VariableTypeName, so changing one breaks records
        /// already saved with the old value.
        /// </summary>
        public const String TabVariable = "VariableList";
        public const String TabClipBoard = "ClipBoard";
        public const String TabScreenCapture = "ScreenCapture";

        [DataMember(EmitDefaultValue = false)]
        public String VariableTypeName { get; set; }

        /// <summary>
        /// 変数操作用プロパティ格納
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public VariableParameter VarClipboard { get; set; }

        /// <summary>
        /// 変数操作用プロパティ格納
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<VariableParameter> VariableList { get; set; }

        /// <summary>
        /// 変数操作用プロパティ格納
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public WelveMex.ClickerAce.Plugin.VariableParameter VarCaptureTarget { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Variables.CaptureTargets CaptureTarget { get; set; }
        
    }
}
