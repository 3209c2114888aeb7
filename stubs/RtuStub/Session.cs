// Stand-in for the RTU device, for running and testing the terminal here; not the project's own
// code. A Session is one connection to the RTU: its line discipline (echo, Enter, backspace), its
// prompts and its Forth words. The DOS commands are in Dos.cs and file transfer in XModem.cs.
namespace RtuStub
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    internal sealed partial class Session
    {
        /// <summary>What ReadByte returns when nothing arrived in time.</summary>
        private const int TimedOut = -1;
        private const int EndOfInput = -2;

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly Stream mInputStream;
        private readonly Stream mOutputStream;
        private readonly BlockingCollection<int> mInput = new BlockingCollection<int>();
        private readonly StringBuilder mPending = new StringBuilder();
        private readonly bool mForth;
        private readonly int mStation;
        private volatile bool mClosed;
        /// <summary>The Forth buffers made by CREATE: name, capacity and text.</summary>
        private readonly Dictionary<string, KeyValuePair<int, StringBuilder>> mBuffers =
            new Dictionary<string, KeyValuePair<int, StringBuilder>>(StringComparer.OrdinalIgnoreCase);

        public Session(Stream input, Stream output, string folder, bool forth, int station)
        {
            mInputStream = input;
            mOutputStream = output;
            mRoot = folder;
            mForth = forth;
            mStation = station;
        }

        private string Prompt
        {
            get { return mForth ? "forth>" : DosPath(mCwd) + ">"; }
        }

        /// <summary>Serves the session until the input ends or Close is called.</summary>
        public void Run()
        {
            Thread reader = new Thread(ReadInput) { IsBackground = true, Name = "RTU stand-in input" };
            reader.Start();
            try
            {
                StringBuilder line = new StringBuilder();
                bool afterCr = false;
                while (true)
                {
                    int b = ReadByte(Timeout.Infinite);
                    // CR is Enter and an LF right after it is dropped; a lone LF is Enter too, as
                    // FindSerial's WriteLine sends just "\n" under Mono.
                    if (b == '\r' || (b == '\n' && !afterCr))
                    {
                        Enter(line.ToString().Trim());
                        line.Clear();
                    }
                    else if (b == '\b' || b == 0x7F)
                    {
                        if (line.Length > 0)
                        {
                            line.Length--;
                            Write("\b \b");
                        }
                    }
                    else if (b >= ' ' || b == '\t')
                    {
                        // Other control bytes (ESC, CAN, stray XModem bytes) are ignored.
                        line.Append((char)b);
                        Write(new[] { (byte)b });
                    }
                    afterCr = b == '\r';
                }
            }
            catch (EndOfStreamException)
            {
            }
        }

        /// <summary>Ends the session from another thread; the caller closes the streams.</summary>
        public void Close()
        {
            mClosed = true;
            mInput.Add(EndOfInput);
        }

        private void ReadInput()
        {
            byte[] buffer = new byte[1024];
            try
            {
                int count;
                while (WaitForInput() && (count = mInputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                        mInput.Add(buffer[i]);
                }
            }
            catch (Exception)
            {
            }
            mInput.Add(EndOfInput);
        }

        /// <summary>
        /// Waits until a device has input, or returns false once the session is closed: a read
        /// blocked on a device does not end when the device is closed, and would take the next
        /// byte from a later session on it.
        /// </summary>
        private bool WaitForInput()
        {
            FileStream device = mInputStream as FileStream;
            if (device == null)
                return true;
            PollFd[] poll = { new PollFd { Fd = (int)device.SafeFileHandle.DangerousGetHandle(), Events = 1 } };
            while (!mClosed)
            {
                if (Poll(poll, 1, 200) != 0)
                    return true;
            }
            return false;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", EntryPoint = "poll")]
        private static extern int Poll([In, Out] PollFd[] fds, uint count, int timeoutMilliseconds);

        /// <summary>The next received byte, or TimedOut; throws EndOfStreamException at the end.</summary>
        private int ReadByte(int timeoutMilliseconds)
        {
            int b;
            if (!mInput.TryTake(out b, timeoutMilliseconds))
                return TimedOut;
            if (b == EndOfInput)
            {
                mInput.Add(EndOfInput);
                throw new EndOfStreamException();
            }
            return b;
        }

        private void Write(string text)
        {
            Write(Latin1.GetBytes(text));
        }

        /// <summary>Sends the bytes as one write.</summary>
        private void Write(byte[] data)
        {
            try
            {
                mOutputStream.Write(data, 0, data.Length);
                mOutputStream.Flush();
            }
            catch (Exception e)
            {
                throw new EndOfStreamException("The connection closed", e);
            }
        }

        /// <summary>Adds a line to the output sent at the next Flush.</summary>
        private void Print(string line)
        {
            mPending.Append(line).Append("\r\n");
        }

        private void Flush()
        {
            if (mPending.Length > 0)
                Write(mPending.ToString());
            mPending.Clear();
        }

        /// <summary>
        /// Runs an entered line: its echoed "\r\n", its output and the prompt go out as one write.
        /// </summary>
        private void Enter(string line)
        {
            mPending.Append("\r\n");
            bool prompt;
            try
            {
                prompt = mForth ? Forth(line) : Dos(line);
            }
            catch (Exception e) when (!(e is EndOfStreamException))
            {
                Print("General failure");
                prompt = true;
            }
            if (prompt)
                mPending.Append(Prompt);
            Flush();
        }

        /// <summary>
        /// The Forth words the terminal uses: the rtucmd buffer words PromptArgumentCommand sends
        /// for DOS-only commands, "N .reg", and dir, cd and X: as at the DOS prompt.
        /// </summary>
        private bool Forth(string line)
        {
            const RegexOptions options = RegexOptions.IgnoreCase;
            Match m;
            if (line.Length == 0)
                return true;
            if ((m = Regex.Match(line, @"^CREATE\s+(\S+)\s+(\d+)\s+ALLOT(\s+\1\s+\2\s+ERASE)?$", options)).Success)
            {
                mBuffers[m.Groups[1].Value] =
                    new KeyValuePair<int, StringBuilder>(int.Parse(m.Groups[2].Value), new StringBuilder());
            }
            else if ((m = Regex.Match(line, "^\"\" (.*)\"\\s+(\\S+)\\s+\\$\\+$")).Success)
            {
                // "" text" name $+ appends the text between the word "" and the closing quote.
                KeyValuePair<int, StringBuilder> buffer;
                if (!mBuffers.TryGetValue(m.Groups[2].Value, out buffer))
                    Print("? " + m.Groups[2].Value + " undefined word");
                else if (buffer.Value.Length + m.Groups[1].Length > buffer.Key)
                    Print("? buffer overflow");
                else
                    buffer.Value.Append(m.Groups[1].Value);
            }
            else if ((m = Regex.Match(line, @"^root-buff\s+(\S+)\s+\$dos\s+drop$", options)).Success)
            {
                KeyValuePair<int, StringBuilder> buffer;
                if (!mBuffers.TryGetValue(m.Groups[1].Value, out buffer))
                {
                    Print("? " + m.Groups[1].Value + " undefined word");
                    return true;
                }
                // The buffer holds the command interpreter's arguments: "/c " and the command.
                return Dos(Regex.Replace(buffer.Value.ToString(), @"^\s*/c\s", "", options).Trim());
            }
            else if ((m = Regex.Match(line, @"^FORGET\s+(\S+)$", options)).Success)
            {
                if (!mBuffers.Remove(m.Groups[1].Value))
                    Print("? " + m.Groups[1].Value + " undefined word");
            }
            else if ((m = Regex.Match(line, @"^(\d+)\s+\.reg$", options)).Success)
            {
                // Register 100 holds the station number; the stand-in has no other registers set.
                Print("reg " + m.Groups[1].Value + " = " + (m.Groups[1].Value == "100" ? mStation : 0));
            }
            else if (Regex.IsMatch(line, @"^(dir|cd|chdir)\b|^[a-z]:$", options))
            {
                return Dos(line);
            }
            else
            {
                Print("? " + line.Split(' ', '\t')[0] + " undefined word");
            }
            return true;
        }
    }
}
