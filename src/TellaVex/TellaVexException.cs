/*
 * An exception that can carry an integer error code along with the usual message and inner
 * exception.
 */
namespace TellaVex
{
    using System;

    public class TellaVexException : Exception
    {
        // Fields
        private int codigoDeExcepcion;

        // Methods
        public TellaVexException()
        {
        }

        public TellaVexException(string message) : base(message)
        {
        }

        public TellaVexException(int code, string message) : base(message)
        {
            this.codigoDeExcepcion = code;
        }

        public TellaVexException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Returns the stored code, which stays 0 unless the constructor taking a code was used.
        /// </summary>
        public int getErrorCode()
        {
            return this.codigoDeExcepcion;
        }
    }
}
