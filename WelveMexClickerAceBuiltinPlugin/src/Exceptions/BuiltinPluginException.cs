/*
 * Carries an integer error code alongside the usual exception message and inner exception; every
 * constructor requires the code and stores it in ErrorCode, which only these constructors can set.
 */
using System;

namespace WelveMex.ClickerAce.Builtin.Plugin.Exceptions
{
    public class BuiltinPluginException : Exception
    {
        public int ErrorCode { get ; private set ; }

        public BuiltinPluginException(int errorCode)
        {
            ErrorCode = errorCode;
        }

        public BuiltinPluginException(int errorCode, string message )
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Passing null as the message makes the base class supply its default message while still
        /// chaining the inner exception.
        /// </summary>
        public BuiltinPluginException(int errorCode, Exception innerException)
            : base( null , innerException)
        {
            ErrorCode = errorCode;
        }


        public BuiltinPluginException(int errorCode, string message, Exception innerException)
            : base( message, innerException  ) {
            ErrorCode = errorCode;
        }
    }
}
