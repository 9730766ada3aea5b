using System.Diagnostics;
using System.Linq;
using WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings;
using WelveMex.ClickerAce.Library.Commons;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Common;

namespace WelveMex.ClickerAce.Library
{
    /// <summary>
    /// Records the user's input: while recording, the recording plug-ins report each action and
    /// its record is added to the end of the active plan, as the editor adds a step there.
    /// </summary>
    public class RecordManager : SingletonModelBase<RecordManager>
    {
        private RecordManager()
        {
        }

        private bool _isRecording;

        public bool IsRecording
        {
            get => _isRecording;
            private set => SetProperty(ref _isRecording, value);
        }

        private IRecordingPlugin[] RecordingPlugins => PluginManager.Instance.Plugins.OfType<IRecordingPlugin>().ToArray();

        public void ToggleRecord()
        {
            if (IsRecording)
            {
                foreach (var plugin in RecordingPlugins)
                {
                    plugin.Stop();
                    plugin.RecordEvent = null;
                }

                IsRecording = false;
            }
            else
            {
                foreach (var plugin in RecordingPlugins)
                {
                    plugin.RecordEvent = RecordEvent;
                    plugin.Start();
                }

                IsRecording = true;
            }
        }

        /// <summary>
        /// An action on this program's own windows (such as the button that stops the recording)
        /// is left out when the plug-in asks so.
        /// </summary>
        private void RecordEvent(object sender, IRecordingEventArgs e)
        {
            if (e.ExceptMineProcess && e.RecordData.ProcessId == (uint)Process.GetCurrentProcess().Id)
            {
                return;
            }

            // Added as the editor adds a step at the end of the plan: into a step group of its own
            // after the last one, each one undo step.
            var plan = OsSingleton<PlanManagers>.Instance.ActivePlan;
            var last = plan?.Plan.Value.Route.LastChild;
            if (last == null)
            {
                plan?.AddOperate(e.RecordData);
            }
            else
            {
                plan.InsertAfterTitleGroup(last, e.RecordData);
            }
        }
    }
}
