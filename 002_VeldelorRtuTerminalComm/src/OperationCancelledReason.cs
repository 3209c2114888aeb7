/*
 * Describes why an operation was cancelled as a reason code, a message and an optional inner
 * reason, forming a chain when one operation cancels because another did.
 */
namespace Veldelor.RtuTerminal.Comm {
    public class OperationCancelledReason {
        public const string DEPENDANT_OPERATION_CANCELLED = "A dependant operation has cancelled";

        public OperationCancelledReason(CancelReason reason, string information)
            : this(reason, information, null) {
        }

        public OperationCancelledReason(CancelReason reason, string information, OperationCancelledReason innerReason) {
            this.Reason = reason;
            this.Information = information;
            this.InnerReason = innerReason;
        }

        /// <summary>
        /// Wraps a child's reason under DependantOperationCancelled with a fixed message.
        /// </summary>
        public OperationCancelledReason(OperationCancelledReason innerReason) :
            this(CancelReason.DependantOperationCancelled, DEPENDANT_OPERATION_CANCELLED, innerReason) {
        }

        public OperationCancelledReason InnerReason { get; set; }
        public CancelReason Reason { get; set; }
        public string Information { get; set; }
    }
}
