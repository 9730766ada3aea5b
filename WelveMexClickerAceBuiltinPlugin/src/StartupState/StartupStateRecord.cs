using System.Runtime.Serialization;
using WelveMex.ClickerAce.Interface.Builtin.Plugin;
using WelveMex.ClickerAce.Plugin;

namespace WelveMex.ClickerAce.Builtin.Plugin.StartupState
{
    [DataContract]
    public class StartupStateRecord : PluginRecordBase<StartupStatePlugin>, IStartupStateRecord
    {
        public StartupStateRecord(StartupStateTypes state, int runSpeed)
        {
            State = state;
            RunSpeed = runSpeed;
        }

        /// <summary>
        /// The setter is private, yet as a data member it is still restored on load.
        /// </summary>
        [DataMember]
        public StartupStateTypes State { get; private set; }

        [DataMember]
        public int RunSpeed { get; set; }

        /// <summary>
        /// RunMoveSpeed shows the mouse move speed; every other state shows the play speed.
        /// </summary>
        public override string FlowTitle => State == StartupStateTypes.RunMoveSpeed ? $"マウス移動速度 : {RunSpeed}" : $"再生速度 : {RunSpeed}";

        public override string ListTitle => FlowTitle;
    }
}
