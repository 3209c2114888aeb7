namespace Veldelor.StateMachine
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.Remoting.Contexts;

    /// <summary>
    /// FSM is a lightweight, synchronous and context-aware, inversion of control, finite state machine.
    /// In essence, the class provides a "stage" on which a state will perform (act) once start play
    /// and invoke an event handler when the null state is achieved.
    /// </summary>
    /// <typeparam name="InputT">The generic type InputT is any type that need to be mananged and injected into a state method.</typeparam>
    [Synchronization]
    public class FSM<InputT> 
    {
        #region fields
        private object mLock = null;
        
        private StateFn mCurrentState = null;
        #endregion
        
        /// <summary>
        /// Initializes a new instance of the <see cref="FSM"/> sets the state to null.
        /// </summary>
        public FSM()
            : this(null)
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="FSM"/>
        /// as well as to the provided reference point for the Current State.
        /// </summary>
        /// <param name="initialState">A method reference to a static method or delegate.</param>
        public FSM(StateFn initialState)
        {
            // The lock must exist before ResetState runs, because ResetState locks on it.
            this.mLock = new object(); 
            
            // The default constructor passes null here, so the event is raised before anyone can
            // subscribe and reaches no handler.
            ResetState(initialState);
        }
        
        /// <summary>
        /// Gets the current state.
        /// </summary>
        /// <value>
        /// The <see cref="StateFn"/> method instance. This instance represents the Current State, may be null.
        /// </value>
        public StateFn CurrentState
        {
            get
            {
                return this.mCurrentState;
            }
            
            private set 
            {
                this.mCurrentState = value;
                
                if (value == null)
                {
                    // Handlers run inside the lock held by ResetState or DoState. The lock is
                    // re-entrant, so a handler may call DoState or ResetState on the same thread,
                    // while other threads wait until it returns.
                    OnNullStateAchieved();
                }
            }
        }
        
        /// <summary>
        /// Gets value indicating is true when CurrentState is null.
        /// </summary>
        /// <value>
        /// The value <see cref="bool"/> indicating the machine is idle.
        /// </value>
        public bool Idle
        {
            get
            {
                return this.CurrentState == null;
            }
        }
        
        /// <summary>
        /// Resets the state machine to the provided initialState value.
        /// </summary>
        /// <param name="initialState">The <see cref="StateFn"/> method to invoke.</param>
        public void ResetState(StateFn initialState)
        {
            lock (this.mLock)
            {
                // Passing null raises NullStateAchieved every time, even if the machine was
                // already idle.
                this.CurrentState = initialState;
            }
        }
       
        /// <summary>
        /// Perform play (act) on advancing the machine into next state.
        /// </summary>
        /// <param name="input">The <see cref="{InputT}"/> type input value.</param>
        public void DoState(InputT input)
        {
            lock (this.mLock)
            {
                // When the machine is idle, DoState does nothing and does not raise the event
                // again.
                if (this.CurrentState != null)
                {
                    // The state runs under the lock and returns the next state. Returning itself
                    // keeps the machine in place, and returning null ends the run and raises
                    // NullStateAchieved.
                    this.CurrentState = this.CurrentState(input);
                }
            }
        }
        
        /// <summary>
        ///  Occurs when CurrentState is null.
        /// </summary>
        public event EventHandler NullStateAchieved;
        
        /// <summary>
        /// Raises the event <see cref=" NullStateAchieved"/>
        /// </summary>
        protected void OnNullStateAchieved()
        {
            if (this.NullStateAchieved != null)
            {
                // The event args are always null, so handlers must not read them.
                this.NullStateAchieved(this, null);
            }
        }
        
        #region auxilliaries

        /// <summary>
        /// Defines the delegate signature, i.e a method signature (in fewer words), for a type method.
        /// </summary>
        /// <param name="input">The <see cref="{InputT}"/> type input value.</param>
        /// <returns>The <see cref="StateFn"/> method instance</returns>
        public delegate StateFn StateFn(InputT input);
        #endregion
    }
}
