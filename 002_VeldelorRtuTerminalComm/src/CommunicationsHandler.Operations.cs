using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Xml;

using System.Xml.Serialization;

namespace Veldelor.RtuTerminal.Comm
{
    /// <summary>
    /// Class for handling Atomic operations via
    /// Filters. The data which arrives via the filters
    /// are handled as Atomic Operations. 
    /// </summary>
    [System.Runtime.Remoting.Contexts.Synchronization(Locked = true)]
    public partial class CommunicationsHandler : IXmlSerializable
    {
        EventHandler mCurrentOperationComplete;
        System.ComponentModel.ProgressChangedEventHandler mCurrentOperationProgressChanged;
        EventHandler<Technology.ValueEventArgs<OperationCancelledReason>> mOperationCancelled;
        List<OperationFilter> mOperations;
        List<OperationFilter> mPerformOperations;

        Timer mOpTimer;

        Filter mDefaultUpwardsFilter;

        /// <summary>
        /// Default upwards filter which is put as the upwards filter when the 
        /// current is complete
        /// </summary>
        public Filter DefaultUpwardsFilter
        {
            get { return mDefaultUpwardsFilter; }
            set
            {
                if (CurrentOperation == null)
                {
                    TopFilter.UpwardsFilter = value;
                }

                mDefaultUpwardsFilter = value;
            }
        }

        Filter mTopFilter;

        /// <summary>
        /// Top filter, the filter to attach all filters to
        /// </summary>
        public Filter TopFilter
        {
            get { return mTopFilter; }
            private set { mTopFilter = value; }
        }


        bool mAutomaticRunOperations;

        /// <summary>
        /// An operation which is currently running
        /// </summary>
        public OperationFilter CurrentOperation { get; private set; }

        /// <summary>
        /// Amount of progress in Ops
        /// </summary>
        public int Progress
        {
            get
            {
                // Read once so the sum and the count below use the same snapshot of the queue.
                var operations = this.Operations;

                int totalProgress = 0;

                foreach (OperationFilter op in operations)
                {
                    totalProgress += op.Progress;
                }

                // An empty queue reports 0 rather than dividing by zero.
                if (!operations.Any())
                {
                    return 0;
                }

                // Integer average, so three operations at 100, 50 and 0 give 50.
                return totalProgress / operations.Count();
            }
        }

        public CommunicationsHandler()
        {
            TopFilter = new Filter();

            mOperations = new List<OperationFilter>();
            mCurrentOperationComplete = new EventHandler(CurrentOperation_Completed);
            mOperationCancelled = new EventHandler<Technology.ValueEventArgs<OperationCancelledReason>>(CurrentOperation_Cancelled);
            mCurrentOperationProgressChanged = new System.ComponentModel.ProgressChangedEventHandler(CurrentOperation_ProgressChanged);
            mPerformOperations = new List<OperationFilter>();

            // Every 500 ms the running operation gets a Tick; the timer runs for the life of the
            // handler even when idle.
            mOpTimer = new System.Timers.Timer(500);
            mOpTimer.Elapsed += new ElapsedEventHandler(mOpTimer_Elapsed);
            mOpTimer.Start();

            LockingObject = new Object();           
        }

        private void mOpTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Read once, so an operation that completes on another thread meanwhile is not lost
            // between the check and the Tick.
            var operation = CurrentOperation;
            if (operation != null)
            {
                operation.Tick();
            }
        }

        /// <summary>
        /// Should operation be run automatically after it's enqueued.
        /// When true, changing to true effectively calls DoOperations,
        /// causing all queued operations to run.
        /// </summary>
        public bool AutomaticallyRunOperations
        {
            get { return mAutomaticRunOperations; }
            set
            {
                // Setting true starts every queued operation at once; setting false only stops
                // later enqueues from starting them.
                mAutomaticRunOperations = value;

                if (AutomaticallyRunOperations)
                {
                    DoOperations();
                }
            }
        }

