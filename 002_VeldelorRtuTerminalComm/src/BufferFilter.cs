using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Veldelor.RtuTerminal.Comm
{
	/// <summary>
	/// Paces output: at most NUMBER_OF_ECHO_BYTES echoed bytes are in flight. The next byte goes
	/// out only after its echo arrives or its entry times out.
	/// </summary>
	public class BufferFilter : Filter
	{
		// Since the uChipV2 doesn't accept line delimiters and has
		// no function to send back the received char.
		// This will will be one.
		public const int NUMBER_OF_ECHO_BYTES = 1;

		public const long BYTE_TIMEOUT = 50;


		readonly Queue<byte> mDataToSend;
		readonly List<KeyValuePair<DateTime, byte>> mEchoBytes;

		public BufferFilter()
			: base()
		{
			mDataToSend = new Queue<byte>();
			mEchoBytes = new List<KeyValuePair<DateTime, byte>>();
			mByteTimeoutTimer = new Timer(TimeOutCallback, null, Timeout.Infinite, Timeout.Infinite);
		}

		public int BytesInTransit { get { return mEchoBytes.Count; } }

		private Timer mByteTimeoutTimer = null;
		private void TimeOutCallback(object state)
		{
			lock (mEchoBytes)
				mEchoBytes.Clear();
			CheckToSend();
		}

		private void SetTimeoutTimer()
		{
			lock (mByteTimeoutTimer)
				mByteTimeoutTimer.Change(BYTE_TIMEOUT, 0);
		}

		public override void ClearSendBuffer()
		{
			// The queue is shared with the timer's CheckToSend, which holds the echo list's lock.
			lock (mEchoBytes)
			{
				mDataToSend.Clear();
				mEchoBytes.Clear();
			}
			base.ClearSendBuffer();
		}

		public override void FlushSender()
		{
			// The queue is copied and cleared first because SendData goes back into HandleSend,
			// which queues the bytes again.
			IEnumerable<byte> dataToSend;
			lock (mEchoBytes)
			{
				dataToSend = mDataToSend.ToArray();
				mDataToSend.Clear();
				mEchoBytes.Clear();
			}
			SendData(dataToSend);
		}

		public override IEnumerable<byte> HandleSend(IEnumerable<byte> data)
		{
			// Queued under the echo list's lock, which the timer's CheckToSend holds while it
			// takes bytes from the queue.
			lock (mEchoBytes)
			{
				foreach (var d in data)
				{
					mDataToSend.Enqueue(d);
				}
			}
			CheckToSend();
			// An empty result stops the base class from sending anything itself, since CheckToSend
			// has already sent what was allowed.
			return new byte[0];
		}

		public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
		{
			IEnumerable<byte> newData = data;
			lock (mEchoBytes)
			{
				if (mEchoBytes.Count > 0)
				{
					// Take away the echo by comparing.
					while (mEchoBytes.Count > 0)
					{
						KeyValuePair<DateTime, byte> echo = mEchoBytes[0];
						newData = newData.SkipWhile(bt => !bt.Equals(echo.Value));
						if (newData.FirstOrDefault() != echo.Value)
						{
							break;
						}
						mEchoBytes.RemoveAt(0);
					}
				}
			}
			CheckToSend();
			return data;
		}

		private void RemoveOldBytes()
		{
			lock (mEchoBytes)
			{
				// Entries older than 50 ms are dropped, so a lost echo holds up sending for at
				// most that long.
				DateTime timeOut = DateTime.Now.AddMilliseconds(-BYTE_TIMEOUT);
				KeyValuePair<DateTime, byte>[] echos = mEchoBytes.Where(val => val.Key < timeOut).ToArray();
				foreach (var echo in echos)
				{
					mEchoBytes.Remove(echo);
				}
			}
		}

		private void CheckToSend()
		{
			RemoveOldBytes();
			lock (mEchoBytes)
			{
				// This all has to be done every iteration
				// because the methods called may alter our
				// buffer.
				List<byte> dataToSend = new List<byte>();

				while (mDataToSend.Count > 0)
				{
					// Wait until we have read them.
					if (mEchoBytes.Count >= NUMBER_OF_ECHO_BYTES)
						break;

					byte newByte = mDataToSend.Dequeue();
					// Only letters and digits wait for an echo. With "\rA" both bytes go out
					// together, but with "A\r" the '\r' waits until 'A' is cleared.
					if (Char.IsLetterOrDigit((char)newByte))
						mEchoBytes.Add(new KeyValuePair<DateTime, byte>(DateTime.Now, newByte));
					dataToSend.Add(newByte);
				}
				SendDataDown(dataToSend);
				// The timer is one-shot (period 0), so the remaining queue is retried 50 ms later
				// even if no echo arrives.
				if (mDataToSend.Count > 0)
					SetTimeoutTimer();
			}
		}
	}
}
