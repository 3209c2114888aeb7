using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Veldelor.StateMachine;

namespace Veldelor.RtuTerminal.Comm
{
    /// <summary>
    /// Base of every atomic operation. An operation is spliced into the filter stack, started with
    /// Run, and is complete when its receive state machine reaches the null state; it is cancelled
    /// by Cancel or when no activity resets its timeout before it runs out.
    /// </summary>
    public abstract class OperationFilter : StateFilter
    {
        /// <summary>
        /// Default timeout of an operation, in seconds.
        /// </summary>
        public const int TIMEOUT_SECONDS = 30;

        private enum OperationState { Created, Running, Completed, Cancelled }

        private OperationState mState;
        private DateTime mDeadline;
        private bool mReceiving;
        private bool mCompletePending;

        protected OperationFilter(string identifier)
            : this(identifier, TIMEOUT_SECONDS * 1000)
        {
        }

        protected OperationFilter(string identifier, int timeoutMilliseconds)
        {
            Identifier = identifier;
            TimeoutMilliseconds = timeoutMilliseconds;
            ReceiveFsm.NullStateAchieved += new EventHandler(ReceiveFsm_NullStateAchieved);
        }

        /// <summary>
        /// When set, a carriage return is sent as CR LF.
        /// </summary>
        public static bool CrLf { get; set; }

        public string Identifier { get; private set; }

        /// <summary>
        /// Time without activity, in milliseconds, after which the operation is cancelled.
        /// </summary>
        public int TimeoutMilliseconds { get; private set; }

        /// <summary>
        /// Progress in percent, 0 to 100.
        /// </summary>
        public int Progress { get; protected set; }

        /// <summary>
        /// The filter below the operation when it was started.
        /// </summary>
        protected Filter OriginalFilter { get; private set; }

        public event EventHandler Initialized;
        public event EventHandler Completed;
        public event EventHandler<Technology.ValueEventArgs<OperationCancelledReason>> Cancelled;
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Starts the operation once it is linked into the stack.
        /// </summary>
        public void Run()
        {
            OriginalFilter = DownwardsFilter;
            Progress = 0;
            mState = OperationState.Running;
            ResetTimeout();
            EventHandler handler = Initialized;
            if (handler != null)
                handler(this, EventArgs.Empty);
            DoOperation();
        }

        protected abstract void DoOperation();

        /// <summary>
        /// Cancels a running or waiting operation and raises Cancelled once; a finished operation
        /// is left alone.
        /// </summary>
        public virtual void Cancel(OperationCancelledReason reason)
        {
            if (mState == OperationState.Completed || mState == OperationState.Cancelled)
                return;
            mState = OperationState.Cancelled;
            ResetReceiveState(null);
            EventHandler<Technology.ValueEventArgs<OperationCancelledReason>> handler = Cancelled;
            if (handler != null)
                handler(this, new Technology.ValueEventArgs<OperationCancelledReason>(reason));
        }

        /// <summary>
        /// Called periodically on the running operation: cancels it when the timeout has run out,
        /// otherwise passes the tick on to a child operation linked below it.
        /// </summary>
        public virtual void Tick()
        {
            if (mState != OperationState.Running)
                return;
            if (DateTime.Now > mDeadline)
            {
                Cancel(new OperationCancelledReason(CancelReason.TimeOut, ToString() + " timed out"));
                return;
            }
            OperationFilter child = DownwardsFilter as OperationFilter;
            if (child != null)
                child.Tick();
        }

        /// <summary>
        /// Restarts the timeout countdown.
        /// </summary>
        protected void ResetTimeout()
        {
            mDeadline = DateTime.Now.AddMilliseconds(TimeoutMilliseconds);
        }

        /// <summary>
        /// When received data completes the operation, the data is passed up before Completed is
        /// raised, as completion takes the operation out of the stack.
        /// </summary>
        public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
        {
            mReceiving = true;
            IEnumerable<byte> retData;
            try
            {
                retData = base.HandleReceive(data);
            }
            finally
            {
                mReceiving = false;
            }
            if (mCompletePending)
            {
                mCompletePending = false;
                if (retData != null)
                    ReceiveDataUp(retData.ToArray());
                OnCompleted();
                return null;
            }
            return retData;
        }

        protected void OnProgressChanged(long total, long current)
        {
            Progress = total <= 0 ? 0 : (int)Math.Max(0, Math.Min(100, current * 100 / total));
            ProgressChangedEventHandler handler = ProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(Progress, null));
        }

        protected void SendCR()
        {
            SendDataDown(GetEncodedBytes(CrLf ? "\r\n" : "\r"));
        }

        /// <summary>
        /// Goes nowhere, does nothing: keeps the operation busy while a child does the work.
        /// </summary>
        protected FSM<IEnumerable<byte>>.StateFn GNDN(IEnumerable<byte> data)
        {
            return GNDN;
        }

        /// <summary>
        /// Properties that define the operation may not change once it runs.
        /// </summary>
        protected void TestChangeProperty()
        {
            if (mState == OperationState.Running)
                throw new InvalidOperationException("The operation is running.");
        }

        private void ReceiveFsm_NullStateAchieved(object sender, EventArgs e)
        {
            if (mState != OperationState.Running)
                return;
            mState = OperationState.Completed;
            Progress = 100;
            if (mReceiving)
                mCompletePending = true;
            else
                OnCompleted();
        }

        private void OnCompleted()
        {
            EventHandler handler = Completed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
