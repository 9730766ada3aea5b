using System;

namespace WelveMex.ClickerAce.Plugin.Interfaces
{
    /// <summary>
    /// A step the user can add; EditControlName is the name its editor is registered under.
    /// </summary>
    public interface IAddablePlugin : IPlugin
    {
        string EditControlName { get; }
    }

    /// <summary>
    /// A step the user can edit; EditControlName is the name its editor is registered under.
    /// </summary>
    public interface IEditablePlugin : IPlugin
    {
        string EditControlName { get; }
    }

    /// <summary>
    /// A step that cannot run in a Windows service plan.
    /// </summary>
    public interface IDisableServicePlugin : IPlugin
    {
    }

    /// <summary>
    /// A record whose IVariableParameter properties name the variables it uses.
    /// </summary>
    public interface IVariableParameterPluginRecord : IPluginRecord
    {
    }

    /// <summary>
    /// A record with a wait before the step, scaled by the run speed.
    /// </summary>
    public interface IWaitablePluginRecord : IPluginRecord
    {
        TimeSpan WaitTime { get; set; }
    }

    /// <summary>
    /// A record with a mouse-move wait, scaled by the mouse run speed.
    /// </summary>
    public interface IMouseMovePluginRecord : IPluginRecord
    {
        TimeSpan MoveWaitTime { get; }
    }

    /// <summary>
    /// A record that names the step to go to when it fails.
    /// </summary>
    public interface IFailurePluginRecord : IPluginRecord
    {
        Operations.IOperateInfo FailureTo { get; set; }
    }
}
