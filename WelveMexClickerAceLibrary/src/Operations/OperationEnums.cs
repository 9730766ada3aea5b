namespace WelveMex.ClickerAce.Library.Operations
{
    /// <summary>
    /// The kind of a link between two steps of the flow.
    /// </summary>
    public enum ConnectionType
    {
        Success,
        Failure,
        SuccessReverse,
        FailureReverse,
        SuccessGroup,
        Self,
    }

    /// <summary>
    /// The side of a step a link is drawn from or to.
    /// </summary>
    public enum ConnectorOrientation
    {
        None,
        Left,
        Top,
        Right,
        Bottom,
    }

    /// <summary>
    /// Where dragged steps go: into the target (InItem), before it or after it; Item before a place is found.
    /// </summary>
    public enum OperationTarget
    {
        Item,
        InItem,
        InBefore,
        InAfter,
    }
}
