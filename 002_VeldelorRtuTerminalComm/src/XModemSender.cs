using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldelor.RtuTerminal.Comm
{
  /// <summary>
  /// Sends data using the XModem protocol.
  /// </summary>
  /// <remarks>
  /// Only supports XModem (one byte checksum).
  /// </remarks>
  public class XModemSender : XModemFilter
  {
    IEnumerable<byte> mDataToSend;
    int mLastSectorNumber;
    XModemSenderState mCurrentState;
    bool mHasBeenFlushed;

    /// <summary>
    /// Creates a new XModem sender object.
    /// </summary>
    public XModemSender()
    {
      mLastSectorNumber = 0;
      mCurrentState = XModemSenderState.WaitingForInitialNAK;
      mHasBeenFlushed = false;
    }

    /// <summary>
    /// Flushes the sender.
    /// </summary>
    /// Since the buffered data might not fit exactly in 128-character blocks
    /// send buffer is padded with LF-characters until we have complete sections of 
    /// 128 characters.
    public override void FlushSender()
    {
      // Flushing is done only once per transfer, since each flush sends EOT after the remaining
      // blocks; Initialize allows it again.
      if (mHasBeenFlushed)
        return;

      /* Pad buffer with LF:s until all sectors have
       * complete packets. */
      int charsToFillWith = (SEND_SIZE - Buffer.Count % SEND_SIZE) % SEND_SIZE;
      for (int fillInd = 0; fillInd < charsToFillWith; fillInd++)
        Buffer.Add((byte) '\n');

      mHasBeenFlushed = true;
      SendNextData();
    }

    /// <summary>
    /// Handles the send operation.
    /// </summary>
    /// <param name="data">The data to send.</param>
    /// <returns>
    /// Always <c>null</c>.
    /// </returns>
    public override IEnumerable<byte> HandleSend(IEnumerable<byte> data)
    {
      Buffer.AddRange(data);
      if (!SendNextData())
        OnAvailable();
      return null;
    }

    private bool SendNextData()
    {
      if (IsAvailable)
      {
        if (Buffer.Count >= SEND_SIZE)
        {
          /* Send complete block. */
          List<byte> newData = new List<byte>();
          newData.Add(SOH);

          // Package header
          mLastSectorNumber = (mLastSectorNumber + 1) % 256;
          newData.Add((byte)mLastSectorNumber);
          newData.Add((byte)(255 - mLastSectorNumber));

          // Data
          newData.AddRange(Buffer.Take(SEND_SIZE));
          Buffer.RemoveRange(0, SEND_SIZE);

          // Checksum
          newData.Add(CalculateCheckSum(newData));

          // Set up state machin for Ack or Nack
          mDataToSend = newData.ToArray();
          mCurrentState = XModemSenderState.WaitingForACK;
          SendDataDown(mDataToSend);
          base.FlushSender();
          return true;
        }
        else if (mHasBeenFlushed)
        {
          /* Send end of transmission */
          mDataToSend = new byte[] { EOT };
          mCurrentState = XModemSenderState.WaitingForEOTACK;
          SendDataDown(mDataToSend);
          base.FlushSender();
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Resets the sender for a new transfer.
    /// </summary>
    public void Initialize()
    {
      mHasBeenFlushed = false;
      mLastSectorNumber = 0;
      mCurrentState = XModemSenderState.WaitingForInitialNAK;
    }

    /// <summary>
    /// Does not do anything.
    /// </summary>
    public override void FlushReceiver()
    {
    }

    /// <summary>
    /// Handles the receive operation.
    /// </summary>
    /// <param name="data">Data received</param>
    /// <returns>Nothing</returns>
    public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
    {
      if (data.Count() > 0)
      {
        switch (mCurrentState)
        {
          case XModemSenderState.WaitingForInitialNAK:
            // Only the last received byte is checked, so noise before the receiver's NAK is
            // ignored.
            if (data.Last() == NAK)
            {
              OnAvailable();
            }
            break;
          case XModemSenderState.WaitingForACK:
            {
              if (data.Last() == ACK)
              {
                if (!SendNextData())
                  OnAvailable();
              }
              else if (data.Last() == NAK)
              {
                SendDataDown(mDataToSend);
                base.FlushSender();
              }
            }
            break;
          case XModemSenderState.WaitingForEOTACK:
            {
              if (data.Last() == ACK)
              {
                mCurrentState = XModemSenderState.Complete;
                OnComplete();
              }
            }
            break;
          default:
            break;
        }
      }
      return null;
    }

    /// <summary>
    /// Signals the upper layer that the sender is available.
    /// </summary>
    protected void OnAvailable()
    {
      // Signal byte 1 means available and 3 means complete; the layer above reads these values
      // rather than real data.
      ReceiveDataUp(new byte[] { 1 });
    }

    /// <summary>
    /// Signals the upper layer that the transfer is complete.
    /// </summary>
    protected void OnComplete()
    {
      ReceiveDataUp(new byte[] { 3 });
    }

    /// <summary>
    /// Clears the send buffer.
    /// </summary>
    public override void ClearSendBuffer()
    {
      Buffer.Clear();
      base.ClearSendBuffer();
    }
  }
}
