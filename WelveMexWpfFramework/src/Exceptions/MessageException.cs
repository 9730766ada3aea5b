/*
 * Exception that carries a severity level and a flag asking for the application to exit. It has
 * three constructors that mirror the standard Exception ones, with the level required and the exit
 * flag defaulting to false.
 */
using System;

namespace WelveMex.Wpf.Framework.Exceptions
{
    public class MessageException : Exception
    {

        public MessageLevel Level { get; private set; }

        /// <summary>
        /// Unlike Level, this can still be changed after the exception is created.
        /// </summary>
        public bool RequireExit { get; set; }

        public MessageException(MessageLevel level, bool requireExit = false)
        {
            Level = level;
            RequireExit = requireExit;
        }

        public MessageException(MessageLevel level, string message, bool requireExit = false) : base(message)
        {
            Level = level;
            RequireExit = requireExit;
        }

        public MessageException(MessageLevel level, string message, System.Exception innerException, bool requireExit = false) : base(message, innerException)
        {
            Level = level;
            RequireExit = requireExit;
        }

        /// <summary>
        /// Declared in increasing severity, so the underlying values are 0, 1 and 2.
        /// </summary>
        public enum MessageLevel
        {
            Info,
            Warn,
            Error
        }
    }
}
