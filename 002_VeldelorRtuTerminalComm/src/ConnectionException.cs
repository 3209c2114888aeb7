/*
 * Exception type that pairs a message with the exception that caused it.
 */
using System;

namespace Veldelor.RtuTerminal.Comm
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
