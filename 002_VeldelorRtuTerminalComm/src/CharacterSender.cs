/*
 * Holds back bytes sent before it runs, then splices a BufferFilter between itself and the filter
 * below it and passes later sends straight down. Bytes sent early are queued by BufferForSend;
 * DoOperation swaps both state functions and then flushes the queue. It ends only when Finish has
 * been called and the BufferFilter reports no bytes in transit, a check made on each receive and
 * in Finish itself.
 */
namespace Veldelor.RtuTerminal.Comm {
    using System.Collections.Generic;
    using System.Linq;
    using Veldelor.StateMachine;
    using Veldelor.Technology;
    public class CharacterSender : OperationFilter {
        public CharacterSender(string id) : base(id) {
            this.PassThroughReceive = true;
            this.PassThroughSend = false;
            this.mReflector = new BufferFilter();
            this.mBuffer = new Queue<byte>();
            // Until DoOperation runs, every send lands in mBuffer instead of going down.
            this.ResetSendState(this.BufferForSend);
        }

        private BufferFilter mReflector;
        private Queue<byte> mBuffer;
        private bool mFinish;

        protected override void DoOperation() {
            // The lower filter's upward link and this filter's downward link both now point to
            // mReflector, placing it between the two.
            this.DownwardsFilter.UpwardsFilter = this.mReflector;
            this.DownwardsFilter = this.mReflector;
            this.ResetReceiveState(this.CharacterReceive);
            this.ResetSendState(this.CharacterSend);
            this.PassThroughReceive = true;
            this.SendBuffer();
        }

        private void SendBuffer() {
            this.SendData(this.mBuffer.ToArray());
            this.mBuffer.Clear();
        }

        private FSM<IEnumerable<byte>>.StateFn BufferForSend(IEnumerable<byte> data) {
            foreach (byte b in data) {
                this.mBuffer.Enqueue(b);
            }
            return this.BufferForSend;
        }

        private FSM<IEnumerable<byte>>.StateFn CharacterSend(IEnumerable<byte> data) {
            this.SendDataDown(data);
            return this.CharacterSend;
        }

        private FSM<IEnumerable<byte>>.StateFn CharacterReceive(IEnumerable<byte> data) {
            if (this.TestFinish()) {
                return null;
            } else {
                return this.CharacterReceive;
            }
        }

        public void Finish() {
            this.mFinish = true;
            this.TestFinish();
        }

        /// <summary>
        /// Resetting the timeout on each tick keeps the wait for Finish from being bounded by it.
        /// </summary>
        public override void Tick() {
            this.ResetTimeout();
            base.Tick();
        }

        private bool TestFinish() {
            if (this.mFinish && this.mReflector.BytesInTransit == 0) {
                this.ResetReceiveState(null);
                return true;
            } else {
                return false;
            }
        }
        public override string ToString() {
            return string.Empty;
        }
    }
}
