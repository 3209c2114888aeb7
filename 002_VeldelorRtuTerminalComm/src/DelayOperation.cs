/*
 * Completes a fixed number of milliseconds after it runs: DoOperation arms a one-shot timer, and
 * the timer's callback clears the receive state on a thread-pool thread.
 */
namespace Veldelor.RtuTerminal.Comm {
    using System.Threading;
    public class DelayOperation : OperationFilter {
        public DelayOperation(int delay, string identifier) : base(identifier) {
            this.Delay = delay;
            mTOTimer = new Timer(new TimerCallback(Finished));
        }
        public DelayOperation(int delay) : this(delay, "TO") {
            this.Delay = delay;
        }
        private Timer mTOTimer;
        public int Delay { get; private set; }
        private void Finished(object obj) {
            this.ResetReceiveState(null);
        }

        protected override void DoOperation() {
            // A period of -1 makes the timer fire once, Delay milliseconds from now.
            this.mTOTimer.Change(this.Delay, -1);
        }

        public override void Tick() {
            this.ResetTimeout();
            base.Tick();
        }

        public override string ToString() {
            return string.Format("Delay {0}", this.Delay);
        }
    }
}
