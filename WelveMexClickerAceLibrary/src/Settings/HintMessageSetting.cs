/*
 * Holds two serializable true/false flags that decide whether certain hint messages are shown,
 * each stored through the base class's SetProperty.
 */
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Library.Settings
{
    [DataContract(Namespace = "")]
    public class HintMessageSetting : SettingBase
    {
        private bool _isDoNotShowRecordComment;
        private bool _isMultiOperationGroupDoubleClickComment;

        /// <summary>
        /// The private constructor keeps code outside this class from creating instances.
        /// </summary>
        private HintMessageSetting() { }

        /// <summary>
        /// With EmitDefaultValue false, a false flag is left out of serialized output and reads
        /// back as false when absent.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsDoNotShowRecordComment
        {
            get => _isDoNotShowRecordComment;
            set => SetProperty(ref _isDoNotShowRecordComment, value);
        }

        [DataMember(EmitDefaultValue = false)]
        public bool IsMultiOperationGroupDoubleClickComment
        {
            get => _isMultiOperationGroupDoubleClickComment;
            set => SetProperty(ref _isMultiOperationGroupDoubleClickComment, value);
        }
    }
}
