/*
 * Turns a saved plan-include record into an ExecutePlanData request and publishes it through the
 * Prism event aggregator, leaving the run of the other plan to whatever subscribes to that event.
 * The calling plan's own path is read by reflection, so the runtime parameter type must expose a
 * readable PlanFilePath property. When the record continues on failure and names a result
 * variable, a callback writes the boolean outcome into the shared variable map. Icons are built on
 * first use and cached.
 */
using System.Windows.Media;
using WelveMex.ClickerAce.Builtin.Plugin.Commons;
using WelveMex.ClickerAce.Interface.Events;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using Prism.Events;

namespace WelveMex.ClickerAce.Builtin.Plugin.PlanInclude
{
    public class PlanIncludePlugin : BuiltinPlugin<PlanIncludeRecord>, IAddablePlugin, IEditablePlugin
    {
        private ImageSource _smallIcon;
        private ImageSource _Icon;
        private ImageSource _largeIcon;

        public override string Title => "外部プラン実行";
        /// <summary>
        /// Created once on first access from the assembly's pack resource and reused afterwards;
        /// the two larger icons follow the same pattern.
        /// </summary>
        public override ImageSource SmallIcon =>
            _smallIcon ?? (_smallIcon = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/PlanInclude/Assets/PlanIncludeIcon_x16.png")));

        public override ImageSource Icon =>
            _Icon ?? (_Icon = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/PlanInclude/Assets/PlanIncludeIcon_x32.png")));

        public override ImageSource LargeIcon =>
            _largeIcon ?? (_largeIcon = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri("pack://application:,,,/ClickerAce.Builtin.Plugin;component/PlanInclude/Assets/PlanIncludeIcon_x48.png")));

        public string EditControlName => "Builtin.PlanIncludeView";

        public override bool Action(IOperateParameter parameter)
        {
            var rec = parameter.Record as PlanIncludeRecord;
            // A record of another type cannot be run by this plugin, so the step reports failure.
            if (rec == null)
                return false;

            var data = new ExecutePlanData(rec.PlanFilePath,
                parameter.GetType().GetProperty("PlanFilePath").GetValue(parameter) as string,
                rec.UseRelativePath,
                parameter.CancelToken,
                rec.IsFailEvenContinue,
                parameter.VariableParameters,
                null);
            // With continue-on-failure set, PlanExecuteResult must not be null; the edit dialog's
            // Apply always creates it in that case.
            if (rec.IsFailEvenContinue && !string.IsNullOrEmpty(rec.PlanExecuteResult.Name))
            {
                data.SetResultAction = b =>
                {
                    parameter.VariableParameters[
                        rec.PlanExecuteResult.Name] = b;
                };
            }

            parameter.EventAggregator.GetEvent<PubSubEvent<ExecutePlanData>>().Publish(data);
            // True means only that the request was published, not that the included plan
            // succeeded.
            return true;
        }

        public override PluginCategory Category { get; } = DefinedPluginCatetory.PlanExecution;

        public override PluginVersion Version { get; } =
            new PluginVersion(CAPluginUtils.GetModuleVersion());

        public override PluginVersion SupportedMinimumVersion { get; } = new PluginVersion(0, 0, 0);
    }
}
