namespace WelveMex.ClickerAce.Plugin.Operations
{
    /// <summary>
    /// A step of a plan, as plug-ins see it.
    /// </summary>
    public interface IOperateInfo
    {
        string FlowTitle { get; }
    }
}
