/*
 * Exception that carries an enum error type so a catcher can choose a message from it; the message
 * text is optional.
 */
using System;

namespace WelveMex.StartApplicationPlugin
{
    public class StartApplicationException : Exception
    {
        public StartApplicationException(Enum errorType) : base()
        {
            ErrorType = errorType;
        }

        public StartApplicationException(Enum errorType, string message) : base(message)
        {
            ErrorType = errorType;
        }

        public Enum ErrorType { get; private set; }
    }
}