        /// <summary>
        /// All queued operations
        /// </summary>
        public IEnumerable<OperationFilter> Operations
        {
            get
            {
                OperationFilter[] allOps; 

                // With no running operation the pending list itself is returned, not a copy, so it
                // can change under an enumerating caller.
                if (CurrentOperation != null)
                {
                    lock (LockingObject)
                    {
                        // Order is running operation, then operations already moved to run, then
                        // those still waiting; Union also drops duplicates.
                        allOps =
                            (new OperationFilter[] { CurrentOperation })
                            .Union(mPerformOperations)
                            .Union(mOperations)
                            .ToArray();
                    }
                    return allOps;
                }

                return mOperations.AsEnumerable();
            }
        }

        /// <summary>
        /// Enqueue an Atomic operation
        /// </summary>
        /// <param name="op">Operation to enqueue</param>
        public void EnqueueOperation(OperationFilter op)
        {
            EnqueueAndRunOperation(op, AutomaticallyRunOperations);
        }

        /// <summary>
        /// Enqueue a batch of operations
        /// </summary>
        /// <param name="operations">Enumeration with operations in enqueue order</param>
        public void EnqueueOperations(IEnumerable<OperationFilter> operations)
        {
            if (operations != null)
            {
                foreach (OperationFilter op in operations)
                {
                    // Each operation is only queued here, so a batch starts once after all of it
                    // is in place.
                    EnqueueAndRunOperation(op, false);
                }
            }

            if (AutomaticallyRunOperations)
            {
                DoOperations();
            }
        }

        /// <summary>
        /// all operations will be put in the queue and this class will subscribe to all their
        /// events
        /// </summary>
        /// <param name="op"></param>
        /// <param name="execute"></param>
        private void EnqueueAndRunOperation(OperationFilter op, bool execute)
        {
            if (op != null)
            {
                // These handlers are removed again in CompleteOperation, so an operation raises
                // events to this handler only while it is queued or running.
                op.Cancelled += mOperationCancelled;

                op.Completed += mCurrentOperationComplete;

                op.ProgressChanged += mCurrentOperationProgressChanged;

                lock (LockingObject)
                {
                    mOperations.Add(op);
                }

                OnOperationEnqueued(op);
            }
            else
            {
                // The null check comes before anything is added, so a null leaves the queue
                // unchanged.
                throw new ArgumentNullException("op", "The enqueued atomic operation may not be null.");
            }

            if (execute)
            {
                DoOperations();
            }
        }

        protected void OnOperationEnqueued(OperationFilter operation)
        {
            if (OperationEnqueued != null)
            {
                OperationEnqueued(this, new Technology.ValueEventArgs<OperationFilter>(operation));
            }
        }

        /// <summary>
        /// Event that is raised when an operation is put on the queue
        /// </summary>
        public event EventHandler<Technology.ValueEventArgs<OperationFilter>> OperationEnqueued;

        protected void OnOperationComplete(OperationFilter operation)
        {
            // Progress is raised first so listeners see the final state before the completion
            // event.
            OnProgressChanged(operation);

            if (OperationComplete != null)
            {
                OperationComplete(this, new Technology.ValueEventArgs<OperationFilter>(operation));
            }
        }

        /// <summary>
        /// Event that is raised when an operation has been completed
        /// </summary>
        public event EventHandler<Technology.ValueEventArgs<OperationFilter>> OperationComplete;

        protected void OnOperationCancelled(OperationFilter operation)
        {
            OnProgressChanged(operation);

            if (OperationCancelled != null)
            {
                OperationCancelled(this, new Technology.ValueEventArgs<OperationFilter>(operation));
            }
        }

        /// <summary>
        /// Event that is raised when an opreation is cancelled
        /// </summary>
        public event EventHandler<Technology.ValueEventArgs<OperationFilter>> OperationCancelled;

        /// <summary>
        /// Run all enqueued operations.
        /// </summary>
        public void DoOperations()
        {
            // Moves every waiting operation to the run list in order; the count is read under the
            // lock, as another thread may empty the list meanwhile.
            lock (LockingObject)
            {
                while (mOperations.Count > 0)
                {
                    OperationFilter opFilter = mOperations.ElementAt(0);

                    mPerformOperations.Add(opFilter);

                    mOperations.RemoveAt(0);
                }
            }

            // Starts only if nothing is running; otherwise the moved operations run as the current
            // one finishes.
            DoFirstOperation();
        }

