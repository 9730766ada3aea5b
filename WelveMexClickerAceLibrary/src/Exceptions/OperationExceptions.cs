using System;
using WelveMex.ClickerAce.Library.Operations;

namespace WelveMex.ClickerAce.Library.Exceptions
{
    /// <summary>
    /// A step failed and the play goes on at its failure link.
    /// </summary>
    public class OperationFailureException : CAceException
    {
        public OperationFailureException(OperateInfo failureTo)
        {
            FailureTo = failureTo;
        }

        public OperateInfo FailureTo { get; }
    }

    /// <summary>
    /// A step that cannot run in a Windows service plan.
    /// </summary>
    public class NotSupportedServiceException : CAceException
    {
        public NotSupportedServiceException() : base("サービスでは実行できない操作です。") { }
    }

    /// <summary>
    /// A plan uses a plug-in that is not installed.
    /// </summary>
    public class UnsupportedPluginException : CAceException
    {
        public UnsupportedPluginException(string message) : base(message) { }
    }

    /// <summary>
    /// Marks the step and its groups failed with the inner exception, yet the play goes on.
    /// </summary>
    public class OperationContinueException : CAceException
    {
        public OperationContinueException(Exception innerException) : base(innerException?.Message, innerException) { }
    }
}
