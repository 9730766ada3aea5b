using System;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Plugin
{
    public abstract class PluginBase<TRecord> : IPlugin where TRecord : IPluginRecord
    {
        /// <summary>
        /// The full type name, since several plug-ins name their class Plugin.
        /// </summary>
        public virtual string UniqueName => GetType().FullName;
        public abstract string Title { get; }
        public abstract ImageSource SmallIcon { get; }
        public abstract ImageSource Icon { get; }
        public abstract ImageSource LargeIcon { get; }
        public abstract PluginCategory Category { get; }
        public abstract PluginVersion Version { get; }
        public abstract PluginVersion SupportedMinimumVersion { get; }
        public virtual Type RecordType => typeof(TRecord);
        public virtual bool CanService => false;

        public abstract bool Action(IOperateParameter parameter);

        public virtual string GetErrorMessage(Exception e) => null;
    }

    public abstract class GroupPluginBase<TRecord> : PluginBase<TRecord>, IGroupPlugin where TRecord : IGroupPluginRecord
    {
        public virtual IOperateParameter PrepareAction(IOperateParameter parameter) => parameter;

        public virtual OperationResult CleanupAction(IOperateParameter parameter) => OperationResult.Success;
    }
}
