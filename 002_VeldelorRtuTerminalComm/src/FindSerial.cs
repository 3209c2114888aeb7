/*
 * Probes every serial port for an RTU by trying connection settings until the device answers with
 * a prompt containing FORTH and then a listing with date-shaped text, and lets a console user
 * pick, inspect or adjust the resulting connection. A search starts one BackgroundWorker per port
 * name, and each worker opens its port with one combination of settings at a time. Worker threads
 * and the caller share mFoundPorts (PortBox settings that passed both tests), mCounts
 * (combinations tried so far) and mBackgroundWorkers, all under mLck. Callers poll WorkersRunning
 * or IsSearching until no worker is busy, then Auto, Choose or Result read mFoundPorts and copy
 * the chosen settings into SerialComm. The Change methods remember whether SerialComm was
 * connected, disconnect it, set one parameter and reconnect only if it had been connected.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.ComponentModel;

namespace Veldelor.RtuTerminal.Comm
{
    public class FindSerial
    {
        /// <summary>
        /// Connection that Auto, Choose and the Change methods configure; when it is null those
        /// methods return a message instead of acting.
        /// </summary>
        public SerialComm SerialComm { get; set; }

        /// <summary>
        /// Full-search value sets; with 4 data-bit sizes, 2 DTR and 2 RTS states, FindFirstInAll
        /// tries 9 × 4 × 5 × 3 × 4 × 2 × 2 = 8640 combinations per port, the divisor used in
        /// StatusAll.
        /// </summary>
        private int[] baudRates = new int[] { 57600, 115200, 19200, 38400, 1200, 2400, 4800, 9600, 14400 };
        private Parity[] parities = new Parity[] { Parity.None, Parity.Even, Parity.Mark, Parity.Odd, Parity.Space };
        private StopBits[] stops = new StopBits[] { StopBits.One, StopBits.Two, StopBits.OnePointFive };
        private Handshake[] handshakes = new Handshake[] { Handshake.XOnXOff, Handshake.None, Handshake.RequestToSend, Handshake.RequestToSendXOnXOff };
        /// <summary>
        /// Quick-search value sets; with data bits 8 and 7, FindFirstInSmall tries 4 × 2 × 2 = 16
        /// combinations per port, the divisor used in Status.
        /// </summary>
        private int[] smallBaudRates = new int[] { 57600, 115200, 19200, 28800 };
        private Handshake[] smallHandshakes = new Handshake[] { Handshake.None, Handshake.XOnXOff };
        /// <summary>
        /// Matched case-insensitively against the reply to three newlines, so any reply containing
        /// FORTH passes the first test.
        /// </summary>
        private string promptRegex = ".*FORTH.*";
        /// <summary>
        /// Needs three matches of two digits, hyphen, two digits, hyphen, four digits; because
        /// GetOutput joins lines without separators, the three may fall in one string.
        /// </summary>
        private string dateRegex = @"(.*\d\d-\d\d-\d\d\d\d.*){3}";
        /// <summary>
        /// Running total of combinations tried, added by the ProgressChanged handlers and reset to
        /// 0 when a search starts.
        /// </summary>
        private int mCounts;
        /// <summary>
        /// Number of port names when the search started; Status and StatusAll multiply it by the
        /// combinations per port to get 100 %.
        /// </summary>
        private int mNbrPorts;
        /// <summary>
        /// Workers of the current search; SearchSmall and SearchAll replace the list, while Find
        /// appends to it.
        /// </summary>
        private LinkedList<BackgroundWorker> mBackgroundWorkers;
        /// <summary>
        /// Guards mFoundPorts, mCounts and mBackgroundWorkers, which the worker threads and the console
        /// thread share.
        /// </summary>
        private object mLck;

        /// <summary>
        /// Use to set serial connection in FindSerial class, needs to be
        /// done before you can use CHOOSE or AUTO function.
        /// </summary>
        /// <param name="serial">Serial connection to be used.</param>
        public FindSerial(SerialComm serial) 
        {
            SerialComm = serial;
            mLck = new object();
        }

        /// <summary>
        /// Search small fastest way to find RTU.
        /// Go through most common connection parameters.
        /// </summary>
        /// <seealso cref="Reference.AbortSerialConnection"/>        
        public void SearchSmall() 
        {
            // Starting a second search would replace the shared lists while the old workers still
            // write to them, so a running search is refused.
            if(WorkersRunning()) throw new ArgumentException("A search is already running in the background.");
            // The port held by SerialComm is closed so the workers can open it during probing.
            if(SerialComm != null) SerialComm.Disconnect();

            mBackgroundWorkers = new LinkedList<BackgroundWorker>();
            mFoundPorts = new LinkedList<PortBox>();
            mCounts = 0;
            // GetPortNames is called again in the loop below, so a port appearing in between would
            // get a worker without being counted here.
            mNbrPorts = SerialPort.GetPortNames().Length;

            lock(mLck)
            {
                foreach(var port in SerialPort.GetPortNames())
                {
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += bw_DoWork;
                    bw.ProgressChanged += bw_ProgressChanged;
                    bw.WorkerReportsProgress = true;
                    bw.WorkerSupportsCancellation = true;
                    mBackgroundWorkers.AddLast(bw);
                    // The port name is passed as the worker argument, and bw_DoWork reads it back
                    // from e.Argument.
                    bw.RunWorkerAsync(port);
                }
            }
        }

        /// <summary>
        /// Auto-function to set serial connection fast.
        /// </summary>
        /// <returns>Information if RTU was found and connected or not.</returns>
        public string Auto()
        {
            if (SerialComm == null) return "You must activate serial connection by running the command SERIAL USE.";

            SerialComm.Disconnect();
            SearchSmall();
            // IsSearching sleeps one second per call, so this loop checks once a second instead of
            // spinning.
            do { } while (IsSearching());

            // The first entry comes from whichever port's worker found a match first, not from the
            // lowest port name.
            PortBox first = mFoundPorts.FirstOrDefault();
            if(first != null) 
            {
                first.CopySettings(SerialComm);
                SerialComm.Connect();
                return "RTU found and connected.";
            }
            return "No RTU found.";
        }

        private LinkedList<PortBox> mFoundPorts;

        /// <summary>
        /// Search all possible combinations of connection parameters even handshake parameters
        /// these can be sensitive for false positives.
        /// </summary>
        /// <seealso cref="Reference.AbortSerialConnection"/>
        public void SearchAllInBackground()
        {
            // Only the outer worker is started here; it stays outside mBackgroundWorkers, and
            // SearchAll, called from it, builds the worker list.
            if(!WorkersRunning()) 
            {
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += SearchAllInBackgroundWorker_DoWork;
                bw.RunWorkerAsync();
            }else throw new ArgumentException("A search is already running in the background.");
        }

        /// <summary>
        /// Runs on the outer worker thread: it saves the connection state, runs a full search,
        /// waits for every port worker, then restores the connection.
        /// </summary>
        private void SearchAllInBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // ConnectionState.Ready = connected
            bool connected = SerialComm != null && SerialComm.Connected == ConnectionState.Ready;
            if(SerialComm != null) SerialComm.Disconnect();

            SearchAll();
            // Blocks this background thread, not the caller, for the whole full search, which can
            // last a long time.
            do { } while (IsSearching());
            // The connection is reopened only if it was Ready before the search, so a closed
            // connection stays closed.
            if(SerialComm != null && connected) SerialComm.Connect();
        }

        /// <summary>
        /// Like SearchSmall but with FindFirstInAll; a found port is added in
        /// bw_Full_RunWorkerCompleted instead of in DoWork.
        /// </summary>
        public void SearchAll()
        {
            mBackgroundWorkers = new LinkedList<BackgroundWorker>();
            mFoundPorts = new LinkedList<PortBox>();
            mCounts = 0;
            mNbrPorts = SerialPort.GetPortNames().Length;

            lock (mLck)
            {
                foreach (var port in SerialPort.GetPortNames())
                {
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += bw_Full_DoWork;
                    bw.RunWorkerCompleted += bw_Full_RunWorkerCompleted;
                    bw.ProgressChanged += bw_Full_ProgressChanged;
                    bw.WorkerReportsProgress = true;
                    bw.WorkerSupportsCancellation = true;
                    mBackgroundWorkers.AddLast(bw);
                    bw.RunWorkerAsync(port);
                }
            }
        }

        /// <summary>
        /// Is search running.
        /// </summary>
        /// <returns>Is search running or not.</returns>
        public bool IsSearching()
        {
            // The one-second pause gives polling loops such as the one in Auto their rate; every
            // call costs this delay, even when no search is running.
            Thread.Sleep(1000);
            return WorkersRunning();
        }

        /// <summary>
        /// Status of search.
        /// </summary>
        /// <returns>Status of search of small.</returns>
        public string Status()
        {
            // P0 formats the fraction as a whole percent; with 2 ports and mCounts 8 the fraction
            // is 8 / (16 × 2) = 0.25, shown as 25 %. The leading \r returns to the start of the
            // console line, so repeated calls overwrite one status line.
            String status = "0";
            lock (mLck)
                status = "\r" + (mCounts / (16d * mNbrPorts)).ToString("P0") + 
                    " Found RTU’s: " + (mFoundPorts == null ? 0 : mFoundPorts.Count);
            return status;
        }

        /// <summary>
        /// Status of search of all..
        /// </summary>
        /// <returns>Status of search of all.</returns>
        public string StatusAll()
        {
            String status = "0";
            // Because of IsSearching this call waits one second, and it reports nothing once the
            // workers have finished.
            if(!IsSearching())
                return "You need to star searching before checking status.";
            
            lock (mLck)
            {
                // With 3 ports and mCounts 2160, the fraction is 2160 / (8640 × 3) = 0.0833, shown
                // as 8 %.
                if (mFoundPorts != null)
                    status = "\r" + (mCounts / (8640d * mNbrPorts)).ToString("P0") +
                        " Found RTU’s: " + mFoundPorts.Count;
                else
                    status = "You need to star searching before checking status.";
            }

            return status;
        }


        /// <summary>
        /// Results of search. Ports with different connection parameters
        /// and even station ID.
        /// </summary>
        /// <returns>String with results.</returns>
        public string Result()
        {
            // ConnectionState.Ready = connected
            bool connected = SerialComm != null && SerialComm.Connected == ConnectionState.Ready;
            // GetRTUInfo opens each found port in turn, so the current connection is closed first
            // in case it uses one of them.
            if(SerialComm != null) SerialComm.Disconnect();

            try
            {
                return WritePorts();
            }
            finally
            {
                // In finally, so the earlier connection is restored even if opening or reading a
                // found port throws.
                if(SerialComm != null && connected) SerialComm.Connect();
            }
        }

        /// <summary>
        /// Choose a port to be connected
        /// must have done search function.
        /// </summary>
        /// <param name="nbr">index to be chosen.</param>
        /// <returns>Message if RTU was connected or not.</returns>
        public string Choose(int nbr)
        {
            if (SerialComm == null) return "You must activate serial connection by running the command SERIAL USE.";
            
            string result;
            if(mFoundPorts == null)
                result = "You must do a search before you can choose a port.";
            else if(nbr >= 1 && nbr <= mFoundPorts.Count) 
            {
                // The number is 1-based: nbr 1 selects the first PortBox in mFoundPorts.
                SerialComm.Disconnect();
                // The list is shared with workers under mLck, so it is read under the lock while a
                // running search may still add to it.
                lock (mLck)
                    mFoundPorts.ElementAt(nbr - 1).CopySettings(SerialComm);
                SerialComm.Connect();
                result = "RTU " + nbr + " is now connected.";
            }
            else
                result = "Not in right span. Must be an integer between 1 and " + mFoundPorts.Count;
            return result;
        }

        /// <summary>
        /// Console-driven search: a quick search, then an optional full one, then a numbered choice
        /// read from the console. It needs mBackgroundWorkers and mFoundPorts already created by an
        /// earlier search, as it appends to them instead of creating them.
        /// </summary>
        private SerialPort Find(System.IO.TextWriter writer)
        {
            mNbrPorts = SerialPort.GetPortNames().Length;

            lock(mLck)
            {
                foreach(var port in SerialPort.GetPortNames()) 
                {
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += bw_DoWork;
                    bw.ProgressChanged += bw_ProgressChanged;
                    bw.WorkerReportsProgress = true;
                    bw.WorkerSupportsCancellation = true;
                    mBackgroundWorkers.AddLast(bw);
                    bw.RunWorkerAsync(port);
                }
            }

            // Blocks the calling thread until every quick-search worker has finished.
            while(WorkersRunning()) 
            {
                Thread.Sleep(1000);
            }

            // The full search is offered only when the quick search found nothing, and it needs
            // two yes answers.
            if(mFoundPorts.Count == 0) 
            {
                writer.WriteLine(Environment.NewLine + 
                    "No RTU:s was found do you want to do a full search. Warning it can take up till" + 
                    " an hour.");

                if(YesOrNo()) 
                {
                    writer.WriteLine("Are you sure it take an up till an hour?");

                    if(YesOrNo()) 
                    {
                        writer.WriteLine("Press \"q\" and then enter to stop search.");

                        lock (mLck)
                        {
                            foreach(var port in SerialPort.GetPortNames()) 
                            {
                                BackgroundWorker bw = new BackgroundWorker();
                                bw.DoWork += bw_Full_DoWork;
                                bw.RunWorkerCompleted += bw_Full_RunWorkerCompleted;
                                bw.ProgressChanged += bw_Full_ProgressChanged;
                                bw.WorkerReportsProgress = true;
                                bw.WorkerSupportsCancellation = true;
                                mBackgroundWorkers.AddLast(bw);
                                bw.RunWorkerAsync(port);
                            }
                        }

                        // The listener reads console keys while the full search runs; a q cancels
                        // the search workers and then the listener itself.
                        BackgroundWorker listener = new BackgroundWorker();
                        listener.DoWork += listener_DoWork;
                        listener.ProgressChanged += listener_ProgressChanged;
                        listener.WorkerReportsProgress = true;
                        listener.WorkerSupportsCancellation = true;
                        listener.RunWorkerAsync();

                        while(WorkersRunning()) 
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            writer.WriteLine("");

            // ChosePort waits for a valid number from the console and returns null when nothing
            // was found.
            return ChosePort();
        }

        /// <summary>
        /// Joins lines until ReadLine throws, normally when no line arrives within ReadTimeout, and
        /// returns what was read so far. Line breaks are dropped, so lines "a" and "b" give "ab".
        /// Any other read error also ends the loop quietly.
        /// </summary>
        private string GetOutput(SerialPort port)
        {
            String input = "";

            try
            {
                while (true)
                {
                    input = input + port.ReadLine();
                }
            }
            catch (Exception)
            { }
            return input;
        }

        /// <summary>
        /// Tries the 16 quick combinations on one port with parity None, one stop bit and DTR and
        /// RTS off, returning settings that pass both tests or null.
        /// </summary>
        private PortBox FindFirstInSmall(string port, BackgroundWorker bw)
        {
            SerialPort serialPort = new SerialPort();
            // The short timeouts keep a silent combination to about 100 ms, since ReadChar throws
            // once nothing arrives.
            serialPort.ReadTimeout = 100;
            serialPort.WriteTimeout = 100;
            serialPort.RtsEnable = false;
            serialPort.DtrEnable = false;
            serialPort.Encoding = Encoding.GetEncoding(850);
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;

            // Counts tries since the last progress report; it is reported and reset after each
            // baud rate, so 4 at a time.
            Int32 counter = 0;
            serialPort.PortName = port;            
            foreach (var baudRate in smallBaudRates)
            {
                serialPort.BaudRate = baudRate;
                for (var pDataBits = 8; pDataBits > 6; pDataBits--)
                {
                    serialPort.DataBits = pDataBits;
                    foreach (var pHandshake in smallHandshakes)
                    {
                        serialPort.Handshake = pHandshake;                    
                        counter++;

                        try
                        {
                            serialPort.Open();
                            // Three newlines prompt the device to print its prompt; the first char
                            // is read with ReadChar so a silent port fails fast with a timeout.
                            serialPort.WriteLine(Environment.NewLine);
                            serialPort.WriteLine(Environment.NewLine);
                            serialPort.WriteLine(Environment.NewLine);
                            
                            var c = (char)serialPort.ReadChar();
                            var s = GetOutput(serialPort);
                            var output = c + s;
                          
                            // HardTest runs only after the prompt text matched; it sends dir and
                            // closes the port before the PortBox is built from its settings.
                            if (Regex.IsMatch(output, promptRegex, RegexOptions.IgnoreCase) && HardTest(serialPort))
                            {
                                return new PortBox(serialPort);
                            }
                        }
                        catch (Exception)
                        { }

                        // Open can fail, or HardTest may already have closed the port, so Close is
                        // called only if it is still open; the short pause gives the port time
                        // before the next Open.
                        if (serialPort.IsOpen)
                        {
                            serialPort.Close();
                            Thread.Sleep(10);
                        }
                    }
                    // Cancellation is checked after both handshakes of one data-bit size, so a
                    // cancel takes effect within two tries.
                    if (bw.CancellationPending) return null;
                }

                bw.ReportProgress(0, counter);
                counter = 0;                
            }
            // The worker is dropped from the shared list only after a full pass with no match;
            // this path returns null, so nothing more is added to mFoundPorts afterwards.
            lock (mLck) 
                mBackgroundWorkers.Remove(bw);

            return null;
        }


        /// <summary>
        /// Second test: sends dir and looks for three date-shaped matches in the reply. It always
        /// closes the port, and any exception counts as failure.
        /// </summary>
        private bool HardTest(SerialPort port)
        {
            bool result = false;
            int oldReadTimeout = port.ReadTimeout;

            try
            {
                if (!port.IsOpen) port.Open();

                port.WriteLine(Environment.NewLine);
                port.WriteLine(Environment.NewLine);
                port.WriteLine("dir");
                port.WriteLine(Environment.NewLine);

                // A listing takes longer than a prompt, so GetOutput waits up to 1000 ms per line
                // here; the old timeout is restored afterwards.
                port.ReadTimeout = 1000;
                if (Regex.IsMatch(GetOutput(port), dateRegex))
                    result = true;
            }
            catch (Exception) 
            {}

            port.ReadTimeout = oldReadTimeout;
            port.Close();
            return result;
        }

        /// <summary>
        /// Same probe as FindFirstInSmall over all 8640 combinations, also varying parity, stop
        /// bits, DTR and RTS.
        /// </summary>
        private PortBox FindFirstInAll(string port, BackgroundWorker bw)
        {
            SerialPort serialPort = new SerialPort();
            serialPort.ReadTimeout = 100;
            serialPort.WriteTimeout = 100;
            serialPort.Encoding = Encoding.GetEncoding(850);

            Int32 counter = 0;
            serialPort.PortName = port;            
            foreach (var baudRate in baudRates)
            {
                serialPort.BaudRate = baudRate;
                for (var pDataBits = 5; pDataBits < 9; pDataBits++)
                {
                    serialPort.DataBits = pDataBits;

                    foreach (var pParity in parities)
                    {                        
                        serialPort.Parity = pParity;

                        foreach (var pStopBit in stops)
                        {
                            serialPort.StopBits = pStopBit;

                            foreach (var pHandshake in handshakes)
                            {
                                serialPort.Handshake = pHandshake;

                                for (Int32 pDtrEnable = 0; pDtrEnable < 2; pDtrEnable++)
                                {
                                    // The first pass sets DTR on (pDtrEnable 0 gives true) and the
                                    // second off; RTS below follows the same pattern.
                                    serialPort.DtrEnable = pDtrEnable == 0;

                                    for (Int32 pRtsEnable = 0; pRtsEnable < 2; pRtsEnable++)
                                    {
                                        serialPort.RtsEnable = pRtsEnable == 0;
                                        counter++;

                                        try
                                        {
                                            serialPort.Open();
                                            serialPort.WriteLine(Environment.NewLine);
                                            serialPort.WriteLine(Environment.NewLine);
                                            serialPort.WriteLine(Environment.NewLine);

                                            var c = (char)serialPort.ReadChar();
                                            var s = GetOutput(serialPort);
                                            var output = c + s;

                                            if (Regex.IsMatch(output, promptRegex, RegexOptions.IgnoreCase) && HardTest(serialPort))
                                            {
                                                return new PortBox(serialPort);
                                            }
                                        }
                                        catch (Exception) { }

                                        if (serialPort.IsOpen)
                                        {
                                            serialPort.Close();
                                            Thread.Sleep(10);
                                        }
                                    }
                                    // Checked after both RTS states of one DTR state, so a cancel
                                    // takes effect within two tries.
                                    if (bw.CancellationPending) return null;
                                }

                                // Reported once per handshake, so each report adds 4 (2 DTR × 2
                                // RTS) to mCounts.
                                bw.ReportProgress(0, counter);
                                counter = 0;                                
                            }
                        }
                    }
                }                
            }

            return null;
        }

        /// <summary>
        /// Reads console lines until one is y or n, ignoring case and surrounding spaces; any other
        /// answer asks again by recursion.
        /// </summary>
        private Boolean YesOrNo()
        {
            var answer = Console.ReadLine();
            if (answer.Trim().ToLower().Equals("y"))
                return true;
            else if (answer.Trim().ToLower().Equals("n"))
                return false;
            else
                return YesOrNo();
        }

        /// <summary>
        /// True when any worker in the current list IsBusy, and false when no search has created
        /// the list yet.
        /// </summary>
        private Boolean WorkersRunning()
        {
            Boolean result = false;
            lock (mLck)
            {
                if (mBackgroundWorkers != null)
                {
                    foreach (var worker in mBackgroundWorkers)
                    {
                        if (worker.IsBusy) 
                            result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Cancels search.
        /// </summary>
        public void CancelSearching()
        {
            // CancelAsync only sets CancellationPending; each worker stops at its next check in
            // the search loops.
            lock (mLck)
            {            
                foreach(var worker in mBackgroundWorkers)
                    worker.CancelAsync();
            }
        }

        /// <summary>
        /// Prints nothing; it reads numbers until one falls in 1 to the count of found ports.
        /// </summary>
        private SerialPort ChosePort()
        {
            if (mFoundPorts.Count != 0)
            {
                // Starts at 1 and goes up once per port, so with 3 found ports it ends at 4 and
                // choices 1 to 3 are accepted.
                int counter = 1;
                foreach (PortBox port in mFoundPorts)
                {
                    counter++;
                }

                var choice = 0;
                // Accepts only a number from 1 to the number of found units. counter ends one past
                // the count, so the check is choice < counter.
                do { } while (!Int32.TryParse(Console.ReadLine(), out choice) || (choice >= counter || choice < 1));

                return mFoundPorts.ElementAt(choice - 1).getPort();
            }
            return null;
        }

        /// <summary>
        /// Lists each found port with its number, settings and station data; numbering matches the
        /// 1-based index used by Choose.
        /// </summary>
        private String WritePorts()
        {
            var sb = new StringBuilder();
            // A copy taken under mLck, as workers of a running search may still add to the list.
            PortBox[] ports;
            lock (mLck)
                ports = mFoundPorts.ToArray();
            if (ports.Length != 0)
            {
                int counter = 1;
                foreach (PortBox port in ports)
                {
                    sb.AppendLine("RTU nbr: " + (counter++));
                    sb.AppendLine(port.ToString());
                    sb.AppendLine(GetRTUInfo(port));
                }
            }
            else
                sb.AppendLine("No RTU found.");

            return sb.ToString();
        }

        /// <summary>
        /// Opens the found port with its stored settings, asks for register 100 and pulls a station
        /// ID from the reply. The port is closed in finally, even when reading throws.
        /// </summary>
        private string GetRTUInfo(PortBox portBox)
        {
            SerialPort port = portBox.getPort();

            port.Open();
            try
            {
                // WriteLine adds another newline after the one in the text, so the command is sent
                // with two line endings.
                port.WriteLine("100 .reg" + Environment.NewLine);
                port.ReadTimeout = 100;

                string output = this.GetOutput(port);
                StringBuilder sb = new StringBuilder();

                // The greedy .* picks the last 100 followed by digits; for the reply "100 .reg 42"
                // group 1 is 42, giving Station ID: 42.
                Match match = Regex.Match(output, @".*100\D*(\d+).*");

                if (match.Success)
                    sb.AppendLine("Station ID: " + match.Groups[1].Value);

                // Sends character 27 (escape) to the device once the reply has been read.
                port.Write(((char)27).ToString());

                // The pattern is a fixed text, so a match adds that exact text as the message.
                match = Regex.Match(output, "Ett mönster");

                if (match.Success)
                    sb.AppendLine("Message: " + match.Value);

                return sb.ToString();
            }
            finally
            {
                if (port.IsOpen)
                    port.Close();
            }
        }

        /// <summary>
        /// Runs on a worker thread; it adds a found port here under mLck, before the worker stops
        /// being busy.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            string port = (string)e.Argument;
            e.Result = this.FindFirstInSmall(port, worker);

            PortBox found = (PortBox)e.Result;

            lock (mLck)
            {
                if (found != null)
                    mFoundPorts.AddLast(found);
            }
        }

        /// <summary>
        /// The handler can run on a thread other than the worker's, so the count is added under
        /// mLck.
        /// </summary>
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var tries = (Int32)e.UserState;
            lock (mLck) 
            {
                mCounts += tries;
            }
        }

        void bw_Full_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            string port = (string)e.Argument;
            e.Result = this.FindFirstInAll(port, worker);
        }

        /// <summary>
        /// The full search adds its result here instead of in bw_Full_DoWork; e.Result is null when
        /// no combination passed or the search was cancelled.
        /// </summary>
        void bw_Full_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            PortBox found = (PortBox)e.Result;
            lock (mLck)
            {
                if (found != null)
                    mFoundPorts.AddLast(found);
            }
        }

        void bw_Full_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var tries = (Int32)e.UserState;
            lock (mLck)
            {
                mCounts += tries;
            }
        }

        /// <summary>
        /// Console.Read gives one char at a time, so only a lone q char triggers cancellation; the
        /// listener is cancelled too so its loop ends.
        /// </summary>
        void listener_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (((Char)e.UserState).Equals('q'))
            {
                this.CancelSearching();
                var worker = sender as BackgroundWorker;
                worker.CancelAsync();
            }
        }

        /// <summary>
        /// Loops until cancelled; each char read is passed on through ReportProgress to
        /// listener_ProgressChanged.
        /// </summary>
        void listener_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            while (!worker.CancellationPending)
            {
                // Console.Read blocks until input arrives, so the loop sees CancellationPending
                // only after the next char.
                var c = (char)Console.Read();
                worker.ReportProgress(0, c);
            }
        }

        /// <summary>
        /// Shows information about current connection.
        /// Parameters, port name etc.
        /// </summary>
        /// <returns>Current settings.</returns>
        public string Settings()
        {
            // A PortBox is built from the live port only to use its ToString text.
            if (SerialComm == null) return "No serial connection used.";

            PortBox current = new PortBox(SerialComm.Port);
            return current.ToString();
        }

        /// <summary>
        /// Change baud rate.
        /// </summary>
        /// <param name="baudRate">new baud rate value</param>
        /// <returns>Information if connection is used or not and that baud rate was changed.</returns>
        public string ChangeBaudRate(Int32 baudRate)
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // Accepts 1 to 115200; outside that range nothing is changed and the connection is
            // left as it was.
            if (baudRate > 0 && baudRate < 115201)
            {
                SerialComm.Disconnect();
                SerialComm.BaudRate = baudRate;
                if(connected) SerialComm.Connect();

                return "Baud rate changed to: " + baudRate;
            }
            else
                return "Baud rate must be in span form 1 to 115200.";
        }

        /// <summary>
        /// Change data bits.
        /// </summary>
        /// <param name="dataBits">New number of data bits (5, 6, 7, 8).</param>
        /// <returns>Sting if connection is active and if data bits was changed or not.</returns>
        public string ChangeDataBits(Int32 dataBits) 
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // Accepts 5 to 8, the same sizes the full search tries.
            if (dataBits > 4 && dataBits < 9)
            {
                SerialComm.Disconnect();
                SerialComm.DataBits = dataBits;
                if(connected) SerialComm.Connect();

                return "Data bits changed to: " + dataBits;
            }
            else
                return "Data bits must be in span form 5 to 8.";
        }

        /// <summary>
        /// Change stop bites.
        /// </summary>
        /// <param name="stopBits">
        ///     New stop bites TWO, ONE, ONEPOINTFIVE
        /// </param>
        /// <returns>String if connection active and stop bites where set.</returns>
        public string ChangeStopBits(string stopBits)
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // Disconnects before the input is checked, so the default case below must reconnect
            // when the value is not valid.
            SerialComm.Disconnect();

            switch (stopBits)
            {
                case "ONE":
                    SerialComm.StopBits = StopBits.One;
                    break;
                case "TWO":
                    SerialComm.StopBits = StopBits.Two;
                    break;
                case "ONEPOINTFIVE":
                    SerialComm.StopBits = StopBits.OnePointFive;
                    break;
                // Matching is case-sensitive: "one" is rejected while "ONE" is accepted.
                default:
                    if (connected) SerialComm.Connect();
                    return "No valid input.";
            }

            if(connected) SerialComm.Connect();
            return "Stop bites changed to: " + stopBits;
        }

        /// <summary>
        /// Change parity.
        /// </summary>
        /// <param name="parity">New parity NONE, EVEN, MARK, ODD, SPACE.</param>
        /// <returns>String if connection active and parity was set.</returns>
        public string ChangeParity(string parity)
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // As with stop bits, the default case restores a connection that was closed before the
            // switch.
            SerialComm.Disconnect();

            switch (parity)
            {
                case "NONE":
                    SerialComm.Parity = Parity.None;
                    break;
                case "EVEN":
                    SerialComm.Parity = Parity.Even;
                    break;
                case "MARK":
                    SerialComm.Parity = Parity.Mark;
                    break;
                case "ODD":
                    SerialComm.Parity = Parity.Odd;
                    break;
                case "SPACE":
                    SerialComm.Parity = Parity.Space;
                    break;
                default:
                    if (connected) SerialComm.Connect();
                    return "No valid input.";
            }

            if(connected) SerialComm.Connect();
            return "Parity changed to: " + parity;
        }

        /// <summary>
        /// Change handshake.
        /// </summary>
        /// <param name="handshake">New handshake: XONXOFF, NONE, REQUESTTOSEND or REQUESTTOSENDXONXOFF.</param>
        /// <returns>String if connection is active and if handshake was set.</returns>
        public string ChangeHandshake(string handshake)
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // As with parity, the default case restores a connection that was closed before the
            // switch.
            SerialComm.Disconnect();

            switch (handshake)
            {
                case "XONXOFF":
                    SerialComm.Handshaking = Handshake.XOnXOff;
                    break;
                case "NONE":
                    SerialComm.Handshaking = Handshake.None;
                    break;
                case "REQUESTTOSEND":
                    SerialComm.Handshaking = Handshake.RequestToSend;
                    break;
                case "REQUESTTOSENDXONXOFF":
                    SerialComm.Handshaking = Handshake.RequestToSendXOnXOff;
                    break;
                default:
                    if (connected) SerialComm.Connect();
                    return "No valid input.";
            }

            if(connected) SerialComm.Connect();
            return "Handshake changed to: " + handshake;
        }

        /// <summary>
        /// Change port name.
        /// </summary>
        /// <param name="portName">New port name.</param>
        /// <returns>String if input port name is valid or not a valid port name.</returns>
        public string ChangePortName(string portName)
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // The name must match a current port name exactly, comparing case as well.
            if (SerialPort.GetPortNames().Contains(portName))
            {
                SerialComm.Disconnect();
                SerialComm.PortName = portName;
                if(connected) SerialComm.Connect();

                return "Port name changed to: " + portName;
            }
            else
                return "Invalid port names use command SERIAL PORTS to see valid port names.";
        }

        /// <summary>
        /// Change DTR enable.
        /// </summary>
        /// <param name="dtrEnable">new value on DTR</param>
        /// <returns>If connection active and state on DTR.</returns>
        public string ChangeDtrEnable(string dtrEnable) 
        {
            if (SerialComm == null) return "No serial connection used.";

            // ConnectionState.Ready = connected
            bool connected = SerialComm.Connected == ConnectionState.Ready;

            // Only the exact texts ENABLE and DISABLE are accepted; anything else returns a
            // message without disconnecting.
            if (dtrEnable.Equals("ENABLE")) 
            {
                SerialComm.Disconnect();
                SerialComm.DtrEnable = true;
                if(connected) SerialComm.Connect();

                return "DTR is now enable.";
            }
            else if (dtrEnable.Equals("DISABLE"))
            {
                SerialComm.Disconnect();
                SerialComm.DtrEnable = false;
                if(connected) SerialComm.Connect();

                return "DTR is now disable.";
            }
            else
                return "DTR is ENABLE or DISABLE.";
        }

        /// <summary>
        /// Lists port names.
        /// </summary>
        /// <returns>String with port names.</returns>
        public string Ports()
        {
            // One port name per line after the header, followed by one empty line.
            var sb = new StringBuilder();
            sb.AppendLine("Port names:");
            foreach (var port in SerialPort.GetPortNames())
            {
                sb.AppendLine(port);
            }
            sb.AppendLine();

            return sb.ToString();
        }
    }
}
