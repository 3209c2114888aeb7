using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Veldelor.RtuTerminal.Comm
{
	/// <summary>
	/// Collects bytes from below into blocks, answers the sender with ACK or NAK, and passes only
	/// the 128-byte payload up.
	/// </summary>
	public class XModemReceiver : XModemFilter
	{
		public const int MAX_NAK = 20;

		private bool mTransferBegun;
		private int mReceivedSectorNumber;
		private XModemReceiverState mCurrentState = XModemReceiverState.Uninitialized;
		private int mNAKTries = 0;
		private Timer mTmrSendNewNAK;
		private object mLockObject = new object();

		public XModemReceiver() : base()
		{
			// The timer is created stopped and is armed only by SendInitialNAK.
			mTmrSendNewNAK = new Timer((obj) => { SendInitialNAK(); }, null, Timeout.Infinite, Timeout.Infinite);
		}


		public override void FlushSender()
		{
			base.FlushSender();
		}

		public void Initialize()
		{
			mTransferBegun = false;
			mNAKTries = 0;
			// XMODEM numbers blocks from 1.
			mReceivedSectorNumber = 1;
			SendInitialNAK();
			mCurrentState = XModemReceiverState.WaitingForData;
		}

		public override IEnumerable<byte> HandleSend(IEnumerable<byte> data)
		{
			// Replies are driven from above, answering the block just passed up. A leading SOH moves
			// the expected block number on (255 wraps to 0) and sends ACK, and 0x02 sends NAK. Any
			// other byte throws and is reported through ReceiveError. Returning null means nothing
			// passes further down.
			if (data.Count() > 0 && mCurrentState == XModemReceiverState.WaitingToSendACK)
			{
				byte firstSentByte = data.ElementAt(0);
				switch (firstSentByte)
				{
					case SOH:
						mReceivedSectorNumber = (mReceivedSectorNumber + 1) % 256;
						SendACK();
						break;
					case 0x02:
						SendNAK();
						break;
					default:
						throw new Exception("Unrecognized control character sent.");
				}
			}
			return null;
		}

		#region Receive
		/// <summary>
		/// Flushes the receiver.
		/// </summary>
		public override void FlushReceiver()
		{
			base.FlushReceiver();
		}

		/// <summary>
		/// Handle the received data.
		/// </summary>
		/// <param name="data">The received data.</param>
		/// <returns>The data payload sent from received control bytes.</returns>
		public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
		{
			lock (mLockObject)
			{
				Buffer.AddRange(data);
				CheckData();
				return null;
			}
		}

		/// <summary>
		/// Handle the buffered data.
		/// </summary>
		private void CheckData()
		{
			if (Buffer.Count > 0)
			{
				mTransferBegun = true;
				// Chech attempted to receive an update.
				if (Buffer.Count >= 132)
				{
					// Only whole 132-byte blocks are taken: SOH, block number, 255 minus the block
					// number, 128 payload bytes and the checksum byte. A shorter tail stays
					// buffered for the next receive.
					while (Buffer.Count >= 132)
					{
						byte[] block = Buffer.Take(132).ToArray();
						Buffer.RemoveRange(0, 132);
						// The state must be WaitingForData, so a block that arrives before the
						// layer above has answered the previous one is NAKed.
						if (block.ElementAt(0) == SOH && block.ElementAt(1) == mReceivedSectorNumber && block.ElementAt(2) == 255 - mReceivedSectorNumber && mCurrentState == XModemReceiverState.WaitingForData)
						{
							byte checkSum = CalculateCheckSum(block.Take(131));
							if (block.ElementAt(131) == checkSum)
							{
								mCurrentState = XModemReceiverState.WaitingToSendACK;
								ReceiveDataUp(block.Skip(3).Take(SEND_SIZE).ToArray());
							}
							else
							{
								SendNAK();
							}
						}
						else
						{
							SendNAK();
						}
					}
				}
				else if (Buffer[0] == EOT)
				{
					// EOT and CAN are only looked for when fewer than 132 bytes are buffered, and
					// only at the start of the buffer; each is taken from it, so it is answered once.
					Buffer.RemoveAt(0);
					SendACK();
					ReceiveDataUp(new byte[] { 0x03 });
				}
				else if (Buffer[0] == CAN)
				{
					Buffer.RemoveAt(0);
					ReceiveDataUp(new byte[] { 0x04 });
				}
			}
		}

		#endregion

		/// <summary>
		/// Shares the lock with HandleReceive so the timer thread cannot interleave with block
		/// handling. A NAK is resent every 500 ms until data arrives. After MAX_NAK tries, EOT is
		/// passed upward instead.
		/// </summary>
		private void SendInitialNAK()
		{
			lock (mLockObject)
			{
				mNAKTries++;
			if (mNAKTries <= MAX_NAK)
			{
				if (!mTransferBegun)
				{
					SendDataDown(new byte[] { NAK });
					mCurrentState = XModemReceiverState.WaitingForData;
					mTmrSendNewNAK.Change(500, Timeout.Infinite);
				}
			}
			else
				{
					ReceiveDataUp(new byte[] { EOT });
				}
			}
		}

		private void SendACK()
		{
			SendDataDown(new byte[] { ACK });
			mCurrentState = XModemReceiverState.WaitingForData;
		}

		private void SendNAK()
		{
			SendDataDown(new byte[] { NAK });
			mCurrentState = XModemReceiverState.WaitingForData;
		}

		public override void ClearSendBuffer()
		{
			base.ClearSendBuffer();
		}

	}
}
