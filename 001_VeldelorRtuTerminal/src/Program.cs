/*
 * Runs a console terminal that takes command characters from the keyboard or from a stack of
 * redirected text readers and feeds them one at a time to a command handler, while received bytes
 * are written to standard output. Main reads the config path, an optional startup command and the
 * echo flag from the arguments and passes them to StdIOMain.Start. Start loads the configuration,
 * falling back to defaults on any failure, then stacks a delegate filter, a tracer, an info filter
 * and a buffer above the link's top filter. It wires the command-handler events and polls for
 * characters until an exit request sets mExit. ConsoleReceiveFunc and HandleFileReaders both take
 * mLockObj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace Veldelor.RtuTerminal
{
    using System.Reflection;

    class Program
    {
        static void Main(string[] arguments)
        {
            // SkipWhile leaves "/s" as the first element, so ElementAtOrDefault(1) is the argument
            // after it, or null when "/s" is absent or last; for example "/s site.rtc" gives
            // "site.rtc".
            string configFilePath = arguments.SkipWhile(str => !"/s".Equals(str)).ElementAtOrDefault(1);

            // "/cmd X" becomes "X\r\n\quit\r\n", so the command runs and then the terminal quits;
            // "/read F" becomes "\read F\r\n" with no quit appended. "/cmd" wins when both are
            // given, and with neither the command is null and only the keyboard is read.
            var command = arguments.Any(str => "/cmd".Equals(str))
                                         ? string.Format("{0}{1}{2}{1}", arguments.SkipWhile(str => !"/cmd".Equals(str)).ElementAtOrDefault(1), "\r\n", "\\quit")
                                         : arguments.Any(str => "/read".Equals(str))
                                               ? string.Format("\\read {0}{1}", arguments.SkipWhile(str => !"/read".Equals(str)).ElementAtOrDefault(1), "\r\n")
                                               : null;

            // Echo stays on unless "/noecho" appears anywhere in the arguments.
            bool echoCommands = !arguments.Any(str => "/noecho".Equals(str));
            var app = new StdIOMain();
            app.Start(configFilePath, command, echoCommands);
        }
    }

    public class StdIOMain
    {
        public const string DEFAULT_CONFIG = "default.rtc";
        private bool mExit;
        private Stream mOutput;
        /// <summary>
        /// The top reader is the active input source; the keyboard is read only when the stack is
        /// empty.
        /// </summary>
        private Stack<StreamReader> mRedirReaders;
        private object mLockObj;
        public StdIOMain()
        {
            mLockObj = new object();
            mRedirReaders = new Stack<StreamReader>();
            OriginalDirectory = Environment.CurrentDirectory;
        }

        public string OriginalDirectory { get; set; }

        public void Start(string configPath, string command, bool echoCommands)
        {
            // Without a given path, default.rtc beside the entry assembly is used rather than one
            // in the current directory.
            var configFilePath = string.IsNullOrEmpty(configPath)
                                     ? System.IO.Path.Combine(
                                         System.IO.Path.GetDirectoryName(
                                             Assembly.GetEntryAssembly().Location),
                                         DEFAULT_CONFIG) : configPath;
            var configFile = new Controls.ConfigFileHandler(configFilePath);
            // Configure physical layer

            try
            {
                configFile.Load();
                // Load gives a null link section when that section cannot be read.
                if (configFile.Comm == null) throw new InvalidDataException("No link section");
            }
            catch (Exception)
            {
                // Any load failure, including the missing link section, replaces the link,
                // terminal and extra-info settings with new defaults so the rest of Start can run;
                // the message is printed and startup continues.
                configFile.Comm = new Comm.CommunicationsHandler();
                configFile.Terminal = new Controls.TerminalConfig();
                configFile.ExtraInfo = new Comm.ExtraInfoFilter(Encoding.UTF8);
                Console.WriteLine("Error loading the configuration document. Run the Terminal to save configuration.");
            }

            var comm = configFile.Comm;

            // The downward chain is targetDef, commandTracer, commandInfo, buffer and then the
            // link's top filter, each set as the previous filter's DownwardsFilter.
            var targetDef = new Comm.DelegateFilter(null,
                             null,
                             null,
                             null,
                             null);

            mOutput = Console.OpenStandardOutput();
            // This pass-through receiver is replaced by ConsoleReceiveFunc later in Start, before
            // any input is read.
            targetDef.ReceiveFunc +=
                bytes =>
                    {
                        return bytes;
                    };
            targetDef.HandleErrorFunc = ErrorFunc;

            Comm.TracerFilter commandTracer = new Comm.TracerFilter("");
            targetDef.DownwardsFilter = commandTracer;

            Comm.ExtraInfoFilter commandInfo = new Comm.ExtraInfoFilter(Encoding.UTF8);
            commandTracer.DownwardsFilter = commandInfo;

            Comm.BufferFilter buffer = new Comm.BufferFilter();
            commandInfo.DownwardsFilter = buffer;

            // Get Target Lastly to catch transmitted frames
            buffer.DownwardsFilter = comm.TopFilter;

            // Incoming data from the link enters the chain at the buffer by default.
            comm.DefaultUpwardsFilter = buffer;

            // Attach the command processing filter
            var cmdHandler = new Comm.CommandHandler(comm, Encoding.ASCII);
            cmdHandler.ExitRequested += cmdHandler_ExitRequested;
            cmdHandler.EchoCommands = echoCommands;
            cmdHandler.SwitchStreamRequested += cmdHandler_SwitchStreamRequested;

            cmdHandler.SwitchDir += cmdHandler_SwitchDir;

            // The handler gets the same tracer and info instances that sit in the chain.
            cmdHandler.Tracer = commandTracer;
            cmdHandler.Info = commandInfo;

            targetDef.ReceiveFunc = ConsoleReceiveFunc;

            if (!string.IsNullOrEmpty(command))
            {
                // The startup command is wrapped in an in-memory reader on the reader stack, so
                // ReadChar serves it before the keyboard; flushing and resetting Position to 0
                // lets the reader start at its first character.
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(command);
                writer.Flush();
                stream.Position = 0;
                PushReader(new System.IO.StreamReader(stream));
            }

            // Handle incoming commands
            while (mExit == false)
            {
                char charValue;
                var success = ReadChar(out charValue);
                if (success)
                {
                    cmdHandler.DoState(charValue);
                    // After each character, the loop sleeps in 10 ms steps until the handler
                    // reports ReadyForMore, so a command completes before the next character is
                    // fed.
                    while (!cmdHandler.ReadyForMore())
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                }
                System.Threading.Thread.SpinWait(10);
            }
        }

        private void cmdHandler_SwitchDir(object sender, Technology.ValueEventArgs<string> e)
        {
            // An empty value or "." returns to the directory recorded at construction; any other
            // value is applied as given, so relative paths resolve against the current directory.
            if (string.IsNullOrEmpty(e.Value) || string.Equals(e.Value.Trim(), "."))
            {
                Environment.CurrentDirectory = OriginalDirectory;
            }
            else
            {
                Environment.CurrentDirectory = e.Value;
            }
        }

        private bool ReadChar(out char outChar)
        {
            // Exhausted readers are popped and closed from the top until one still has data, so a
            // nested script's parent resumes when the script ends.
            while (mRedirReaders.Count > 0)
            {
                if (!mRedirReaders.Peek().EndOfStream)
                {
                    break;
                }
                var reader = mRedirReaders.Pop();
                reader.Close();
            }

            outChar = '\0';
            if (mRedirReaders.Count == 0)
            {
                // With no readers left, the keyboard is polled without blocking; false with '\0'
                // means no character is available yet.
                if (Console.KeyAvailable)
                {
                    var key = Console.ReadKey(true);
                    // Enter ends a line with CR, as the command handler expects; Mono gives LF.
                    outChar = key.Key == ConsoleKey.Enter ? '\r' : key.KeyChar;
                    return true;
                }
                else
                {
                    outChar = '\0';
                    return false;
                }
            }

            char[] charBuffer = new char[1];
            // Reads exactly one character from the top reader.
            var result = mRedirReaders.Peek().Read(charBuffer, 0, 1);
            if (result > 0)
            {
                outChar = charBuffer[0];
                return true;
            }
            outChar = '\0';
            return false;
        }

        private void OpTimeout(object state)
        {
            // Ticks the link's current operation when the state is a CommunicationsHandler; a null
            // state or no current operation does nothing.
            if (state != null)
            {
                var c = (Comm.CommunicationsHandler)state;
                if (c.CurrentOperation != null)
                {
                    c.CurrentOperation.Tick();
                }
            }
        }
        private IEnumerable<byte> ConsoleReceiveFunc(IEnumerable<byte> bytes)
        {
            lock (mLockObj)
            {
                // Bytes are written to standard output under the lock and passed on unchanged; the
                // sequence is enumerated twice, once by ToArray and once by Count.
                mOutput.Write(bytes.ToArray(), 0, bytes.Count());
            }
            return bytes;
        }

        private bool ErrorFunc(Comm.FilterException ex)
        {
            // Filter exceptions are printed to standard error with a "!!!" prefix.
            Console.Error.WriteLine("!!! {0}", ex.Message);
            return true;
        }

        private void cmdHandler_SwitchStreamRequested(object sender, Technology.ValueEventArgs<string> e)
        {
            HandleFileReaders(e.Value);
        }

        private void HandleFileReaders(string value)
        {
            lock (mLockObj)
            {
                // String.Format turns null into "", so a null value takes this branch before
                // value.Equals is reached. Null, blank or ".." pops and closes only the top
                // reader, doing nothing on an empty stack, while "\" closes every reader and
                // returns input to the keyboard.
                if (string.IsNullOrEmpty(string.Format("{0}", value).Trim()) || value.Equals(".."))
                {
                    // Pop the stack
                    if (mRedirReaders.Count > 0)
                    {
                        var reader = mRedirReaders.Pop();
                        reader.Close();
                    }
                }
                else if (value.Equals("\\"))
                {
                    while (mRedirReaders.Count > 0)
                    {
                        var reader = mRedirReaders.Pop();
                        reader.Close();
                    }
                }
                else
                {
                    string fileName;
                    if (!System.IO.File.Exists(value))
                    {
                        // For example "setup" opens "setup.rtmf" unless a file named exactly
                        // "setup" exists; if neither exists, the StreamReader constructor throws.
                        fileName = string.Format("{0}.rtmf", value);
                    }
                    else
                    {
                        fileName = value;
                    }
                    var reader = new System.IO.StreamReader(fileName);
                    PushReader(reader);
                }
            }
        }

        private void PushReader(System.IO.StreamReader reader)
        {
            mRedirReaders.Push(reader);
        }

        private void cmdHandler_ExitRequested(object sender, EventArgs e)
        {
            // The polling loop in Start checks this flag and ends after its current iteration.
            mExit = true;
        }

        public Controls.TerminalConfig Config { get; set; }
    }
}
