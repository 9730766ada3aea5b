using System;

namespace WelveMex.ClickerAce.Library.Exceptions
{
    public class CAceException : Exception
    {
        public CAceException() : base() { }
        public CAceException(string message) : base(message) { }
        public CAceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
