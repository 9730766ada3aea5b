using System;

namespace WelveMex.Common
{
    public class OsException : Exception
    {
        public OsException(string message) : base(message) { }
        public OsException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Thrown by the RepeatUntilSuccessful helpers when a loop runs InfinityLoopCount times.
    /// </summary>
    public class InfinityLoopException : Exception
    {
        public const int InfinityLoopCount = 100000;

        public InfinityLoopException() : base("無限ループを検出しました。") { }
    }
}
