using System;

namespace Veldelor.RtuTerminal.Comm
{
    /// <summary>
    /// An error raised in a filter, passed up the stack with the filter it came from.
    /// </summary>
    public class FilterException : Exception
    {
        public FilterException(string message, Exception innerException, Filter instance, bool receiving)
            : base(message, innerException)
        {
            Instance = instance;
            Receiving = receiving;
        }

        /// <summary>
        /// The filter the error came from.
        /// </summary>
        public Filter Instance { get; private set; }

        /// <summary>
        /// True when the error arose on the receive path, false on the send path.
        /// </summary>
        public bool Receiving { get; private set; }
    }
}
