using System.Collections.Generic;
using System.Text;
using System;
using System.Linq;

using Veldelor.StateMachine;

namespace Veldelor.RtuTerminal.Comm
{
    
    /// <summary>
    /// Base filter that buffers traffic in each direction and feeds it to a state machine; while a
    /// machine is idle, data passes through untouched and that direction's buffer is emptied.
    /// </summary>
    public class StateFilter : Filter
    {
        /// <summary>
        /// Upper bound for either buffer size, 1 MiB (1048576 bytes); the setters reject anything
        /// larger.
        /// </summary>
        public const int MAXIMUM_BUFFER_SIZE = 1048576;
        public const int DEFAULT_BUFFER_SIZE = 32768;
        public const string SMALLER_THAN_ZERO_ERROR = "Buffer size must be larger than zero";
        public const string LARGER_THAN_MAX_ERROR = "Buffer size may not be larger than the maximum buffer size.";
        
        private readonly List<byte> mSendBuffer;
        private readonly List<byte> mReceiveBuffer;
        
        private int mReceiveBufferSize;
        private int mSendBufferSize;
        private FSM<IEnumerable<byte>> mReceiveFsm;
        private FSM<IEnumerable<byte>> mSendFsm;
        
        public StateFilter() : base()
        {
            SendFsm = new FSM<IEnumerable<byte>>();
            ReceiveFsm = new FSM<IEnumerable<byte>>();
            mSendBuffer = new List<byte>();
            mReceiveBuffer = new List<byte>();
            
            SendBufferSize = DEFAULT_BUFFER_SIZE;
            ReceiveBufferSize = DEFAULT_BUFFER_SIZE;
            BufferEncoding = Encoding.ASCII;
        }
        
        public StateFilter(Encoding bufferEncoding) : this()
        {
            BufferEncoding = bufferEncoding;
        }
    
        protected bool PassThroughSend
        {
            get;
            set;
        }
        protected bool PassThroughReceive
        {
            get;
            set;
        }
        
        public Encoding BufferEncoding
        {
            get; 
            private set;
        }
        
        public int ReceiveBufferSize
        {
            get
            {
                return this.mReceiveBufferSize;
            }
            
            set
            {
                // Zero is accepted, and with a size of zero every byte is trimmed again right
                // after it is added, so the state functions see an empty buffer.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(SMALLER_THAN_ZERO_ERROR);
                }
                else if (value > MAXIMUM_BUFFER_SIZE)
                {
                    throw new ArgumentOutOfRangeException(LARGER_THAN_MAX_ERROR);
                }

                this.mReceiveBufferSize = value;
            }
        }
        public int SendBufferSize
        {
            get
            {
                return this.mSendBufferSize;
            }
            
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(SMALLER_THAN_ZERO_ERROR);
                }
                else if (value > MAXIMUM_BUFFER_SIZE)
                {
                    throw new ArgumentOutOfRangeException(LARGER_THAN_MAX_ERROR);
                }

