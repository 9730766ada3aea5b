using System;
using System.Runtime.Serialization;

namespace WelveMex.ClickerAce.Library.Settings
{
    [DataContract(Namespace = "")]
    public class ClickerAceSetting : SettingBase
    {
        private Version _executingMaxVersion;
        private (double left, double right) _splitterSizes = (2, 1.5);

        private ClickerAceSetting() { }

        /// <summary>
        /// The highest version of the program run so far; null before the first run.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Version ExecutingMaxVersion
        {
            get => _executingMaxVersion;
            set => SetProperty(ref _executingMaxVersion, value);
        }

        /// <summary>
        /// The star widths of the flow and list panels of a plan.
        /// </summary>
        [DataMember]
        public (double left, double right) SplitterSizes
        {
            get => _splitterSizes;
            set => SetProperty(ref _splitterSizes, value);
        }
    }
}
