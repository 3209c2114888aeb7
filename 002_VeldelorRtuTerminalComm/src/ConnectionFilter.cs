/*
 * Base for filters that own a connection. Subclasses open and close that connection in
 * HandleConnect and HandleDisconnect, and the state they return is stored through Connected.
 * Changing that state raises ConnectedChanged and then tells the filter chain: Ready is reported
 * as the filter being opened and Closed as it being closed. Information and activity events are
 * also declared here for subclasses to raise.
 */
using System;
using Veldelor.Technology;
using Veldelor.StateMachine;
using System.ComponentModel;

namespace Veldelor.RtuTerminal.Comm
{
    public abstract class ConnectionFilter :Filter, IDisposable {
        protected abstract ConnectionState HandleConnect();
        protected abstract ConnectionState HandleDisconnect();
        public const string CONNECTION_CLOSED = "Connection closed";

        /// <summary>
        /// Stores the state reported by the subclass, so ConnectedChanged fires only when that
        /// state actually differs from the current one.
        /// Held under the filter's lock, which a connect completing on another thread
        /// (TcpComm) waits for, so its state is not overwritten with the one returned here.
        /// </summary>
        public void Connect() {
            lock (this) {
                Connected = HandleConnect();
            }
        }

        /// <summary>
        /// Runs the subclass teardown but does not assign its result to Connected, so neither
        /// ConnectedChanged nor a Closed filter state change is raised from here.
        /// </summary>
        public override void Close(bool trickleDown) {
            HandleDisconnect();
            base.Close(trickleDown);
        }

        public void Disconnect() {
            Connected = HandleDisconnect();
        }

        private ConnectionState mConnected;
        [Browsable(false)]
        public ConnectionState Connected {
            get { return mConnected; }
            protected set {
                ConnectionState oldState = mConnected;
                mConnected = value;
                // Assigning the state it already holds raises nothing; for example, Ready followed
                // by Ready fires a single notification.
                if (oldState != mConnected) {
                    OnConnectedChanged(null);
                }
            }
        }

        public event EventHandler ConnectedChanged;
        protected void OnConnectedChanged(EventArgs e) {
            // Copies the delegate first, so a handler removed on another thread between the null
            // check and the call cannot leave a null delegate to invoke.
            EventHandler handler = ConnectedChanged;
            if (handler != null)
                handler(this, e);
            // Subscribers see the event before the chain is told, and states other than Ready and
            // Closed reach only the event.
            if (mConnected == ConnectionState.Ready) {
                OnFilterStateChanged(this, FilterStateChange.Opened, 0, null);
            } else if (mConnected == ConnectionState.Closed) {
                OnFilterStateChanged(this, FilterStateChange.Closed, 0, null);
            }
        }

        public abstract string GetInformation();
        public event EventHandler InformationChanged;
        protected void OnInformationChanged(EventArgs e) {
            EventHandler handler = InformationChanged;
            if (handler != null)
                handler(this, e);
        }

        protected void OnActivity(EventArgs e) {
            EventHandler handler = Activity;
            if (handler != null)
                handler(this, e);
        }
        public event System.EventHandler Activity;

        public void Dispose() {
            try {
                // Any exception thrown while closing is discarded, so disposing does not throw.
                Close(false);
            } catch (Exception ) {
            }
        }
    }
}
