using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Veldelor.RtuTerminal.Comm
{
	/// <summary>
	/// Node in a doubly linked filter stack. Received data and errors travel upward, sent data
	/// travels downward, and each pair of links is kept in step by the two link setters.
	/// </summary>
	public class Filter : IXmlSerializable
	{
		public const string CONNECTION_ERROR = "Error while connecting";
		private Filter mUpwardsFilter;

		/// <summary>
		/// Resets the current state of all protocols in the stack.
		/// </summary>
		public virtual void FlushReceiver()
		{
			if (UpwardsFilter != null)
			{
				UpwardsFilter.FlushReceiver();
			}
		}

		/// <summary>
		/// Receives indata and passes it up the stack.
		/// </summary>
		/// <param name="data"></param>
		public void ReceiveData(IEnumerable<byte> data)
		{
			try
			{
				var retData = HandleReceive(data);
				// Avoid sending empty data in cases where the user didn't use all the data given.
				if (retData != null)
				{
					// ToArray runs any lazy sequence from HandleReceive once, so the Count check
					// in ReceiveDataUp does not enumerate it again.
					ReceiveDataUp(retData.ToArray());
				}
			}
			catch (Exception ex)
			{
				ReceiveError(new FilterException("Error while receiving data", ex, this, true));
			}
		}

		/// <summary>
		/// Receive static callback used to alter data when receiving.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public virtual IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
		{
			// Default bevavior, just pass data upwards.
			return data;
		}

		/// <summary>
		/// Null or empty data, or having no upward filter, drops the data without any notice.
		/// </summary>
		protected void ReceiveDataUp(IEnumerable<byte> data)
		{
			// Avoid sending empty data...
			if(UpwardsFilter != null && data != null && data.Count() > 0)
				UpwardsFilter.ReceiveData(data);
		}

		/// <summary>
		/// Receives and error and passes it upwards.
		/// </summary>
		/// <param name="ex"></param>
		public bool ReceiveError(FilterException ex)
		{
			// The filter gets the first chance at the error. Only if HandleError returns false is
			// the error offered upward, and at the top of the stack an unhandled error is thrown
			// to the caller.
			bool bErrorHandled = false;
			// Allow the filter to handle it first. Such as re-opening a com-port...
			bErrorHandled |= HandleError(ex);
			if (!bErrorHandled)
			{
				if (UpwardsFilter != null)
					bErrorHandled |= UpwardsFilter.ReceiveError(ex);
				else
					throw ex;
			}
			return bErrorHandled;
		}

		/// <summary>
		/// By default errors are not handled here, so they keep moving up the stack.
		/// </summary>
		public virtual bool HandleError(FilterException ex)
		{
			return false;
		}

		private Filter mDownwardsFilter;

		/// <summary>
		/// Resets the current state of the protocol application in the stack.
		/// </summary>
		public virtual void FlushSender()
		{
			if (DownwardsFilter != null)
			{
				DownwardsFilter.FlushSender();
			}
		}

		/// <summary>
		/// Sends data through the filters.
		/// </summary>
		/// <param name="data"></param>
		public void SendData(IEnumerable<byte> data)
		{
			try
			{
				IEnumerable<byte> retData = HandleSend(data);
				// Avoid sending empty data in cases where the user didn't use all the data given.
				if (retData != null)
				{
					SendDataDown(retData.ToArray());
				}
			}
			catch (Exception e)
			{
				// The fourth argument is false here and true on the receive path.
				ReceiveError(new FilterException(e.Message, e, this, false));
			}
		}

		public virtual IEnumerable<byte> HandleSend(IEnumerable<byte> data)
		{
			// Default behavior, just send data downwards.
			return data;
		}

		protected void SendDataDown(IEnumerable<byte> data)
		{
			if (DownwardsFilter != null)
			{
				// Avoid sending empty data...
				if (data != null &&  data.Count() > 0)
					DownwardsFilter.SendData(data);
			}
		}

		/// <summary>
		/// Closing only moves downward, and only when trickleDown is true. Filters above are never
		/// closed from here.
		/// </summary>
		public virtual void Close(bool trickleDown)
		{
			if (trickleDown && DownwardsFilter != null)
			{
				DownwardsFilter.Close(true);
			}
		}

		/// <summary>
		/// The check recurses down the whole chain, so one unavailable lower filter makes every
		/// filter above it unavailable.
		/// </summary>
		[Browsable(false)]
		public virtual bool IsAvailable { get { return (DownwardsFilter == null || DownwardsFilter.IsAvailable); } }

		[Browsable(false)]
		public Filter UpwardsFilter
		{
			get { return mUpwardsFilter; }
			set
			{
				Filter oldFilter = mUpwardsFilter;
				mUpwardsFilter = value;
				// Remove the downwardsfilter from the current upwardsfilter if any.
				if (oldFilter != null)
					oldFilter.DownwardsFilter = null;
				// If there are a new upwardsfilter then we need to make sure the new upwardsfilters downwardsfilter is us.
				if (value != null)
				{
					// Without this check the two link setters would keep calling each other.
					if (value.DownwardsFilter != this)
						value.DownwardsFilter = this;
				}
			}
		}

		[Browsable(false)]
		public Filter DownwardsFilter
		{
			get { return mDownwardsFilter; }
			set
			{
				// If walking down from the new filter reaches this one, the link would form a
				// cycle and every downward call would never end. The cycle is rejected before any
				// link changes.
				for (Filter downCommLine = value; downCommLine != null; downCommLine = downCommLine.DownwardsFilter)
				{
					if (downCommLine == this)
					{
						throw new InvalidOperationException("Loop detected when setting the downwardsfilter");
					}
				}
				// Two notifications are sent: the old lower filter as removed, then the new one as
				// added. A null filter produces no notification, and it starts from the upward
				// neighbour.
				StackAltered(false, this.DownwardsFilter);
				Filter oldFilter = mDownwardsFilter;
				mDownwardsFilter = value;
				// Remove the reference to us from the old downwardsfilter.
				if (oldFilter != null)
					oldFilter.UpwardsFilter = null;
				// Make sure that the new downwardsfilter are linked against us.
				if (value != null)
				{
					if (value.UpwardsFilter != this)
						value.UpwardsFilter = this;
				}
				StackAltered(true, this.DownwardsFilter);
			}
		}

		protected virtual void StackAltered(bool elementAdded, Filter affectedFilter)
		{
			if (UpwardsFilter != null && affectedFilter != null)
				UpwardsFilter.StackAltered(elementAdded, affectedFilter);
		}

		/// <summary>
		/// Call this method in order to receive information about what is happening on the filters.
		/// This method assumes that the next filter goes downwards.
		/// </summary>
		/// <param name="filter">The filter that this event indicates.</param>
		/// <param name="stateChange">Which state the filter has changed to.</param>
		/// <param name="customCode">A custom code provided by the filter itself.</param>
		/// <param name="customInfo">Extra information if any is given.</param>
		protected virtual void OnFilterStateChanged(Filter filter, FilterStateChange stateChange, int customCode, Object customInfo)
		{
			// State changes bubble up to the top of the stack unchanged.
			if (UpwardsFilter != null)
				UpwardsFilter.OnFilterStateChanged(filter, stateChange, customCode, customInfo);
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// Attributes must be read while the reader is still on the start element, before
			// moving into child content.
			ReadXmlAttributes(reader);
			ReadXmlElements(reader);
		}

		protected virtual void ReadXmlElements(XmlReader reader)
		{
		}

		protected virtual void ReadXmlAttributes(XmlReader reader)
		{
		}

		public void WriteXml(XmlWriter writer)
		{
			// XmlWriter needs attributes written before any child elements of the same element.
			WriteXmlAttributes(writer);
			WriteXmlElements(writer);
		}

		protected virtual void WriteXmlElements(XmlWriter writer)
		{
		}

		protected virtual void WriteXmlAttributes(XmlWriter writer)
		{
		}

		public virtual void ClearSendBuffer()
		{
			if (DownwardsFilter != null)
			{
				DownwardsFilter.ClearSendBuffer();
			}
		}
	}
}
