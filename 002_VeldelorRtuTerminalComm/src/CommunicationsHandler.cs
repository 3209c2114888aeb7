namespace Veldelor.RtuTerminal.Comm
{
    public partial class CommunicationsHandler
    {

        /// <summary>
        /// An object which should be used for locking all parts within the communication handler
        /// </summary>
        public object LockingObject
        {
            // Set once in the constructor and shared by the queue lists, the current operation
            // swap and the filter walks below.
            get;
            private set;
        }

    }
}
