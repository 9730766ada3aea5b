using System;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// A step type. Whether a plug-in needs a licence is read from an optional IsLicensedUserOnly property (absent means licence-only), so it is not declared here.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Stable and unique; saved in plan files.
        /// </summary>
        string UniqueName { get; }
        string Title { get; }
        ImageSource SmallIcon { get; }
        ImageSource Icon { get; }
        ImageSource LargeIcon { get; }
        PluginCategory Category { get; }
        PluginVersion Version { get; }
        PluginVersion SupportedMinimumVersion { get; }
        Type RecordType { get; }
        bool CanService { get; }

        /// <summary>
        /// False for a failure without a message; a failure with a message is thrown.
        /// </summary>
        bool Action(IOperateParameter parameter);

        /// <summary>
        /// The message shown for a failure; null falls back to the exception's message.
        /// </summary>
        string GetErrorMessage(Exception e);
    }

    /// <summary>
    /// A step that holds other steps.
    /// </summary>
    public interface IGroupPlugin : IPlugin
    {
        /// <summary>
        /// Runs before the children; the result replaces the parameter, and its CanNext false skips them.
        /// </summary>
        IOperateParameter PrepareAction(IOperateParameter parameter);

        /// <summary>
        /// Runs after the children: Reset plays the group again, Success leaves it, Failure takes the failure link.
        /// </summary>
        OperationResult CleanupAction(IOperateParameter parameter);
    }
}
