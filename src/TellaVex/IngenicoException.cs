/*
 * Defines an exception type that can carry an integer error code alongside the usual message and
 * inner exception.
 */
namespace TellaVex
{
    using System;
    public class IngenicoException : Exception
    {
        private int errorCode;
 
        public IngenicoException()
        {

        }

        public IngenicoException(string message) : base(message)
        {
        }

        public IngenicoException(int code, string message) : base(message)
        {
            errorCode = code;
        }

        public IngenicoException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Returns zero unless the object was built with the (int, string) constructor, the only
        /// one that sets the code.
        /// </summary>
        public int getErrorCode()
        {
            return errorCode;
        }

    }
}
