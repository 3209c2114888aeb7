/*
 * Connects a TCP socket, starts a receive loop once the connection is made, and sends each chunk
 * synchronously. HandleConnect starts an asynchronous connect, and its callback ConnectComplete
 * sets the state to Ready and starts the first BeginReceive. ReceiveComplete passes each chunk
 * upward and starts the next read until the remote side closes. mAsyncConnect and mClient are
 * shared by the connect, disconnect and callback paths. Failures are reported through
 * ReceiveError, and Host and Port are saved as XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Xml;

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Veldelor.RtuTerminal.Comm
{
    /// <summary>
    /// Filter for TCP/IP communication
    /// </summary>
    public class TcpComm : ConnectionFilter
    {
        /// <summary>
        /// Buffer size for incoming data
        /// </summary>
        public const int BUFFER_SIZE = 1024;

        public const string ADDRESS_STORAGE = "address";
        public const string PORT_STORAGE = "port";

        /// <summary>
        /// Non-null while a connect is pending. ConnectComplete clears it; HandleDisconnect clears
        /// it along with the socket.
        /// </summary>
        IAsyncResult mAsyncConnect;
        Socket mClient;

        /// <summary>
        /// Create a telnet connection towards a certain server. This server will be the root.
        /// </summary>
        /// <param name="host"></param>
        public TcpComm(string host, int port)
            : this()
        {
            Host = host;
            Port = port;
        }

        public TcpComm()
            : base()
        {

        }
        [Description("IP address to connect to.")]
        [Category("TCP")]
        [DisplayName("Remote address")]
        [ToolboxItem(false)]
        public string Host
        {
            get;
            set;
        }

        [ToolboxItem(false)]
        [DisplayName("Remote port")]
        [Description("Port number to connect to.")]
        [Category("TCP")]
        public int Port { get; set; }

        public const string COMM_ERROR = "communication error";

        public const string REMOTE_CLOSE = "remote host closed the connection";

        /// <summary>
        /// Returns Ready only when the socket reports Connected. While the asynchronous connect is
        /// outstanding, or after it has failed, it returns Connecting.
        /// </summary>
        protected override ConnectionState HandleConnect()
        {
            // A new socket is made only when no connect is pending and no socket is connected, so
            // a socket left by a failed connect is closed and replaced; later calls just report
            // state.
            if (mAsyncConnect == null && (mClient == null || !mClient.Connected))
            {
                if (mClient != null)
                {
                    mClient.Close();
                }

                // The socket is InterNetwork, so only IPv4 addresses of Host can be reached.
                mClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                mAsyncConnect = mClient.BeginConnect(Host, Port, ConnectComplete, null);

            }

            if (mClient != null && mClient.Connected)
            {
                return ConnectionState.Ready;
            }
            else
            {
                return ConnectionState.Connecting;
            }
        }

        protected override ConnectionState HandleDisconnect()
        {
            if (mClient != null)
            {
                // A socket left by a failed connect is neither connected nor pending, so it is not
                // closed here; the next HandleConnect closes and replaces it.
                if (mClient.Connected || mAsyncConnect != null)
                {
                    mClient.Close();
                    mClient = null;
                    mAsyncConnect = null;
                }
            }

            return ConnectionState.Closed;
        }

        private void ConnectComplete(IAsyncResult result)
        {
            // A connect refused at once can end before Connect has stored HandleConnect's
            // Connecting and its IAsyncResult; waiting for Connect's lock keeps them from
            // overwriting what this sets.
            lock (this)
            {
            }

            // Cleared before EndConnect, so a later HandleConnect can start a new attempt even
            // when this one throws.
            mAsyncConnect = null;

            try
            {
                if (mClient != null)
                {
                    // EndConnect throws when the connect failed. The general catch below then
                    // reports the error and sets the state to Closed.
                    mClient.EndConnect(result);
                    if (mClient.Connected)
                    {

                        Connected = ConnectionState.Ready;


                        byte[] buffer = new byte[BUFFER_SIZE];

                        // The buffer travels as the async state, so every read in the loop reuses
                        // this one array.
                        mClient.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, ReceiveComplete, buffer);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Someone had the idea to close the socket before connection attempt was 
                // completed...
            }
            catch (Exception e)
            {
                ConnectionException connectionException = new ConnectionException(CONNECTION_ERROR, e);

                this.ReceiveError(new FilterException(connectionException.Message, connectionException, this, false));

                Connected = ConnectionState.Closed;
            }
        }

        private void ReceiveComplete(IAsyncResult result)
        {
            if ((mClient != null) && mClient.Connected)
            {
                byte[] buffer = (byte[])result.AsyncState;

                try
                {
                    int bytesRead = mClient.EndReceive(result);

                    // Zero bytes read means the remote side closed the connection. The filter
                    // closes itself, and no further read is started.
                    if (bytesRead == 0)
                    {
                        this.Close(false);
                    }
                    else
                    {
                        // Only the filled prefix is copied: for example, 300 bytes in the
                        // 1024-byte buffer go up as a 300-byte array. The copy is needed because
                        // the next BeginReceive overwrites the buffer.
                        ReceiveDataUp(buffer.Take(bytesRead).ToArray());

                        // The next read starts only after the chunk has been passed up, so chunks
                        // go up in arrival order.
                        mClient.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, ReceiveComplete, buffer);
                    }
                }
                catch (Exception e)
                {
                    // No new BeginReceive is started after a failure, so the receive loop ends
                    // here.
                    ConnectionException connectionException = new ConnectionException(COMM_ERROR, e);

                    this.ReceiveError(new FilterException(connectionException.Message, connectionException, this, true));
                }
            }
        }

        public override string GetInformation()
        {
            return string.Format("{0}:{1}", Host, Port);
        }

        public override IEnumerable<byte> HandleSend(IEnumerable<byte> data)
        {

            try
            {
                if ((mClient != null) && mClient.Connected)
                {
                    // Sends synchronously and enumerates data twice, once for the array and once
                    // for the count.
                    mClient.Send(data.ToArray(), 0, data.Count(), SocketFlags.None);
                }
                else
                {
                    ConnectionException e = new ConnectionException(CONNECTION_CLOSED, null);

                    this.ReceiveError(new FilterException(CONNECTION_CLOSED, e, this, false));

                    // Data sent while the socket is not connected is dropped, an error is
                    // reported, and the state is set to Closed.
                    this.Connected = ConnectionState.Closed;
                }
            }
            catch (Exception e)
            {
                ConnectionException connectionException = new ConnectionException(COMM_ERROR, e);

                this.ReceiveError(new FilterException(connectionException.Message, connectionException, this, false));
            }
            // The input is returned unchanged whether or not the send succeeded.
            return data;
        }

        protected override void WriteXmlAttributes(XmlWriter writer)
        {
            base.WriteXmlAttributes(writer);

            // A null Host is written as an empty attribute.
            string host = "";
            if (Host != null)
            {
                host = Host;
            }
            writer.WriteAttributeString(ADDRESS_STORAGE, host);
            writer.WriteAttributeString(PORT_STORAGE, Port.ToString());
        }

        protected override void ReadXmlAttributes(XmlReader reader)
        {
            base.ReadXmlAttributes(reader);

            // Host becomes null when the attribute is missing.
            Host = reader.GetAttribute(ADDRESS_STORAGE);

            int port;
            // A missing or non-numeric port attribute gives a Port of 0.
            if (int.TryParse(reader.GetAttribute(PORT_STORAGE), out port))
            {
                Port = port;
            }
            else
            {
                Port = 0;
            }
        }

        public override string ToString()
        {
            return "Telnet client";
        }
    }
}
