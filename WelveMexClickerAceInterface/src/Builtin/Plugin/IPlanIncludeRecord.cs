namespace WelveMex.ClickerAce.Interface.Builtin.Plugin
{
    /// <summary>
    /// Plan Exectable 및 Plan가 상속하는 인터페이스
    /// </summary>
    /// <remarks>Interface Builtin.Plugin
    /// => BuildinAction.PlanIncludeAction(ActionRecord)에 적용됨
    /// </remarks>
    public interface IPlanIncludeRecord
    {
        string PlanFilePath { get; set; }

        /// <summary>
        /// Both members are read-write, so every implementer needs setters for them.
        /// </summary>
        bool UseRelativePath { get; set; }
    }
}