        private bool DoFirstOperation()
        {
            lock (LockingObject)
            {
                // Checked under the lock, so two threads never both start an operation.
                if (CurrentOperation != null || mPerformOperations.Count == 0)
                {
                    return false;
                }

                CurrentOperation = mPerformOperations[0];

                mPerformOperations.RemoveAt(0);

                // The operation is spliced in above the top filter, keeping the previous
                // upwards filter above it, so incoming data passes through it first.
                CurrentOperation.UpwardsFilter = TopFilter.UpwardsFilter;
                TopFilter.UpwardsFilter = CurrentOperation;
            }

            // Run is called outside the lock, so a handler raised during Run can take the lock
            // again.
            CurrentOperation.Run();

            return true;
        }
        
        void CurrentOperation_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            OnProgressChanged((OperationFilter)sender);
        }

        void CurrentOperation_Cancelled(object sender, Technology.ValueEventArgs<OperationCancelledReason> e)
        {
            var op = (OperationFilter)sender;
            // Cleanup and starting the next operation happen before the error and cancel events
            // are raised.
            CompleteOperation(op);

            // A user request is not reported as an error; any other reason goes up the chain as a
            // FilterException.
            if (e.Value.Reason != CancelReason.UserRequest)
            {
                TopFilter.ReceiveError(new FilterException("Operation cancelled", new OperationCanceledException(op.ToString() + " cancelled"), op, true));
            }

            lock (LockingObject)
            {

                // Removed from both lists because a cancelled operation may not have started yet.
                mOperations.Remove(op);

                mPerformOperations.Remove(op);
            }

            OnOperationCancelled(op);
        }

        void CurrentOperation_Completed(object sender, EventArgs e)
        {
            var op = (OperationFilter)sender;
            CompleteOperation(op);
        }

        private void CompleteOperation(OperationFilter op)
        {
            op.Completed -= mCurrentOperationComplete;
            op.Cancelled -= mOperationCancelled;
            op.ProgressChanged -= mCurrentOperationProgressChanged;

            // Detaches the operation from the chain below so it no longer forwards data.
            op.DownwardsFilter = null;

            if (CurrentOperation == op)
            {
                lock (LockingObject)
                {
                    CurrentOperation = null;
                    
                    // Restores the chain to its idle state before the next operation is spliced
                    // in.
                    TopFilter.UpwardsFilter = DefaultUpwardsFilter;

                    foreach (Filter f in this.Filters)
                    {
                        // Send buffers are cleared so leftovers of the finished operation are not
                        // sent during the next one.
                        f.ClearSendBuffer();
                    }

                    OnOperationComplete(op);
                }

                // Either the next queued operation starts, or the whole run is reported complete.
                if (DoFirstOperation() == false)
                {
                    OnOperationsComplete();
                }
            }
        }

        protected void OnProgressChanged(OperationFilter operation)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new Technology.ValueEventArgs<OperationFilter>(operation));
            }
        }

        /// <summary>
        /// Even which is raised when a progress change has occured.
        /// </summary>
        public event EventHandler<Technology.ValueEventArgs<OperationFilter>> ProgressChanged;

        /// <summary>
        /// Signals that the ops have been started
        /// </summary>
        protected void OnOperationsExecutionStarted()
        {
            if (OperationsExecutionStarted != null)
            {
                OperationsExecutionStarted(this, null);
            }
        }

        /// <summary>
        /// Raised when operations execution starts
        /// </summary>
        public event EventHandler OperationsExecutionStarted;

        /// <summary>
        /// Signals that the ops have been completed
        /// </summary>
        protected void OnOperationsComplete()
        {
            // A null operation in ProgressChanged marks the end of all operations.
            OnProgressChanged(null);

            if (OperationsComplete != null)
            {
                OperationsComplete(this, null);
            }
        }

        /// <summary>
        /// Raised when all operations are completed
        /// </summary>
        public event EventHandler OperationsComplete;


        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Read Xml, loads the connections used
        /// </summary>
        /// <param name="reader"></param>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlReader subReader = reader.ReadSubtree();

            // The layout is the one WriteXml writes: a Filters element with a count attribute and
            // one Filter element per link.
            subReader.ReadToDescendant("Filters");

            int filterCount = int.Parse(subReader.GetAttribute("count"));

            Filter lastFilter = this.TopFilter;

            for (int i = 0; i < filterCount; i++)
            {
                subReader.Read();
                // The type attribute holds an assembly qualified name; lookup ignores case and
                // returns null instead of throwing.
                string filterTypeName = subReader.GetAttribute("type");

                Type type = Type.GetType(filterTypeName, false, true);

                // Only a filter is made from the file; any other type named there is refused
                // before a serializer is built for it.
                if (!typeof(Filter).IsAssignableFrom(type))
                {
                    throw new XmlException(string.Format("{0} is not a filter.", filterTypeName));
                }

                subReader.Read();

                XmlSerializer serializer = new XmlSerializer(type);
                Filter filter = (Filter)serializer.Deserialize(subReader);

                // Each loaded filter is hung below the previous one, so chain order is file order,
                // starting under TopFilter.
                lastFilter.DownwardsFilter = filter;

                subReader.Read();

                lastFilter = filter;
            }

            subReader.Close();

            // Moves the outer reader past the element the subtree reader consumed.
            reader.Read();

        }

        /// <summary>
        /// Save all the connections to an XmlWriter
        /// </summary>
        /// <param name="writer">Writer to save connections to</param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("Filters");

            // The count is written first because ReadXml reads exactly that many Filter elements.
            writer.WriteAttributeString("count", this.Filters.Count().ToString());
            foreach (var f in this.Filters)
            {

                writer.WriteStartElement("Filter");

                Type filterType = f.GetType();

                // Type and assembly full name are stored so ReadXml can resolve the type from
                // another assembly.
                writer.WriteAttributeString("type", filterType.FullName + ", " + filterType.Assembly.FullName);

                XmlSerializer serializer = new XmlSerializer(filterType);

                serializer.Serialize(writer, f);

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Enumerator of filters
        /// </summary>
        public IEnumerable<Filter> Filters
        {
            get
            {
                List<Filter> filters = new List<Filter>();
                // TopFilter itself is not listed; the walk starts below it and follows
                // DownwardsFilter until null.
                Filter filter = this.TopFilter.DownwardsFilter;
                while (filter != null)
                {
                    filters.Add(filter);

                    filter = filter.DownwardsFilter;
                }

                return filters.AsEnumerable();
            }
        }

        /// <summary>
        /// Disconnect all filters
        /// </summary>
        public void DisconnectAllFilters()
        {
            lock (LockingObject)
            {
                foreach (ConnectionFilter filter in this.Filters.OfType<ConnectionFilter>())
                {
                    filter.Disconnect();
                }
            }
        }

        /// <summary>
        /// Connect all filters
        /// </summary>
        public void ConnectAllFilters()
        {
            lock (LockingObject)
            {
                foreach (ConnectionFilter filter in this.Filters.OfType<ConnectionFilter>())
                {
                    filter.Connect();
                }
            }
        }

        /// <summary>
        /// Clear all operations that are in the queue and the current one if any
        /// </summary>
        public void ClearAllOperations()
        {
            lock (LockingObject)
            {
                // The queues are emptied first, so cancelling the current operation starts none of
                // them; queued ones are dropped without a cancel event.
                lock (mOperations)
                {
                    lock (mPerformOperations)
                    {
                        mPerformOperations.Clear();
                        mOperations.Clear();
                    }
                }

                if (CurrentOperation != null)
                {
                    // Only the current operation gets a cancel event.
                    CurrentOperation.Cancel(new OperationCancelledReason(CancelReason.UserRequest, "User request"));
                }
            }
        }
    }
}
