using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace Veldelor.RtuTerminal.Comm
{
	/// <summary>
	/// Relays the unit's data to one local TCP client and forwards that client's data to the unit.
	/// </summary>
	public class TcpProxyFilter : ConnectionFilter
	{
		
		private TcpListener mListener;
		private TcpClient mClient;
		
		private readonly AsyncCallback mAcceptCallBack;
		private readonly AsyncCallback mReceiveCallBack;
			
		
		/// <summary>
		/// For the serializer that loads a saved link; ReadXmlAttributes sets address and port.
		/// </summary>
		public TcpProxyFilter()
			: this(IPAddress.Loopback, 0)
		{
		}

		public TcpProxyFilter(IPAddress address, int port)
		{
			Address = address;
			Port = port;

			mAcceptCallBack = AcceptCompleted;
			mReceiveCallBack = ReceiveCompleted;
		}
		
		public IPAddress Address { get; set; }

		public int Port { get; set; }
		
		private void AcceptCompleted(IAsyncResult result)
		{
			// The listener serves as the lock shared with HandleReceive, so the current client is
			// not replaced while data is being sent to it.
			lock (mListener)
			{
				var stateObject = (BufferStateObject<TcpListener>)result.AsyncState;

				try
				{
					var client = stateObject.Information.EndAcceptTcpClient(result);
					// Only one client at a time: a new connection is closed while the current one
					// is still connected.
					if (mClient != null && mClient.Connected)
					{
						client.Close();
						client = null;
					}
					
					if (client != null)
					{
						mClient = client;
						var cliStateObj = new BufferStateObject<TcpClient>(mClient);
						mClient.Client.BeginReceive(cliStateObj.Buffer, 0, cliStateObj.Buffer.Length, SocketFlags.None, mReceiveCallBack, cliStateObj);
					}
				}
				catch (Exception)
				{
				}
				// Accepting is re-armed after every attempt, including failed ones, so later
				// clients can still connect; a listener a later connect has replaced is not.
				if (stateObject.Information != mListener)
				{
					return;
				}
				try
				{
					mListener.BeginAcceptTcpClient(mAcceptCallBack, stateObject);
				}
				catch (Exception)
				{
					HandleDisconnect();
				}
			}
		}
		
		private void ReceiveCompleted(IAsyncResult result)
		{
			var stateObject = (BufferStateObject<TcpClient>)result.AsyncState;
			int bytes;
			try
			{
				bytes = stateObject.Information.Client.EndReceive(result);
			}
			catch (Exception)
			{
				// Disconnect closed the client while its receive was pending, or the client reset
				// the connection.
				return;
			}
			// Zero bytes means the client closed its end. It is dropped under the lock that
			// HandleReceive sends under.
			if (bytes == 0)
			{
				lock (mListener)
				{
					stateObject.Information.Client.Close();
					mClient = null;
				}
			}
			else
			{
				SendData(stateObject.Buffer.Take(bytes).ToArray());
				stateObject.Information.Client.BeginReceive(stateObject.Buffer, 0, BufferStateObject<TcpClient>.BUFFER_SIZE, SocketFlags.None, ReceiveCompleted, stateObject);
			}
		}
		
		/// <summary>
		/// Data from the unit is copied to the client, then passed on unchanged.
		/// </summary>
		public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
		{
			// A proxy never connected has no listener to lock and no client.
			if (mListener != null)
			{
				lock (mListener)
				{
					if (mClient != null && mClient.Connected)
					{
						// A client that has dropped its end does not keep the data from going on.
						try
						{
							mClient.Client.Send(data.ToArray());
						}
						catch (SocketException)
						{
						}
					}
				}
			}
			return base.HandleReceive(data);
		}
	
		
		protected override ConnectionState HandleConnect()
		{
			// A listening socket never counts as connected, so any earlier listener is stopped.
			if (mListener != null)
			{
				mListener.Stop();
			}

			// The listener is recreated on every connect, so changes to Address or Port apply on
			// the next connect.
			mListener = new TcpListener(Address, Port);
			mListener.Start();
			
			var stateObject = new BufferStateObject<TcpListener>(mListener);
			mListener.BeginAcceptTcpClient(mAcceptCallBack, stateObject);

			return ConnectionState.Ready;
		}

		protected override ConnectionState HandleDisconnect()
		{
			// A proxy never connected has no listener.
			if (mListener != null)
			{
				mListener.Stop();
			}

			try
			{
				mClient.Close();
				mClient = null;
			}
			catch (Exception)
			{
			}
			
			return ConnectionState.Closed;
		}

		public override void Close(bool trickleDown)
		{
			HandleDisconnect();
			base.Close(trickleDown);
		}
		
		protected override void WriteXmlAttributes(XmlWriter writer)
		{
			base.WriteXmlAttributes(writer);
			
			string address = "";
			if (Address != null)
				address = Address.ToString();
			
			writer.WriteAttributeString("address", address);
			writer.WriteAttributeString("port", Port.ToString());
		}
		
		protected override void ReadXmlAttributes(XmlReader reader)
		{
			base.ReadXmlAttributes(reader);

			IPAddress address;
			if (IPAddress.TryParse(reader.GetAttribute("address"), out address))
			{
				Address = address;
			}
			else
			{
				// A missing or unparsable address falls back to loopback, so by default only local
				// clients can connect.
				Address = IPAddress.Loopback;
			}
			
			int port;
			if (int.TryParse(reader.GetAttribute("port"), out port))
				Port = port;
			else
				Port = 0;
		}
		
		public override string GetInformation()
		{
			if (mClient != null && mClient.Connected)
			{
				return string.Format("{0}", mClient.Client.RemoteEndPoint);
			}

			return "Unconnected";
		}
	}
}
