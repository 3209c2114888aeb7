/*
 * Holds the XModem control bytes, the 128-byte block size and the byte buffer that XModem filters
 * share, and computes the one-byte checksum a block carries.
 */
using System;
using System.Collections.Generic;

namespace Veldelor.RtuTerminal.Comm
{
	public abstract class XModemFilter : Filter
	{
		public const int CANCEL_BYTES = 50;
		public const byte NAK = 0x15;
		public const byte SOH = 0x01;
		public const byte ACK = 0x06;
		public const byte EOT = 0x04;
		public const byte CAN = 0x18;
		public const byte SPB = 0x0A;
		public const int SEND_SIZE = 128;

		public XModemFilter()
			: base()
		{
			Buffer = new List<byte>();
		}
		/// <summary>
		/// One element per byte.
		/// </summary>
		public List<byte> Buffer { get; private set; }

		public byte CalculateCheckSum(IEnumerable<byte> data)
		{
			byte checkSum = 0x0;
			foreach (byte b in data)
			{
				// The sum wraps modulo 256, e.g. 0xF0 + 0x20 gives 0x10.
				checkSum = (byte)((checkSum + b) % 256);
			}
			return checkSum;
		}
	}
}
