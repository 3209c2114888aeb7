// Stand-in for the RTU device, for running and testing the terminal here; not the project's own
// code. The RTU's TRANSFER command: XModem with a one-byte checksum and 128-byte blocks,
// /R receives a file from the PC and /S sends one to it (/Q, quiet, changes nothing here).
namespace RtuStub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    internal sealed partial class Session
    {
        private const byte Soh = 0x01;
        private const byte Eot = 0x04;
        private const byte Ack = 0x06;
        private const byte Nak = 0x15;
        private const byte Can = 0x18;
        /// <summary>What fills the last block of a file sent to the PC.</summary>
        private const byte Pad = 0x1A;

        private bool Transfer(string args)
        {
            bool receive = false, send = false;
            List<string> rest = new List<string>();
            foreach (string arg in args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string flag = arg.ToUpperInvariant();
                if (flag == "/R")
                    receive = true;
                else if (flag == "/S")
                    send = true;
                else if (flag != "/Q")
                    rest.Add(arg);
            }
            if (receive == send || rest.Count != 1)
            {
                Print("Usage: TRANSFER /R|/S [/Q] file");
                return true;
            }
            List<string> names = Resolve(rest[0]);
            if (names == null)
                return true;
            return receive ? ReceiveFile(names) : SendFile(names);
        }

        /// <summary>
        /// TRANSFER /R: NAKs every 2 s until a block comes, ACKs good blocks (again for a repeated
        /// one), NAKs bad ones, ACKs EOT alone and stores the blocks as received, padding
        /// included. CAN ends it with no prompt; the CR the PC sends after its CANs brings one.
        /// </summary>
        private bool ReceiveFile(List<string> names)
        {
            string path = HostPath(names);
            if (names.Count == 0 || Directory.Exists(path) || !Directory.Exists(Path.GetDirectoryName(path)))
            {
                Print("Path not found");
                return true;
            }
            Flush();
            MemoryStream data = new MemoryStream();
            byte expected = 1;
            bool started = false;
            int tries = 0;
            Write(new[] { Nak });
            while (true)
            {
                int b = ReadByte(started ? 10000 : 2000);
                if (b == TimedOut)
                {
                    if (++tries >= (started ? 10 : 30))
                    {
                        Print("");
                        Print("Transfer timed out");
                        return true;
                    }
                    Write(new[] { Nak });
                }
                else if (b == Can)
                {
                    return false;
                }
                else if (b == Eot)
                {
                    Write(new[] { Ack });
                    File.WriteAllBytes(path, data.ToArray());
                    Thread.Sleep(150);
                    Print("");
                    return true;
                }
                else if (b == Soh)
                {
                    started = true;
                    tries = 0;
                    byte[] block = ReadBlock();
                    if (block == null || block[0] + block[1] != 255 || Sum(block, 2) != block[130])
                    {
                        Write(new[] { Nak });
                    }
                    else if (block[0] == expected)
                    {
                        data.Write(block, 2, 128);
                        expected++;
                        Write(new[] { Ack });
                    }
                    else
                    {
                        Write(new[] { block[0] == (byte)(expected - 1) ? Ack : Nak });
                    }
                }
            }
        }

        /// <summary>
        /// TRANSFER /S: a "Sending" line, then nothing until the PC's NAK; each block is sent
        /// until ACKed (again on NAK or after 10 s), then EOT until ACKed, then the prompt.
        /// </summary>
        private bool SendFile(List<string> names)
        {
            string path = HostPath(names);
            if (!File.Exists(path))
            {
                Print("File not found");
                return true;
            }
            byte[] data = File.ReadAllBytes(path);
            Print(string.Format("Sending {0}, {1:N0} bytes", DosPath(names), data.Length));
            Flush();
            int reply = Await(60000, Nak);
            if (reply == Can)
                return false;
            if (reply == TimedOut)
            {
                Print("Transfer timed out");
                return true;
            }
            int blocks = (data.Length + 127) / 128;
            for (int i = 0; i <= blocks; i++)
            {
                byte[] frame = i < blocks ? Frame(data, i) : new[] { Eot };
                for (int tries = 0; reply != Ack; tries++)
                {
                    if (tries == 10)
                    {
                        Print("");
                        Print("Transfer failed");
                        return true;
                    }
                    Write(frame);
                    reply = Await(10000, Ack, Nak);
                    if (reply == Can)
                        return false;
                }
                reply = TimedOut;
            }
            Print("");
            return true;
        }

        /// <summary>The 131 bytes after a SOH, or null when they stop coming.</summary>
        private byte[] ReadBlock()
        {
            byte[] block = new byte[131];
            for (int i = 0; i < block.Length; i++)
            {
                int b = ReadByte(1000);
                if (b == TimedOut)
                    return null;
                block[i] = (byte)b;
            }
            return block;
        }

        private static byte[] Frame(byte[] data, int index)
        {
            byte[] frame = new byte[132];
            frame[0] = Soh;
            frame[1] = (byte)(index + 1);
            frame[2] = (byte)(255 - frame[1]);
            for (int i = 0; i < 128; i++)
            {
                int at = index * 128 + i;
                frame[3 + i] = at < data.Length ? data[at] : Pad;
            }
            frame[131] = Sum(frame, 3);
            return frame;
        }

        /// <summary>The checksum: the sum of the 128 data bytes from start, modulo 256.</summary>
        private static byte Sum(byte[] bytes, int start)
        {
            int sum = 0;
            for (int i = start; i < start + 128; i++)
                sum += bytes[i];
            return (byte)sum;
        }

        /// <summary>Waits for one of the wanted bytes or CAN, skipping others; TimedOut if none came.</summary>
        private int Await(int timeoutMilliseconds, params int[] wanted)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                int b = ReadByte(Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));
                if (b == TimedOut || b == Can || wanted.Contains(b))
                    return b;
            }
        }
    }
}