                this.mSendBufferSize = value;
            }
        }
        public FSM<IEnumerable<byte>> ReceiveFsm
        {
            get
            {
                return mReceiveFsm;
            }
            private set
            {
                this.mReceiveFsm = value;
            }
        }

        public FSM<IEnumerable<byte>> SendFsm
        {
            get
            {
                return mSendFsm;
            }
            private set
            {
                this.mSendFsm = value;
            }
        }
        
        /// <summary>
        /// Gets the receive buffer text.
        /// </summary>
        protected string GetReceiveBufferString()
        {
            return this.BufferEncoding.GetString(this.mReceiveBuffer.ToArray());
        }
        
        /// <summary>
        /// Gets the receive buffer as bytes.
        /// </summary>
        protected IEnumerable<byte> GetReceiveBufferBytes()
        {
            return mReceiveBuffer.AsEnumerable();
        }
        
        /// <summary>
        /// Gets the send buffer text.
        /// </summary>
        protected string GetSendBufferString()
        {
            return this.BufferEncoding.GetString(this.mSendBuffer.ToArray());
        }
        
        /// <summary>
        /// Gets the send buffer as bytes.
        /// </summary>
        protected IEnumerable<byte> GetSendBufferBytes()
        {
            return this.mSendBuffer.AsEnumerable();
        }
        
        /// <summary>
        /// Encodes text to bytes.
        /// </summary>
        protected IEnumerable<byte> GetEncodedBytes(string text)
        {
            return this.BufferEncoding.GetBytes(text);
        }
        
        /// <summary>
        /// Clears the receive buffer.
        /// </summary>
        protected virtual void ClearReceiveBuffer()
        {
            mReceiveBuffer.Clear();
        }
        
        /// <summary>
        /// Clears the send buffer.
        /// </summary>
        public override void ClearSendBuffer()
        {
            mSendBuffer.Clear();
            base.ClearSendBuffer();
        }
       
        /// <summary>
        /// Handles the receive path of the filter. Received data will go here first.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Data to be sent further up the chain. If nothing is to be sent further up, null must be returned.</returns>
        public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
        {
            try
            {
                // Any exception from buffering or from a state function makes the raw data pass
                // upward unchanged, so a failing receive state does not stop the stream.
                return DoDataState(data, mReceiveBuffer, ReceiveBufferSize, mReceiveFsm, PassThroughReceive);
            } 
            catch(Exception)
            {
                return data;
            }
        }
        
        /// <summary>
        /// Handles the send path of the filter. Data to send will go here first.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Data to be sent to the next filter. If nothing is to be sent down, null must be returned.</returns>
        public override IEnumerable<byte> HandleSend(IEnumerable<byte> data)
        {
            // Unlike the receive path, exceptions here reach the caller.
            return DoDataState(data, mSendBuffer, SendBufferSize, mSendFsm, PassThroughSend);
        }
        
        /// <summary>
        /// Does the data state. Basically, it adds data to the buffer, cuts off parts of the buffer, and sends the data to the FSM. 
        /// Note that passThrough is false by default - implementing classes have to implement the functionality they want and then
        /// make their variables.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="buffer">The data buffer</param>
        /// <param name="bufferSize">The maximum size of the buffer.</param>
        /// <param name="state">The current state.</param>
        /// <param name="passThrough">Whether the data is passed on while the state machine is active.</param>
        private IEnumerable<byte> DoDataState(IEnumerable<byte> data, List<byte> buffer, int bufferSize, FSM<IEnumerable<byte>> state, bool passThrough)
        {
            // Any data our state machine is interested in?
            if(!state.Idle)
            {
                // The buffer keeps at most bufferSize of the newest bytes. Example: with a size of
                // 32768, a buffer holding 32000 bytes that receives 1000 more drops its oldest
                // 232.
                buffer.AddRange(data);


                // Is buffer too large?
                if(buffer.Count > bufferSize)
                {
                    // Remove the oldest excessive parts
                    buffer.RemoveRange(0, buffer.Count - bufferSize);
                }

                // The state function gets only this chunk, not the whole buffer; states that need
                // the accumulated text read it through the buffer getters.
                state.DoState(data);                
                
                if(passThrough)
                {
                    return data;
                }
                // Null tells the chain that nothing is forwarded while the machine is active and
                // pass-through is off.
                return null;
            }
            
            // Data state machine not active, so just pass it through as is.
            buffer.Clear();
            return data;
        }
        
        /// <summary>
        /// Resets the receive state machine.
        /// </summary>
        /// <param name="state">The state.</param>
        protected void ResetReceiveState(FSM<IEnumerable<byte>>.StateFn state)
        {
            mReceiveFsm.ResetState(state);   
        }
        
        /// <summary>
        /// Resets the send state machine.
        /// </summary>
        /// <param name="state">The state.</param>
        protected void ResetSendState(FSM<IEnumerable<byte>>.StateFn state)
        {
            mSendFsm.ResetState(state);   
        }
        
        /// <summary>
        /// A receive state which ignores all data coming in.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>This state.</returns>
        protected FSM<IEnumerable<byte>>.StateFn IgnoreReceive(IEnumerable<byte> data)
        {
            // Keeps the receive buffer empty while in this state, so the data is discarded instead
            // of piling up.
            ClearReceiveBuffer();
            return IgnoreReceive;
        }
        
        /// <summary>
        /// A send state which ignores all data coming in.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>This state.</returns>
        protected FSM<IEnumerable<byte>>.StateFn IgnoreSend(IEnumerable<byte> data)
        {
            ClearSendBuffer();
            return IgnoreSend;
        }

    }
}
