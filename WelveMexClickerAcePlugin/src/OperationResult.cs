namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// How a step or group ended. The aliases share their value: a group only tells Success, Failure, Cancel, Error and Reset apart.
    /// </summary>
    public enum OperationResult
    {
        Success = 0,
        Next = Success,
        NextStep = Success,
        OK = Success,
        Failure,
        Cancel,
        Error,
        Break = Error,
        /// <summary>
        /// Plays the group again.
        /// </summary>
        Reset,
        GotoReport = Reset,
        RETRY = Reset,
    }

    /// <summary>
    /// The kind of a group; the names are saved in plan files.
    /// </summary>
    public enum GroupType
    {
        Normal,
        Route,
        Both,
        Conditional,
        Sequential,
        BranchCondition,
        FinResult,
        GotoTimes,
        Loop,
        Option,
        Select,
        CyclicGroup,
    }
}
