/*
 * Turns a stream of typed or scripted characters into either plain traffic for the remote unit or
 * backslash-started command lines, using the character state machine of FSM<char>. In the start
 * state each character is forwarded through one lazily created CharacterSender operation. A
 * backslash switches to a state that buffers and echoes a line until CR. HandleCommand then
 * tokenizes the line and either prints a result, raises an event for the host (quit, read a script
 * file, change directory), or queues one OperationFilter on the CommunicationsHandler, and the
 * machine returns to the start state. Text meant for the user, including echoes, help and error
 * messages, is pushed up through the handler's top filter. The handler's operation events keep the
 * single sender in step with the queue.
 */
namespace Veldelor.RtuTerminal.Comm
{
    using Veldelor.RtuTerminal.Comm.Dos;
    using Veldelor.StateMachine;
    using Veldelor.Technology;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Handles the <see cref="CommunicationsHandler"/>. The actions that is taken is defined in the states
    /// when characters is receibed to <see cref="CommandHandler"/>.
    /// </summary>
    public class CommandHandler : FSM<char>
    {
        /// <summary>The keyword for TFTP transfer</summary>
        public const string TRANSFER_COMMAND = "^\\s*(?<CMD>(PUT)|(GET))(\\s+(?<SPEC>\\S*)){2}\\s*$";

        /// <summary>The keyword for comment</summary>
        public const string COMMENT_PATTERN = "^\\s*;.*$";

        /// <summary>The keyword for QUIT</summary>
        public const string QUIT_COMMAND = "^\\s*QUIT\\s*$";

        /// <summary>The keyword to read file</summary>
        public const string READ_FILE_COMMAND = "^\\s*READ\\s+(?<NAME>.*)$";

        /// <summary>The keyword for execute command</summary>
        public const string EXECUTE_COMMAND = "^\\s*(EXE|(EXET\\s+(?<TO>\\d+)))(\\s(?<CMD>(.+)))?$";

        /// <summary>The keyword for delay</summary>
        public const string DELAY_COMMAND = "^\\s*Delay\\s+(?<DELAY>\\d+)$";

        /// <summary>The keyword for change dir</summary>
        public const string SET_DIR_COMMAND = "^\\s*SetDir\\s+(?<DIR>.+)$";

        /// <summary>The arguments for a dos command</summary>
        private const string ARGUMENTS = @"^(\s*((""(?<arg>[^""]*)"")|(?<arg>\S+)))*\s*$";

        /// <summary>Default regex options</summary>
        public const RegexOptions OPTIONS = RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase;

        /// <summary>The current tftp command, transfer command or comment</summary>
        private StringBuilder mCommand;

        /// <summary>Sender of characters if specialHandler is turned off</summary>
        private CharacterSender mSender;

        /// <summary>Indicate if special handling is turned on or off.</summary>
        private bool mUseSpecialHandler;

        /// <summary>
        /// Event that is fired when the client has given the exit command as an exit message to the
        /// server.
        /// </summary>
        public event EventHandler<EventArgs> ExitRequested;

        /// <summary>
        /// Event that is fired when the client has given the switchStream command as a switchStream
        /// message to the server. This only include name of the file to read.
        /// </summary>
        public event EventHandler<ValueEventArgs<string>> SwitchStreamRequested;

        /// <summary>
        /// Event that is fired when the client has given the switchDir command as a switchDir
        /// message to the server. This only include name of dir to read.
        /// </summary>
        public event EventHandler<ValueEventArgs<string>> SwitchDir;

        /// <summary>
        /// Gets or sets if there will be a LF after CR when an enter is write i command file. 
        /// </summary>
        private bool LfWithCR
        {
            // Reads the static OperationFilter.CrLf, so the value is shared by every
            // OperationFilter and every CommandHandler instead of being kept per instance. The LF
            // command in HandleCommand sets the same flag directly, without going through this
            // property.
            get { return OperationFilter.CrLf; }
            
            // Set to true by the constructor when a TcpComm is in the filter stack and by TELNET
            // USE. Set to false by SERIAL USE. SendText reads it to decide whether a forwarded CR
            // gets an LF after it.
            set { OperationFilter.CrLf = value; }
        }

        /// <summary>
        /// Gets or sets TFTP host picked up from <see cref="TcpComm"/> if exists
        /// The tftp is used to send dos files.
        /// </summary>
        private string TftpHost { get; set; }
        
        /// <summary>
        /// Gets or sets the tftp port by default it's port 69
        /// The tftp is used to send dos files.
        /// </summary>
        public int TftpPort { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandHandler"/> class.
        /// The command hanlder use the communicationshandler object and a textencoding object.
        /// </summary>
        /// <param name="commHandler">
        /// A CommunicationsHandler reference.
        /// </param>
        /// <param name="textEncoding">
        /// A TextEncoding reference.
        /// </param>
        public CommandHandler(CommunicationsHandler commHandler, Encoding textEncoding)
        {
            // The machine starts in FindStartCommand, so characters are forwarded as plain traffic
            // until a backslash arrives. The state is set before any handler is wired, so no
            // character can arrive before a state exists.
            base.ResetState(this.FindStartCommand);

            this.CommHandler = commHandler;
            this.TextEncoding = textEncoding;
            // The buffer starts empty. FindStartCommand replaces it with a fresh one at every
            // backslash, and CommHandler_OperationCancelled reads it to choose which help text to
            // print.
            this.mCommand = new StringBuilder();

            // Set event for handling when a TFTP command is complete.
            this.CommHandler.OperationCancelled += this.CommHandler_OperationCancelled;
            // When the whole queue drains, CommHandler_OperationsComplete raises ExitRequested if
            // RequestExitAfterCommands is set.
            this.CommHandler.OperationsComplete += this.CommHandler_OperationsComplete;
            this.CommHandler.AutomaticallyRunOperations = true;

            // Each completed operation prints a notice to the user, except the character sender,
            // whose completion stays silent.
            commHandler.OperationComplete += this.CommHandler_OperationComplete;
            // Each new enqueue finishes a character sender that is currently running. Text typed
            // after that goes to a new sender queued behind the new operation.
            commHandler.OperationEnqueued += this.CommHandler_OperationEnqueued;
            // Goes through the property setter. mSender is still null here, so the RemoveSender
            // call inside it does nothing.
            this.UseSpecialHandling = true;

            // Check about telnet
            this.LfWithCR = CommHandler.Filters.OfType<TcpComm>().FirstOrDefault() != null;
            // The TFTP host comes from the first TcpComm in the filter stack, or stays null when
            // there is none. TELNET IP, TFTP IP and SERIAL USE change it later. All three lookups
            // return the same filter.
            this.TftpHost = CommHandler.Filters.OfType<TcpComm>().FirstOrDefault() == null ? null : CommHandler.Filters.OfType<TcpComm>().FirstOrDefault().Host;
            // 69 is the well-known TFTP port. TFTP PORT replaces it.
            this.TftpPort = 69;
            // FindSerial gets the first SerialComm, or null when there is none. Every SERIAL
            // command points the finder at the last SerialComm in the stack before it acts, so
            // this first value is only a starting point.
            this.SerialFinder = new FindSerial(CommHandler.Filters.OfType<SerialComm>().FirstOrDefault());
        }

        /// <summary>
        /// Gets or sets the tracer
        /// </summary>
        public TracerFilter Tracer { get; set; }

        /// <summary>
        /// Gets or sets the findserial
        /// </summary>
        private FindSerial SerialFinder { get; set; }

        /// <summary>
        /// Gets or sets the info
        /// </summary>
        public ExtraInfoFilter Info { get; set; }

        /// <summary>
        /// Event be fired when a new operation is enqueue.
        /// </summary>
        /// <param name="sender">
        /// A sender reference.
        /// </param>
        /// <param name="e">
        /// An EventArgs reference.
        /// </param>
        private void CommHandler_OperationEnqueued(object sender, ValueEventArgs<OperationFilter> e)
        {
            // Only a sender that is the running operation is finished. A sender that is queued but
            // not yet current stays as it is. After it is finished, the next plain character makes
            // GetCharacterFilter enqueue a new sender behind the operation that was just queued,
            // so typed text keeps its place in queue order.
            if (this.mSender != null && this.CommHandler.CurrentOperation == this.mSender)
            {
                this.RemoveSender();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether UseSpecialHandling
        /// </summary>
        public bool UseSpecialHandling
        {
            get
            {
                return this.mUseSpecialHandler;
            }

            set 
            {
                // Turning special handling off finishes any open sender. After that,
                // FindStartCommand forwards every character, backslashes and line feeds included,
                // and the next one starts a new sender. Turning it on leaves the sender alone.
                this.mUseSpecialHandler = value;
                if (!this.UseSpecialHandling)
                {
                    this.RemoveSender();
                }
            }
        }

        /// <summary>
        /// Remove the sender.
        /// </summary>
        private void RemoveSender()
        {
            if (this.mSender != null)
            {
                // Finish is called before the field is cleared, so each sender is finished once. A
                // second call with no sender does nothing.
                this.mSender.Finish();
                this.mSender = null;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether EchoCommands
        /// </summary>
        public bool EchoCommands { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether RequestExitAfterCommands
        /// </summary>
        public bool RequestExitAfterCommands { get; set; }

        /// <summary>
        /// Event be fired when a new operation is complete.
        /// </summary>
        /// <param name="sender">
        /// A sender reference.
        /// </param>
        /// <param name="e">
        /// An EventArgs reference.
        /// </param>
        private void CommHandler_OperationComplete(object sender, ValueEventArgs<OperationFilter> e)
        {
            // Completion of the CharacterSender is never announced, and no notice appears while
            // special handling is off, so passthrough output gets no extra lines.
            if (!(e.Value is CharacterSender) && this.UseSpecialHandling)
            {
                // Gives a newline, then "*** Operation ", the operation's ToString text and "
                // complete", then a newline. Placeholder {1} is used twice, for the newline before
                // and after.
                this.ReceiveText(string.Format("{1}*** Operation {0} complete{1}", e.Value, Environment.NewLine));
            }
        }

        /// <summary>
        /// Event be fired when all operations are complete.
        /// </summary>
        /// <param name="sender">
        /// A sender reference.
        /// </param>
        /// <param name="e">
        /// An EventArgs reference.
        /// </param>
        private void CommHandler_OperationsComplete(object sender, EventArgs e)
        {
            // Draining the queue is treated like QUIT when RequestExitAfterCommands is set.
            // ExitRequested is raised with null arguments, as QUIT does.
            if (this.RequestExitAfterCommands)
            {
                this.OnExitRequested(null);
            }
        }

        /// <summary>
        /// Operation is cancelled.
        /// </summary>
        /// <param name="sender">
        /// A sender reference.
        /// </param>
        /// <param name="e">
        /// An operation filter reference.
        /// </param>
        private void CommHandler_OperationCancelled(object sender, ValueEventArgs<OperationFilter> e)
        {
            // The message starts on a new line and names the cancelled operation.
            this.ReceiveError(string.Format("{1}An operation has cancelled: {0}", e.Value, Environment.NewLine), new OperationCanceledException());
            // The error goes out first, then a newline, so the help below starts on its own line.
            this.ReceiveText(Environment.NewLine);
            // mCommand still holds the last command line ReadCommand collected, so the help shown
            // is for that command. With an empty buffer the text is "HELP ", which tokenizes to
            // HELP alone and prints the full list. The state HandleCommand returns is discarded
            // here, so the machine's current state does not change.
            this.HandleCommand("HELP " + this.mCommand.ToString());
        }
      
        /// <summary>
        /// Gets CommHandler
        /// </summary>
        public CommunicationsHandler CommHandler { get; private set; }

        /// <summary>
        /// Gets TextEncoding
        /// </summary>
        public Encoding TextEncoding { get; private set; }

        /// <summary>
        /// Check if the commandhandler is ready for more commands because no operation is running.
        /// </summary>
        /// <returns>
        /// Return true if there are no en enque operation.
        /// </returns>
        public bool ReadyForMore()
        {
            // True when the queue is empty, or when the current operation is this handler's own
            // sender, which stays running while plain text is forwarded. Other operations may
            // still be queued behind that sender. Example: right after a DELAY command the
            // DelayOperation is current, so this returns false until it completes.
            return this.CommHandler.Operations.Count() == 0 || CommHandler.CurrentOperation == this.mSender;
        }

        /// <summary>
        /// Find the start command, as long as SpecialHandler is on it will look out for '\' when it founds one 
        /// it passes that to <see cref="this.ReadCommand"/> else it will pass the character to the other side. 
        /// </summary>
        /// <param name="ch">
        /// Information symbols.
        /// </param>
        /// <returns>
        /// New State.
        /// </returns>
        private FSM<char>.StateFn FindStartCommand(char ch)
        {
            // Find the '\' character to indicate a command line to the file handler.
            if (this.UseSpecialHandling)
            {
                // With special handling on, a backslash starts a command, a line feed is
                // swallowed, and anything else is forwarded.
                switch (ch)
                {
                    // An LF is dropped for two reasons. ReadCommand ends a command on CR and
                    // returns here, so the LF of a CR LF pair lands here and goes nowhere. For
                    // forwarded text, SendText adds an LF after each CR itself when LfWithCR is
                    // set. A bare LF in plain text is dropped too.
                    case '\n':
                        return this.FindStartCommand;
                    // The starting backslash is echoed (shown only when EchoCommands is set) and
                    // never forwarded. Any open sender is finished so text before the command is
                    // closed off, and a new buffer starts the command line.
                    case '\\': ReceiveText(ch, true);
                        RemoveSender();
                        this.mCommand = new StringBuilder();
                        return this.ReadCommand;
                    default:
                        // Plain characters go to the other side through the shared
                        // CharacterSender, which is created on demand.
                        this.SendText(ch);
                        return this.FindStartCommand;
                }
            }
            else
            {
                // With special handling off there is no command syntax, so backslashes and line
                // feeds are forwarded like any other character.
                this.SendText(ch);
                return this.FindStartCommand;
            }
        }

        /// <summary>
        /// Read the command.
        /// </summary>
        /// <param name="ch">
        /// A <see cref="char"/> that control the switch case.
        /// </param>
        /// <returns>
        /// The new state.
        /// </returns>
        private FSM<char>.StateFn ReadCommand(char ch)
        {
            // Each character is echoed as typed, but echoes appear only when EchoCommands is set.
            switch (ch) 
	        {
                // Only CR ends a command line. An LF reaching this state falls to the default case
                // and is stored like any other character; the tokenizer later treats it as
                // whitespace.
                case '\r':
                    this.ReceiveText(ch, true);
                    // The echoed CR is followed by an LF so that command output starts on a fresh
                    // line of the display.
                    this.ReceiveText('\n', true);
                    // A backslash followed directly by CR is an empty command. It returns to
                    // passthrough with no output and nothing queued.
                    if (this.mCommand.Length > 0)
                    {
                        var command = this.mCommand.ToString();
                        // HandleCommand prints or queues the result and returns the next state,
                        // which is always FindStartCommand.
                        return this.HandleCommand(command);
                    }
                    else
                    {
                        return this.FindStartCommand;
                    }

                case '\b':
                    // A backspace is echoed and drops the last buffered character. On an empty
                    // buffer nothing is removed, and the machine stays in ReadCommand.
                    this.ReceiveText(ch, true);
                    if (this.mCommand.Length > 0)
                    {
                        this.mCommand.Remove(this.mCommand.Length - 1, 1);
                    }

                    break;
                // A backslash inside a command, as in the DOS path C:\TEMP, is part of the text. A
                // backslash as the very first character after the starting one is an escape: two
                // backslashes in a row send one backslash to the other side and return to
                // passthrough.
                case '\\':
                    if (this.mCommand.Length > 0)
                    {
                        this.ReceiveText('\\', true);
                        this.mCommand.Append(ch);
                    }
                    else
                    {
                        // The starting backslash was only echoed, so this is the only backslash
                        // that reaches the other side.
                        this.SendText(ch);
                        return this.FindStartCommand;
                    }

                    break;
                default:
                    this.ReceiveText(ch, true);
                    // Ordinary characters, including spaces and quotes, are kept verbatim for the
                    // tokenizer in HandleCommand.
                    this.mCommand.Append(ch);

                    break;
	        }

            // Every path except CR and the escaped backslash keeps reading the same command line.
            return this.ReadCommand;
        }

        /// <summary>
        /// Receive info about the command in case something wrong.
        /// </summary>
        /// <param name="ch">
        /// A <see cref="char"/> that will be send.
        /// </param>
        /// <param name="isEcho">
        /// a <see cref="bool"/> that is true if it is an echo.
        /// </param>
        private void ReceiveText(char ch, bool isEcho)
        {
            // Echoed characters are suppressed unless EchoCommands is set. Text passed with isEcho
            // false is always shown.
            if (!isEcho || this.EchoCommands)
            {
                this.ReceiveText(ch.ToString());
            }
        }

        /// <summary>
        /// Take a char and send it as the string of the char.
        /// </summary>
        /// <param name="text">Text to send.</param>
        private void ReceiveText(string text)
        {
            // User-facing text is encoded with TextEncoding and pushed into the top filter's
            // receive path. It is shown to the user and never sent to the remote unit.
            this.CommHandler.TopFilter.ReceiveData(this.TextEncoding.GetBytes(text));
        }

        /// <summary>
        /// Take a char and make it a string and call SendText(string text).
        /// </summary>
        /// <param name="ch">
        /// The <see cref="char"/>.
        /// </param>
        private void SendText(char ch)
        {
            // The character itself is sent before any extra LF, so the pair leaves as CR then LF.
            this.SendText(ch.ToString());

            // Handle LF after every CR.
            if (this.LfWithCR && ch == '\r')
            {
                this.SendText('\n');
            }
        }

        /// <summary>
        /// Call the CharacterFilter and have it send all readed characters.
        /// </summary>
        /// <param name="text">The text that you want to send.</param>
        private void SendText(string text)
        {
            // GetCharacterFilter makes sure a sender exists and is queued before the bytes are
            // handed to it.
            this.GetCharacterFilter().SendData(TextEncoding.GetBytes(text));
        }

        /// <summary>
        /// Creat a neu character filter if none have been created.
        /// </summary>
        /// <returns>
        /// The new character filter.
        /// </returns>
        private CharacterSender GetCharacterFilter()
        {
            // The sender is created lazily and enqueued once. It stays the target for forwarded
            // text until RemoveSender finishes it. That happens at a starting backslash, when
            // another operation is enqueued while the sender is current, or when special handling
            // is turned off.
            if (this.mSender == null)
            {
                this.mSender = new CharacterSender("Sender");
                this.CommHandler.EnqueueOperation(this.mSender);
            }
            
            return this.mSender;
        }

        /// <summary>
        /// Handle the read command.
        /// </summary>
        /// <param name="command">
        /// A <see cref="string"/> to be read.
        /// </param>
        /// <returns>
        /// The new state.
        /// </returns>
        private StateFn HandleCommand(string command)
        {
            // Filter http://www.regular-expressions.info/delimiters.html
            OperationFilter opFilter = null;
            // Any exception while parsing or starting a command is caught below, reported, and
            // followed by help for that line, so a bad line still returns the machine to
            // passthrough.
            try
            {
                // ARGUMENTS splits the line on whitespace. Double quotes group words and are
                // removed. Example: PUT "my file.txt" C:\x.txt gives the tokens PUT, my file.txt
                // and C:\x.txt. A pair of quotes with nothing inside gives an empty token.
                Match match = Regex.Match(command, ARGUMENTS);
                // All captures of the repeated group arg are kept in order, so the array holds
                // every token, not only the last one matched.
                string[] arguments = match.Groups["arg"].Captures.OfType<Capture>().Select(c => c.Value).ToArray();

                // An empty line, or one whose first token is an empty quoted string, does nothing:
                // no output and no queued operation.
                if (arguments.Length > 0 && arguments[0].Length > 0)
                {
                    // A first token starting with ';' marks a comment, even with no space after
                    // it, as in ;Hello.
                    if (arguments[0][0] == ';')
                    {
                        // Leading whitespace is skipped in the raw line, not in the tokens, so the
                        // text after ';' is printed with its original spacing and quotes. Example:
                        // "  ;step 2" prints "step 2".
                        int i = 0;
                        while (char.IsWhiteSpace(command[i]))
                        {
                            i++;
                        }

                        string comment = command.Substring(i + 1);
                        this.ReceiveText(comment + Environment.NewLine);
                    }
                    else
                    {
                        // The first token is upper-cased, so commands are case-insensitive. Each
                        // case prints a confirmation, prints an error with help, or sets opFilter,
                        // which is queued after the switch.
                        switch (arguments[0].ToUpper())
                        {
                            case "GET":
                            case "PUT":
                                {
                                    // Exactly a command and two paths are accepted. For PUT the
                                    // first path is local and the second remote; for GET it is the
                                    // reverse. Example: "GET a" has two tokens, so ErrorMessage
                                    // prints "Too few arguments, GET takes two arguments."
                                    // followed by the GET help.
                                    if (arguments.Length == 3)
                                    {
                                        string cmd = arguments[0];
                                        string sourceFile = arguments[1];
                                        string destinationFile = arguments[2];

                                        ReceiveText(arguments[0].ToUpper() + " from: \"" + sourceFile + "\" to: \"" + destinationFile + '"' + Environment.NewLine);

                                        // Only PUT turns its local path into a full path. GET
                                        // passes the local destination as typed.
                                        if (cmd.Equals("PUT", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // A directory is sent with all its files.
                                            if (Directory.Exists(sourceFile))
                                            {
                                                sourceFile = Path.GetFullPath(sourceFile);
                                                opFilter = new DosDirectorySender(string.Empty, sourceFile, destinationFile, this.TftpHost, this.TftpPort);
                                                break;
                                            }

                                            sourceFile = Path.GetFullPath(sourceFile);
                                            // A single file gets a FileHandler with the local full
                                            // path first, 0L second, the remote name third and
                                            // true fourth, then the TFTP host and port.
                                            opFilter = new FileHandler(sourceFile, 0L, destinationFile, true, this.TftpHost, this.TftpPort);
                                            break;
                                        }

                                        // GET swaps the order so FileHandler again gets the local
                                        // path first and the remote path third, with false where
                                        // PUT passes true.
                                        opFilter = new FileHandler(destinationFile, 0L, sourceFile, false, this.TftpHost, this.TftpPort);
                                    }
                                    else
                                    { 
                                         /***** GET TFTP Error message *****/
                                        this.ReceiveText(ErrorMessage(arguments, 3, 0));
                                    }

                                    // On the error path opFilter stays null, so nothing is queued.
                                    break;
                                }
                            
                            case "QUIT":
                                {
                                    // QUIT takes no arguments. "QUIT now" goes to ErrorMessage
                                    // with expected length 1, which prints "Too many arguments,
                                    // QUIT takes no argument." and the QUIT help.
                                    if (arguments.Length == 1)
                                    {
                                        // The confirmation is printed before ExitRequested is
                                        // raised.
                                        this.ReceiveText("Closing" + Environment.NewLine);
                                        this.OnExitRequested(null);
                                        break;
                                    }

                                         /***** QUIT Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 1, 0));
                                    
                                    break;
                                }

                            case "EXET":
                                {
                                    int timeOut;
                                    // Needs a timeout followed by at least one command word, and
                                    // the timeout must parse as int. Example: "EXET 5000 dir C:\"
                                    // gives timeOut 5000 and the command "dir C:\ ".
                                    if (arguments.Length > 2 && int.TryParse(arguments[1], out timeOut))
                                    {
                                        string dosCommand = string.Empty;
                                        // Tokens are joined with one space after each, the last
                                        // included. Original spacing and quotes are lost: EXE "my
                                        // prog.exe" /q becomes "my prog.exe /q ".
                                        for (int i = 2; i < arguments.Length; i++)
                                        {
                                            dosCommand = dosCommand + arguments[i] + ' ';
                                        }

                                        // The timeout is passed on as typed; the help text gives
                                        // it in milliseconds. The confirmation is printed after
                                        // the operation is built but before it is queued.
                                        opFilter = new PromptArgumentCommand(string.Empty, false, dosCommand, timeOut);
                                        this.ReceiveText("Timeout set to: " + timeOut + "ms Command is: " + dosCommand + Environment.NewLine);
                                        break;
                                    }

                                    /***** EXET Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 3, 0));

                                    break;
                                }
                            
                            case "EXE":
                                {
                                    // EXE needs at least one word after it. The command is rebuilt
                                    // the same way as for EXET, starting at the second token.
                                    if (arguments.Length > 1)
                                    {
                                        string dosCommand = string.Empty;
                                        for (int i = 1; i < arguments.Length; i++)
                                        {
                                            dosCommand = dosCommand + arguments[i] + ' ';
                                        }

                                        // Same constructor as EXET, but without the timeout
                                        // argument.
                                        opFilter = new PromptArgumentCommand(string.Empty, false, dosCommand);
                                        this.ReceiveText("Command is: " + dosCommand + Environment.NewLine);
                                        break;
                                    }

                                    /***** EXE Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                 
                                    break;
                                }
                            
                            case "EXED":
                                {
                                    // EXED accepts the same forms as EXE.
                                    if (arguments.Length > 1)
                                    {
                                        string dosCommand = string.Empty;
                                        for (int i = 1; i < arguments.Length; i++)
                                        {
                                            dosCommand = dosCommand + arguments[i] + ' ';
                                        }

                                        // Passes true where EXE passes false, and adds a trailing
                                        // false. The help describes EXED as running the DOS
                                        // command in FORTH mode.
                                        opFilter = new PromptArgumentCommand(string.Empty, true, dosCommand, false);
                                        this.ReceiveText("Command is: " + dosCommand + Environment.NewLine);
                                        break;
                                    }

                                    /***** EXED Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }

                            case "EXEDT":
                                {
                                    int timeOut;
                                    // EXEDT uses EXED's flags and EXET's parsing: the second token
                                    // is the timeout and the command starts at the third.
                                    if (arguments.Length > 2 && int.TryParse(arguments[1], out timeOut))
                                    {
                                        string dosCommand = string.Empty;
                                        for (int i = 2; i < arguments.Length; i++)
                                        {
                                            dosCommand = dosCommand + arguments[i] + ' ';
                                        }

                                        // The timeout sits between the command text and the
                                        // trailing false, which keeps EXED's last argument.
                                        opFilter = new PromptArgumentCommand(string.Empty, true, dosCommand, timeOut, false);
                                        this.ReceiveText("Timeout set to: " + timeOut + "ms Command is: " + dosCommand + Environment.NewLine);
                                        break;
                                    }

                                    /***** EXEDT Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 3, 0));

                                    break;
                                }

                            case "TELNET":
                                {
                                    // TELNET with no subcommand uses ErrorMessage with expected
                                    // length 3 and index 0. That prints "Too few arguments, TELNET
                                    // takes two arguments." and the TELNET help.
                                    if (arguments.Length > 1)
                                    {
                                        // PORT and IP act on the last TcpComm in the stack. It is
                                        // null when the link has none.
                                        TcpComm tcp = CommHandler.Filters.OfType<TcpComm>().LastOrDefault();
                                        switch (arguments[1].ToUpper())
                                        {
                                            case "USE":
                                                // USE acts only with no further arguments. With
                                                // extra arguments nothing is printed and nothing
                                                // changes.
                                                if (arguments.Length == 2)
                                                {
                                                    // An existing TcpComm is kept as it is; only a
                                                    // missing one is created.
                                                    if (tcp == null)
                                                    {
                                                        var conFilter = CommHandler.Filters.OfType<ConnectionFilter>().LastOrDefault();

                                                        // With a ConnectionFilter present, the new TcpComm
                                                        // becomes its lower filter, the connection is
                                                        // dropped, and the TcpComm's upward link is pointed
                                                        // at the ConnectionFilter's upper filter. Only the
                                                        // port, 5023, is set here; TELNET IP sets the host.
                                                        if (conFilter != null)
                                                        {
                                                            // Connect to tcp
                                                            tcp = new TcpComm();
                                                            tcp.Port = 5023;
                                                            conFilter.DownwardsFilter = tcp;
                                                            conFilter.Disconnect();
                                                            conFilter.DownwardsFilter.UpwardsFilter = conFilter.UpwardsFilter;
                                                        }
                                                        else
                                                        {
                                                            // Maybe is ConnectionFilter not used yet you can directly assign the top of the stack.
                                                            var filter = CommHandler.Filters.LastOrDefault();

                                                            // Without a ConnectionFilter, the TcpComm goes below
                                                            // the last filter in the stack, or below the top
                                                            // filter when the stack lists none.
                                                            if (filter != null)
                                                            {
                                                                tcp = new TcpComm();
                                                                tcp.Port = 5023;
                                                                filter.DownwardsFilter = tcp;
                                                            }
                                                            else
                                                            {
                                                                tcp = new TcpComm();
                                                                tcp.Port = 5023;
                                                                CommHandler.TopFilter.DownwardsFilter = tcp;
                                                            }
                                                        }  
                                                    }

                                                    // LF after CR is switched on whether the TcpComm is
                                                    // new or already existed. TftpHost keeps its value.
                                                    LfWithCR = true;
                                                    this.ReceiveText("Is using telnet." + Environment.NewLine);
                                                }

                                                break;
                                            case "PORT":
                                                // PORT needs an existing TcpComm and exactly one
                                                // integer.
                                                if (tcp != null)
                                                {
                                                    // Example: "TELNET PORT abc" has the right count, so
                                                    // ErrorMessage prints "TELNET PORT must have an
                                                    // integer as second argument."
                                                    int port = 0;
                                                    if (arguments.Length == 3 && int.TryParse(arguments[2], out port))
                                                    {
                                                        // The state is read before disconnecting. A link
                                                        // that was Ready is reconnected on the new port; an
                                                        // idle link stays idle.
                                                        var wasConnected = tcp.Connected == ConnectionState.Ready;
                                                        tcp.Disconnect();
                                                        tcp.Port = port;
                                                        if (wasConnected)
                                                        {
                                                            tcp.Connect();
                                                        }

                                                        this.ReceiveText("Port is set to: " + port + Environment.NewLine);
                                                        break;
                                                    }

                                                    /***** PORT Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                    break;
                                                }

                                                // Reached when there is no TcpComm. TELNET USE adds
                                                // one.
                                                this.ReceiveText("You have no telnet in use." + Environment.NewLine);
                                                break;
                                            case "IP":
                                                if (tcp != null)
                                                {
                                                    if (arguments.Length == 3)
                                                    {
                                                        string ipReg = @"^(\d{1,3}\.){3}\d{1,3}$";
                                                        if (Regex.IsMatch(arguments[2], ipReg))
                                                        {
                                                            // The link is disconnected and, unlike PORT, not
                                                            // reconnected here. The new host also becomes the
                                                            // TFTP host, so GET and PUT go to the same address.
                                                            tcp.Disconnect();
                                                            tcp.Host = arguments[2];
                                                            this.TftpHost = tcp.Host;
                                                            this.ReceiveText("IP-address is set to: " + arguments[2] + Environment.NewLine);
                                                            break;
                                                        }

                                                        this.ReceiveText("It is not an IP-address as argument." + Environment.NewLine);
                                                        break;
                                                    }

                                                    /***** IP Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                    break;
                                                }

                                                this.ReceiveText("You have no telnet in use." + Environment.NewLine);
                                                break;
                                            // An unknown subcommand prints the TELNET help through
                                            // Help(arguments), which sees TELNET first and the
                                            // unknown word second.
                                            default:
                                                this.ReceiveText("Match no first TELNET argument." + Environment.NewLine);
                                                this.ReceiveText(Help(arguments));
                                                break;
                                        }

                                        break;
                                    }
                                    
                                    /***** TELNET Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 3, 0));
                                    break;
                                }

                            case "READ":
                                {
                                    // READ takes one path, quoted if it contains spaces.
                                    if (arguments.Length == 2)
                                    {
                                        // The explicit cast builds the event arguments through a
                                        // user-defined conversion from string on
                                        // ValueEventArgs<string>; string is sealed, so no other
                                        // cast is possible. Opening the file is left to whoever
                                        // handles SwitchStreamRequested.
                                        this.OnSwitchStreamRequested((ValueEventArgs<string>)arguments[1]);
                                        this.ReceiveText("Read following file: \"" + arguments[1] + '"' + Environment.NewLine);
                                        break;
                                    }

                                    /***** READ Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }

                            case "DELAY":
                                {
                                    int delay;
                                    // Example: "DELAY 2000" queues a DelayOperation of 2000, which
                                    // the help gives in milliseconds. "DELAY 2s" fails to parse
                                    // and prints "DELAY must have an integer as first argument."
                                    if (arguments.Length == 2 && int.TryParse(arguments[1], out delay))
                                    {
                                        this.ReceiveText("Delay set to:" + delay + Environment.NewLine);
                                        // The delay is not waited for here. The operation is
                                        // queued like the others and takes its place in the queue.
                                        opFilter = new DelayOperation(delay);
                                        break;
                                    }

                                    /***** DELAY Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }
                                                           
                            case "SETDIR":
                                {
                                    // SETDIR raises SwitchDir with the raw path. No check is made
                                    // here that the directory exists.
                                    if (arguments.Length == 2)
                                    {
                                        this.OnSwitchDir(new ValueEventArgs<string>(arguments[1]));
                                        this.ReceiveText("Change path to: \"" + arguments[1] + '"' + Environment.NewLine);
                                        break;
                                    }
                                    
                                    /***** SETDIR Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }

                            case "TRACE":
                                {
                                    if (arguments.Length > 1)
                                    {
                                        // Tracer is set from outside this class. When it is null,
                                        // every TRACE subcommand only prints "No tracer exists."
                                        if (Tracer != null)
                                        {
                                            switch (arguments[1].ToUpper())
                                            {
                                                case "ON":
                                                    // ON and OFF take no value. ON connects the tracer
                                                    // filter and OFF disconnects it.
                                                    if (arguments.Length == 2)
                                                    {
                                                         ReceiveText("Turning on tracer" + Environment.NewLine);
                                                         Tracer.Connect();
                                                         break;
                                                    }

                                                    /***** TRACE ON Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                    break;
                                                case "OFF":
                                                    if (arguments.Length == 2)
                                                    {
                                                        this.ReceiveText("Turning off tracer" + Environment.NewLine);
                                                        Tracer.Disconnect();
                                                        break;
                                                    }

                                                    /***** TRACE OFF Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                    break;
                                                case "TARGET":
                                                    // TARGET needs exactly one path.
                                                    if (arguments.Length == 3)
                                                    {
                                                        // A relative target is resolved against the current
                                                        // working directory. Its parent directory is created
                                                        // first, and that call does nothing when the folder
                                                        // exists. Example: TRACE TARGET logs\run.txt creates
                                                        // logs if needed.
                                                        string path = Path.GetFullPath(arguments[2]);
                                                        string dir = Path.GetDirectoryName(path);
                                                        Directory.CreateDirectory(dir);
                                                        Tracer.TraceTarget = path;
                                                        this.ReceiveText("Set target to: \"" + path + '"' + Environment.NewLine);
                                                        break;
                                                    }

                                                    /***** TRACE TARGET Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                    break;
                                                case "SECONDS":
                                                case "MINUTES":
                                                case "HOURS":
                                                case "MILLIS":
                                                    // All four unit words share one parse. The inner
                                                    // switch on the same word turns the value into
                                                    // milliseconds.
                                                    int time;
                                                    if (arguments.Length == 3 && int.TryParse(arguments[2], out time))
                                                    {
                                                        // Example: "TRACE MINUTES 5" gives 5 * 60000 =
                                                        // 300000 ms, and "TRACE HOURS 2" gives 7200000. The
                                                        // product is an int, so values above 596 hours,
                                                        // 35791 minutes or 2147483 seconds are beyond its
                                                        // range.
                                                        int correctTime = 0;
                                                        switch (arguments[1].ToUpper())
                                                        {
                                                            case "SECONDS":
                                                                {
                                                                    correctTime = time * 1000;
                                                                    break;
                                                                }

                                                            case "MINUTES":
                                                                {
                                                                    correctTime = time * 60000;
                                                                    break;
                                                                }

                                                            case "HOURS":
                                                                {
                                                                    correctTime = time * 3600000;
                                                                    break;
                                                                }

                                                            case "MILLIS":
                                                                {
                                                                    correctTime = time;
                                                                    break;
                                                                }
                                                        }

                                                        // The help says a new trace file is then started at
                                                        // this interval, named from TARGET plus a time
                                                        // stamp.
                                                        Tracer.NewTraceFileMillis = correctTime;
                                                        this.ReceiveText("Time changed to: " + correctTime + "ms" + Environment.NewLine);
                                                        break;
                                                    }

                                                    /***** TRACE SECONDS MINUTES HOURS MILLIS Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                    break;
                                                // An unknown subcommand prints the TRACE help for
                                                // that word, which falls to the overview of TRACE
                                                // options.
                                                default:
                                                    this.ReceiveText("Match no first TRACE argument." + Environment.NewLine);
                                                    this.ReceiveText(Help(arguments));
                                                    break;
                                            }

                                            // Leaves the TRACE case after a subcommand ran, so "No
                                            // tracer exists." appears only when Tracer is null.
                                            break;
                                        }

                                        this.ReceiveText("No tracer exists." + Environment.NewLine);
                                        
                                        break;
                                    }

                                    // TRACE alone uses expected length 2 and index 1. With one
                                    // token the count equals the index, so the text is "Too few
                                    // arguments, TRACE takes at least one argument."
                                    this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                    
                                    break;
                                }
                            
                            case "INFO":
                                {
                                    if (arguments.Length > 1)
                                    {
                                        // When Info is null, INFO subcommands print nothing at
                                        // all.
                                        if (this.Info != null)
                                        {
                                            switch (arguments[1].ToUpper())
                                            {
                                                case "ON":
                                                    // "Info on" and "Info off" are printed with no
                                                    // trailing newline.
                                                    if (arguments.Length == 2)
                                                    {
                                                        this.Info.Connect();
                                                        this.ReceiveText("Info on");
                                                        break;
                                                    }
                                                    
                                                    /***** INFO ON Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 2, 1) + Environment.NewLine);

                                                    break;
                                                case "OFF":
                                                    if (arguments.Length == 2)
                                                    {
                                                        this.Info.Disconnect();
                                                        this.ReceiveText("Info off");
                                                        break;
                                                    }
                                                    
                                                    /***** INFO OFF Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 2, 1) + Environment.NewLine);
                                                    break;
                                                case "FORMAT":
                                                    // FORMAT needs at least one pattern word after it.
                                                    if (arguments.Length > 2)
                                                    {
                                                        string dateFormat = string.Empty;
                                                        // All remaining tokens are joined with spaces,
                                                        // trailing space included, and the result goes to
                                                        // TimeStampFormat. Example: INFO FORMAT yyyy-MM-dd
                                                        // HH:mm sets "yyyy-MM-dd HH:mm ".
                                                        for (int i = 2; i < arguments.Length; i++)
                                                        {
                                                            dateFormat = dateFormat + arguments[i] + ' ';
                                                        }

                                                        this.ReceiveText("Set this format:" + dateFormat + Environment.NewLine);
                                                        this.Info.TimeStampFormat = dateFormat;
                                                        break;
                                                    }
                                                    
                                                    /***** INFO FORMAT Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                    break;
                                                default:
                                                    this.ReceiveText("Match no first INFO argument." + Environment.NewLine);
                                                    this.ReceiveText(Help(arguments));
                                                    break;
                                            }
                                        }

                                        // Also reached when Info is null, so that case ends
                                        // silently.
                                        break;
                                    }

                                    // INFO alone prints "Too few arguments, INFO takes at least
                                    // one argument." and the INFO help.
                                    this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                    break;
                                }

                           case "HELP":
                                {
                                    // The HELP token is skipped. HELP alone passes an empty array
                                    // and lists all commands; HELP SERIAL CHANGE passes SERIAL and
                                    // CHANGE for the nested help.
                                    this.ReceiveText(Help(arguments.Skip(1).ToArray()));
                                    break;
                                }

                            case "SERIAL":
                                {
                                    if (arguments.Length > 1)
                                    {
                                        // The finder is pointed at the last SerialComm before each
                                        // subcommand, so it follows the stack after TELNET or
                                        // SERIAL USE has changed it. It gets null when no
                                        // SerialComm is present.
                                        var serial = CommHandler.Filters.OfType<SerialComm>().LastOrDefault();
                                        SerialFinder.SerialComm = serial;
                                        switch (arguments[1].ToUpper())
                                        {
                                            case "USE":
                                                // USE creates a serial link only when none exists
                                                // and no extra argument was given.
                                                if (serial == null && arguments.Length == 2)
                                                {
                                                    var conFilter = CommHandler.Filters.OfType<ConnectionFilter>().LastOrDefault();

                                                    // Same insertion as TELNET USE: a new SerialComm on
                                                    // a fresh SerialPort goes below the
                                                    // ConnectionFilter, the connection is dropped, and
                                                    // the upward link is reconnected. TftpHost is
                                                    // cleared, so GET and PUT have no TFTP host until
                                                    // TFTP IP or TELNET IP sets one, and LF after CR is
                                                    // switched off.
                                                    if (conFilter != null)
                                                    {
                                                        SerialFinder.SerialComm = new SerialComm(new System.IO.Ports.SerialPort());
                                                        conFilter.DownwardsFilter = SerialFinder.SerialComm;
                                                        conFilter.Disconnect();
                                                        conFilter.DownwardsFilter.UpwardsFilter = conFilter.UpwardsFilter;
                                                        this.TftpHost = null;
                                                        this.LfWithCR = false;
                                                    }
                                                    else
                                                    {
                                                        // Without a ConnectionFilter, the SerialComm goes
                                                        // below the last listed filter, or below the top
                                                        // filter when the stack is empty. The TFTP and LF
                                                        // changes are the same.
                                                        var filter = CommHandler.Filters.LastOrDefault();

                                                        if (filter != null)
                                                        {
                                                            SerialFinder.SerialComm = new SerialComm(new System.IO.Ports.SerialPort());
                                                            filter.DownwardsFilter = SerialFinder.SerialComm;
                                                            this.TftpHost = null;
                                                            this.LfWithCR = false;
                                                        }
                                                        else
                                                        {
                                                            // An empty stack gets the link directly under the top, as TELNET USE does.
                                                            SerialFinder.SerialComm = new SerialComm(new System.IO.Ports.SerialPort());
                                                            CommHandler.TopFilter.DownwardsFilter = SerialFinder.SerialComm;
                                                            this.TftpHost = null;
                                                            this.LfWithCR = false;
                                                        }
                                                    }
                                                    
                                                    this.ReceiveText("Is now using serial." + Environment.NewLine);
                                                    break;
                                                }
                                                else if (arguments.Length != 2)
                                                {
                                                    /***** USE Error message *****/
                                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                                    break;
                                                }

                                                // Reached when a SerialComm already exists and USE
                                                // had no extra argument. Nothing is changed.
                                                this.ReceiveText("Is using serial." + Environment.NewLine);
                                                break;
                                            case "SETTINGS":
                                                if (arguments.Length == 2)
                                                {
                                                    // The finder reports on the SerialComm assigned just
                                                    // above.
                                                    this.ReceiveText(SerialFinder.Settings() + Environment.NewLine);
                                                    break;
                                                }

                                               this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                               break;
                                            case "SEARCH":
                                                // SEARCH blocks this call until the finder stops,
                                                // printing its status on every pass of the loop.
                                                // Forwarding and command processing wait meanwhile.
                                                // The found settings are then listed for SERIAL
                                                // CHOOSE.
                                                if (arguments.Length == 2)
                                                {
                                                    this.ReceiveText("Disconnecting");
                                                    SerialFinder.SearchSmall();                         
                                                    while (SerialFinder.IsSearching())
                                                    {
                                                        this.ReceiveText(SerialFinder.Status());
                                                    }
                                                   
                                                    this.ReceiveText(SerialFinder.Status() + Environment.NewLine);
                                                    this.ReceiveText(Environment.NewLine + SerialFinder.Result());
                                                    this.ReceiveText("You can now use SERIAL CHOOSE to select a setting." + Environment.NewLine);
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;
                                            case "AUTO":
                                                if (arguments.Length == 2)
                                                {
                                                    // A placeholder is printed first. The result of Auto
                                                    // is preceded by a CR, so on a terminal it
                                                    // overwrites the placeholder on the same line.
                                                    this.ReceiveText("Searching. . .");
                                                    this.ReceiveText('\r' + SerialFinder.Auto());
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;
                                            case "SEARCHALL":
                                                if (arguments.Length == 2)
                                                {
                                                    // SEARCHALL returns at once and the search goes on
                                                    // in the background. STATUS, CANCEL and RESULT are
                                                    // the ways to follow it.
                                                    SerialFinder.SearchAllInBackground();
                                                    this.ReceiveText("The search is now running in the background, use SERIAL STATUS or SERIAL CANCEL" + Environment.NewLine);
                                                    this.ReceiveText("to interact with the search and SERIAL RESULT to view the result." + Environment.NewLine);
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;                                   
                                            case "STATUS":
                                                if (arguments.Length == 2)
                                                {
                                                    // Progress of a background search, framed by
                                                    // newlines.
                                                    this.ReceiveText(Environment.NewLine + SerialFinder.StatusAll() + Environment.NewLine);
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;
                                            case "CANCEL":
                                                if (arguments.Length == 2)
                                                {
                                                    // The confirmation is printed whether or not a
                                                    // search was running.
                                                    SerialFinder.CancelSearching();
                                                    this.ReceiveText("Searching is cancelled. " + Environment.NewLine);
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;
                                            case "RESULT":
                                                if (arguments.Length == 2)
                                                {
                                                    // RESULT refuses while a search is running, so no
                                                    // partial list is shown. SERIAL CANCEL ends the
                                                    // search early.
                                                    if (!SerialFinder.IsSearching())
                                                    {
                                                        this.ReceiveText(Environment.NewLine + SerialFinder.Result() + Environment.NewLine);
                                                        break;
                                                    }

                                                    this.ReceiveText("Is still searching wait for it to finish or cannel the search to view the result." + Environment.NewLine);
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;
                                            case "PORTS":
                                                if (arguments.Length == 2)
                                                {
                                                    // Port names as the finder returns them; no newline
                                                    // is added here.
                                                    this.ReceiveText(SerialFinder.Ports());
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                                break;
                                            case "CHOOSE":
                                                // CHOOSE takes the number of a found setting from
                                                // SEARCH or RESULT. Both failure paths give the same
                                                // error: "SERIAL CHOOSE two" prints "SERIAL CHOOSE
                                                // must have an integer as second argument."
                                                if (arguments.Length == 3)
                                                {
                                                    int choice;
                                                    if (int.TryParse(arguments[2], out choice))
                                                    {
                                                        this.ReceiveText(SerialFinder.Choose(choice));
                                                        break;
                                                    }
                                                    
                                                    this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 3, 1));
                                                break;
                                            case "CHANGE":
                                                // CHANGE needs a setting name and one value, as in
                                                // SERIAL CHANGE BAUDRATE 9600. Other counts use
                                                // ErrorMessage(arguments, 4, 2): "SERIAL CHANGE
                                                // PARITY" prints "Too few arguments, SERIAL CHANGE
                                                // PARITY takes one argument."
                                                if (arguments.Length == 4)
                                                {
                                                    switch (arguments[2].ToUpper())
                                                    {
                                                        case "BAUDRATE":
                                                            int baudRate;
                                                            // Baud rate and data bits are only checked to be
                                                            // integers here. A non-number prints "SERIAL CHANGE
                                                            // BAUDRATE X must have an integer as third
                                                            // argument."
                                                            if (int.TryParse(arguments[3], out baudRate))
                                                            {
                                                                this.ReceiveText(SerialFinder.ChangeBaudRate(baudRate));
                                                            }
                                                            else
                                                            {
                                                                this.ReceiveText(ErrorMessage(arguments, 4, 3));
                                                            }

                                                            break;
                                                        case "DATABITS":
                                                            int dataBits;
                                                            if (int.TryParse(arguments[3], out dataBits))
                                                            {
                                                                this.ReceiveText(SerialFinder.ChangeDataBits(dataBits));
                                                            }
                                                            else
                                                            {
                                                                this.ReceiveText(ErrorMessage(arguments, 4, 3));
                                                            }

                                                            break;
                                                        case "PARITY":
                                                            // Parity, stop bits and handshake values are
                                                            // upper-cased and checked against a fixed list
                                                            // before the finder is called. The lists are the
                                                            // System.IO.Ports enum names in upper case.
                                                            string[] possibleParityArg = { "NONE", "EVEN", "MARK", "ODD", "SPACE" };
                                                            if (possibleParityArg.Contains(arguments[3].ToUpper()))
                                                            {
                                                                this.ReceiveText(SerialFinder.ChangeParity(arguments[3].ToUpper()));
                                                            }
                                                            else
                                                            {
                                                                // An invalid value prints the CHANGE help for that
                                                                // setting, because Help gets SERIAL, CHANGE and the
                                                                // setting name.
                                                                this.ReceiveText("Not a valid argument.");
                                                                this.ReceiveText(Environment.NewLine);
                                                                this.ReceiveText(Help(arguments));
                                                            }

                                                            break;
                                                        case "STOPBITS":
                                                            string[] possibleStopBitsArg = { "ONE", "TWO", "ONEPOINTFIVE" };
                                                            if (possibleStopBitsArg.Contains(arguments[3].ToUpper()))
                                                            {
                                                                this.ReceiveText(SerialFinder.ChangeStopBits(arguments[3].ToUpper()));
                                                            }
                                                            else
                                                            {
                                                                this.ReceiveText("Not a valid argument.");
                                                                this.ReceiveText(Environment.NewLine);
                                                                this.ReceiveText(Help(arguments));
                                                            }

                                                            break;
                                                        case "HANDSHAKE":
                                                            string[] possibleHandshakeArg = { "XONXOFF", "NONE", "REQUESTTOSEND", "REQUESTTOSENDXONXOFF" };
                                                            if (possibleHandshakeArg.Contains(arguments[3].ToUpper()))
                                                            {
                                                                this.ReceiveText(SerialFinder.ChangeHandshake(arguments[3].ToUpper()));
                                                            }
                                                            else
                                                            {
                                                                this.ReceiveText("Not a valid argument.");
                                                                this.ReceiveText(Environment.NewLine);
                                                                this.ReceiveText(Help(arguments));
                                                            }

                                                            break;
                                                        case "PORTNAME":                                                          
                                                            // The port name is passed as typed, with no check
                                                            // here. SERIAL PORTS lists the valid names.
                                                            this.ReceiveText(SerialFinder.ChangePortName(arguments[3]));                                                       
                                                            break;
                                                        case "DTR":
                                                            // DTR accepts ENABLE or DISABLE in any letter case.
                                                            if (arguments[3].ToUpper().Equals("ENABLE") || arguments[3].ToUpper().Equals("DISABLE"))
                                                            {
                                                                this.ReceiveText(SerialFinder.ChangeDtrEnable(arguments[3].ToUpper()));
                                                            }
                                                            else
                                                            {
                                                                this.ReceiveText("Not a valid argument.");
                                                                this.ReceiveText(Environment.NewLine);
                                                                this.ReceiveText(Help(arguments));
                                                            }

                                                            break;
                                                        default:
                                                            // An unknown setting name prints the CHANGE help
                                                            // with the list of setting names.
                                                            this.ReceiveText("Not a valid argument.");
                                                            this.ReceiveText(Environment.NewLine);
                                                            this.ReceiveText(Help(arguments));

                                                            break;
                                                    }

                                                    // A single newline ends every CHANGE outcome,
                                                    // including the invalid-value branches above.
                                                    this.ReceiveText(Environment.NewLine);
                                                    break;
                                                }

                                                this.ReceiveText(ErrorMessage(arguments, 4, 2));
                                                break;
                                            default:
                                                // An unknown SERIAL subcommand prints the SERIAL
                                                // help for that word, which falls to the overview
                                                // list.
                                                this.ReceiveText(Help(arguments));
                                                break;
                                        }

                                        break;
                                    }

                                    // SERIAL alone prints "Too few arguments, SERIAL takes at
                                    // least one argument." and the SERIAL help.
                                    this.ReceiveText(ErrorMessage(arguments, 2, 1));
                                    break;
                                }

                            case "DEL":
                            case "DELETE":
                                {
                                    if (arguments.Length == 2)
                                    {
                                        // Only rooted DOS paths (a drive or a leading backslash)
                                        // are accepted. A relative name is refused with help
                                        // instead of going to the DOS delete.
                                        if (PathConversion.IsDosPathRooted(arguments[1]))
                                        {
                                            // The path is passed as typed, with null as the first
                                            // argument; MKDIR does the same.
                                            opFilter = new DosPatternDelete(null, arguments[1]);
                                            break;
                                        }

                                        this.ReceiveText("Argument is not a path or a file." + Environment.NewLine);
                                        this.ReceiveText(Help(arguments));

                                        break;
                                    }

                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }

                           case "MKDIR":
                            case "MD":
                                {
                                    if (arguments.Length == 2)
                                    {
                                        // Uses the same rooted-path rule as DEL before
                                        // DosDirectoryCreateStructure is queued.
                                        if (PathConversion.IsDosPathRooted(arguments[1]))
                                        {
                                            opFilter = new DosDirectoryCreateStructure(null, arguments[1]);
                                            break;
                                        }

                                        this.ReceiveText("Argument is not a path."  + Environment.NewLine);
                                        this.ReceiveText(Help(arguments));
                                        break;
                                    }
                                    
                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }

                            case "REN":
                            case "RENAME":
                                {
                                    if (arguments.Length == 3)
                                    {
                                        // Only the file-name parts are used, so any directory
                                        // given in either argument (after a DOS backslash) is
                                        // dropped.
                                        opFilter = PromptArgumentCommand.CreateRenameFileCommand((string)null, this.TextEncoding, PathConversion.GetDosFileName(arguments[1]), PathConversion.GetDosFileName(arguments[2]), false);
                                        break;
                                    }

                                    // "REN old.txt" prints "Too few arguments, REN takes two
                                    // arguments." and the REN help.
                                    this.ReceiveText(ErrorMessage(arguments, 3, 0));
                                    break;
                                }

                            case "LF":
                                {
                                    if (arguments.Length == 2)
                                    {
                                        // LF writes the same shared flag that LfWithCR wraps, so
                                        // it changes SendText for this and every other handler. No
                                        // confirmation is printed.
                                        switch (arguments[1].ToUpper())
                                        {
                                            case "ON":
                                                OperationFilter.CrLf = true;
                                                break;
                                            case "OFF":
                                                OperationFilter.CrLf = false;
                                                break;
                                            default:
                                                this.ReceiveText("Not an argument." + Environment.NewLine);
                                                this.ReceiveText(Help(arguments));
                                                break;
                                        }

                                        break;
                                    }

                                    this.ReceiveText(ErrorMessage(arguments, 2, 0));
                                    break;
                                }

                            case "DISCONNECT":
                                {
                                    // Acts on the last ConnectionFilter in the stack. The message
                                    // is printed after Disconnect returns.
                                    if (arguments.Length == 1)
                                    {
                                        this.CommHandler.Filters.OfType<ConnectionFilter>().LastOrDefault().Disconnect();
                                        this.ReceiveText("Disconnected" + Environment.NewLine);
                                        break;
                                    }

                                    /***** Disconnect Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 1, 0));
                                    break;
                                }

                            case "CONNECT":
                                {
                                    if (arguments.Length == 1)
                                    {
                                        // A failed connect is reported as an error, without the
                                        // help that other failing commands get.
                                        try
                                        {
                                            // Connects the same last ConnectionFilter that
                                            // DISCONNECT, TELNET USE and SERIAL USE work with, and
                                            // names it in the confirmation through its ToString.
                                            var conFilter = CommHandler.Filters.OfType<ConnectionFilter>().LastOrDefault();
                                            conFilter.Connect();
                                            this.ReceiveText("Connected " + conFilter.ToString() + Environment.NewLine);
                                        }
                                        catch (Exception ex)
                                        {
                                            this.ReceiveError(string.Format("{0}: {1}", command, ex.Message), ex);
                                        }

                                        break;
                                    }

                                    /***** Connect Error message *****/
                                    this.ReceiveText(ErrorMessage(arguments, 1, 0));
                                    break;
                                }

                            case "TFTP":
                                {
                                    // TFTP takes a setting and one value. IP and PORT change
                                    // silently, PORT keeps its old value when the text is not an
                                    // integer, and an unknown setting does nothing.
                                    if (arguments.Length == 3)
                                    {
                                        var cmd = arguments[1].ToUpper().Trim();
                                        switch (cmd)
                                        {
                                            case "IP":
                                                // The host text is stored as typed, without the
                                                // address check TELNET IP applies.
                                                TftpHost = arguments[2];
                                                break;

                                            case "PORT":
                                                int newPort;
                                                if (int.TryParse(arguments[2], out newPort))
                                                {
                                                    TftpPort = newPort;
                                                }

                                                break;

                                            case "PATH":
                                                // TFTP_Path is static on TftpFileHandler, so the new
                                                // path applies to every transfer. The hint below
                                                // calls it an executable path.
                                                TftpFileHandler.TFTP_Path = arguments[2];
                                                this.ReceiveText("The path for tftp has been changed." + Environment.NewLine);
                                                break;
                                        }

                                        break;
                                    }

                                    // Any other count prints this hint instead of the generic
                                    // error with help.
                                    this.ReceiveText("The tftp path can be changed with TFTP PATH [Executable]" + Environment.NewLine);
                                    break;
                                }

                            case "JANE":
                                this.ReceiveCake();
                                break;

                            default:
                                // An unknown first word goes to Help, which reports that the
                                // command does not exist and adds the full list.
                                this.ReceiveText(Help(arguments));
                                break;
                        }
                     }
                }
            }
            catch (Exception ex)
            {
                // The error goes out through the top filter, then a newline. Help is then shown by
                // running the line again as HELP plus the original text. Example: if PUT throws
                // while building its FileHandler, the rerun is "HELP PUT a b", which prints the
                // PUT help. The state the rerun returns is ignored.
                this.ReceiveError(string.Format("{0}: {1}", command, ex.Message), ex);
                this.ReceiveText(Environment.NewLine);
                this.HandleCommand("HELP " + command);
            }

            // At most one operation is queued per line, after any confirmation text has been
            // printed. Queuing it fires OperationEnqueued, which finishes a running character
            // sender.
            if (opFilter != null)
            {
                this.CommHandler.EnqueueOperation(opFilter);
            }

            // Always returns to passthrough, whatever the outcome.
            return this.FindStartCommand;
        }

        private void ReceiveCake()
        {
        }

        /// <summary>
        /// Receive an error if
        /// </summary>
        /// <param name="text">
        /// A text to send.
        /// </param>
        /// <param name="innerException">
        /// An exception that occurred.
        /// </param>
        private void ReceiveError(string text, Exception innerException)
        {
            // The message is wrapped in a FilterException that names the top filter and keeps the
            // original exception as its inner exception, then raised on the top filter's error
            // path.
            this.CommHandler.TopFilter.ReceiveError(new FilterException(text, innerException, this.CommHandler.TopFilter, true));
        }
        
        /// <summary>
        /// Goes nowhere, does nothing: waits for the operation queue to empty.
        /// </summary>
        /// <param name="ch">
        /// A <see cref="char"/> that will not be used.
        /// </param>
        /// <returns>
        /// The new state.
        /// </returns>
        private StateFn GNDN(char ch)
        {
            // The character is ignored. The machine stays in this state until the operation queue
            // is empty, then returns to FindStartCommand. The check runs only when a character
            // arrives.
            if (this.CommHandler.Operations.Count() == 0)
            {
                return this.FindStartCommand;
            }

            return this.GNDN;
        }

        /// <summary>
        /// Fire OnExitRequested event.
        /// </summary>
        /// <param name="e">
        /// An event.
        /// </param>
        protected void OnExitRequested(EventArgs e)
        {
            // Raised on the calling thread with the argument given. QUIT and the drained queue
            // both pass null.
            if (this.ExitRequested != null)
            {
                ExitRequested(this, e);
            }
        }

        /// <summary>
        /// Fire OnSwitchStreamRequested event.
        /// </summary>
        /// <param name="e">
        /// An event.
        /// </param>
        protected void OnSwitchStreamRequested(ValueEventArgs<string> e)
        {
            // Only the name is passed on; handlers decide how the named file is read.
            if (this.SwitchStreamRequested != null)
            {
                SwitchStreamRequested(this, e);
            }
        }
        
        /// <summary>
        /// Fire OnSwitchDir event.
        /// </summary>
        /// <param name="e">
        /// An event.
        /// </param>
        protected void OnSwitchDir(ValueEventArgs<string> e)
        {
            // Only the raw path is passed on. The help says handlers use it as the base for local
            // paths.
            if (SwitchDir != null)
            {
                SwitchDir(this, e);
            }
        }

        /// <summary>
        /// Use this method to get help about what command you use. The first word in string array must
        /// be the command you want help with. If you send in null. 
        /// </summary>
        /// <param name="commands">
        /// An array containing the command you want to get help about.
        /// First word must be the command you want help about. Else you can send in null if you want
        /// a command list.
        /// </param>
        /// <returns>
        /// The help you got about the input command.
        /// </returns>
        private static string Help(string[] commands)
        {
            StringBuilder message = new StringBuilder();
            // Every help text starts with an empty line, so it begins below any message printed
            // just before it.
            message.AppendLine();
            // Null comes from the unknown-command branch below, and an empty array from a bare
            // HELP. Both print the overview list.
            if (commands == null || commands.Length == 0)
            {
                message.AppendLine("List of commands:");
                message.AppendLine("------");
                message.AppendLine("GET");
                message.AppendLine("PUT");
                message.AppendLine("QUIT");
                message.AppendLine("READ");
                message.AppendLine(";");
                message.AppendLine("EXE");
                message.AppendLine("EXET");
                message.AppendLine("DELAY");
                message.AppendLine("SETDIR");
                message.AppendLine("TRACE");
                message.AppendLine("HELP");
                message.AppendLine("INFO");
                message.AppendLine("TELNET");
                message.AppendLine("REN or RENAME");
                message.AppendLine("MD or MKDIR");
                message.AppendLine("DEL or DELETE");
                message.AppendLine("EXED");
                message.AppendLine("EXEDT");
                message.AppendLine("LF");
                message.AppendLine("CONNECT");
                message.AppendLine("DISCONNECT");
                message.AppendLine();
                message.AppendLine("Use HELP with a command as first argument to get more info about that");
                message.AppendLine("command. Ex. HELP GET");
                message.AppendLine("You can use “ “ to make many word as one argument for example: READ “test 2.txt”");
            }
            else
            {
                // Only the first element picks the section; the second and third refine it for
                // TRACE, INFO, SERIAL and TELNET. Names are upper-cased, so "help get" works.
                string command = commands[0].ToUpper();
                message.AppendLine(command);
                message.AppendLine("------");
                switch (command)
                {
                    case "GET":
                        message.AppendLine("Copy a file from the RTU to yore computer.");
                        message.AppendLine("First argument: A path on the RTU to the file you want to put on yore computer.");
                        message.AppendLine("Second argument: A path on yore computer there you want to put yore file. ");
                        break;
                    case "PUT":
                        message.AppendLine("Copy a file from your computer to the RTU.");
                        message.AppendLine("First argument: A path on yore computer to the file you want to put on the RTU.");
                        message.AppendLine("Second argument: A path on the RTU were you want to put yore file. ");
                        break;
                    case "QUIT":
                        message.AppendLine("Quit the terminal.");
                        break;
                    case "READ":
                        message.AppendLine("Read a file from yore computer. You can use READ to execute script. You");
                        message.AppendLine("write script by writing a file there each line contains a command.");
                        message.AppendLine("First argument: A path on yore computer to the file you want to read.");
                        break;
                    case ";":
                        message.AppendLine("Begins a comment. E.x: ;Hello Veldelor");
                        break;
                    case "EXE":
                        message.AppendLine("Execute a dos command or exe file. Can be used in combination whit READ to make");
                        message.AppendLine("sure that each statement is executed before the next statement begins to execute");
                        message.AppendLine("First argument: The dos command or exe you want to execute.");
                        break;
                    case "EXET":
                        message.AppendLine("Execute a dos command or exe file but you also set at timeout. The timeout is");
                        message.AppendLine("how long time yore dos command or exe file can execute before the system");
                        message.AppendLine("interrupt and stop the execution.");
                        message.AppendLine("First argument: How long timeout in milliseconds.");
                        message.AppendLine("Second argument: The dos command or exe file you want to execute.");
                        break;
                    case "DELAY":
                        message.AppendLine("Make a delay in milliseconds.");
                        message.AppendLine("First argument: How long the delay should be in milliseconds.");
                        break;
                    case "SETDIR":
                        message.AppendLine("Change the base directory for the terminal on yore computer. So when you use");
                        message.AppendLine("commands that wants a path from yore computer you can set this to a directory");
                        message.AppendLine("and use this as base so you do not have to write the whole path to reference");
                        message.AppendLine("to it. Ex. test.txt instead of  C:\\test\\test.txt if SETDIR is C:\\test\\");
                        message.AppendLine("First argument: The path to the directory you want as base path.");
                        break;
                    case "TRACE":
                        {
                            // When called from HandleCommand with the full token list, commands[1]
                            // is the subcommand the user gave. For example, TRACE TARGET selects
                            // the TARGET text.
                            if (commands.Length > 1)
                            {
                                string second = commands[1].ToUpper();
                                switch (second)
                                {
                                    case "TARGET":
                                        message.AppendLine("TARGET Set the path to the file you want to save yore trace on your computer.");
                                        message.AppendLine("If the path does not exist, the path will be created.");
                                        message.AppendLine("Take the path as second argument.");
                                        break;
                                    case "ON":
                                        message.AppendLine("ON Start to save what happening in the terminal to the file you specified in");
                                        message.AppendLine("the TARGET command.");
                                        break;
                                    case "OFF":
                                        message.AppendLine("OFF Stop saving to file.");
                                        break;
                                    case "SECONDS":
                                        message.AppendLine("SECONDS Creates many trace files and use the TARGET directory as directory");
                                        message.AppendLine("and if the last part of the target is not a directory it use that as beginning");
                                        message.AppendLine("of the file name. The end of the file is the date and time of creation of the");
                                        message.AppendLine("file. Ex: test07072011_090827.txt Second argument is in seconds how long time");
                                        message.AppendLine("between creating a new file.");
                                        break;
                                    case "MINUTES":
                                        message.AppendLine("MINUTES Creates many trace files and use the TARGET directory as directory");
                                        message.AppendLine("and if the last part of the target is not a directory it use that as beginning");
                                        message.AppendLine("of the file name. The end of the file is the date and time of creation of the");
                                        message.AppendLine("file. Ex: test07072011_090827.txt Second argument is in minutes how long time");
                                        message.AppendLine("between creating a new file.");
                                        break;
                                    case "HOURS":
                                        message.AppendLine("HOURS Creates many trace files and use the TARGET directory as directory");
                                        message.AppendLine("and if the last part of the target is not a directory it use that as beginning");
                                        message.AppendLine("of the file name. The end of the file is the date and time of creation of the");
                                        message.AppendLine("file. Ex: test07072011_090827.txt Second argument is in hours how long time");
                                        message.AppendLine("between creating a new file.");
                                        break;
                                    case "MILLIS":
                                        message.AppendLine("MILLIS Creates many trace files and use the TARGET directory as directory");
                                        message.AppendLine("and if the last part of the target is not a directory it use that as beginning");
                                        message.AppendLine("of the file name. The end of the file is the date and time of creation of the");
                                        message.AppendLine("file. Ex: test07072011_090827.txt Second argument is in milliseconds how long");
                                        message.AppendLine("time between creating a new file.");
                                        break;
                                    // An unknown subcommand gets the same overview as TRACE alone.
                                    default:
                                        message.AppendLine("Saves all what happens in the terminal to a file.");
                                        message.AppendLine();
                                        message.AppendLine("List over options for first argument:");
                                        message.AppendLine();
                                        message.AppendLine("TARGET");
                                        message.AppendLine("ON");
                                        message.AppendLine("OFF");
                                        message.AppendLine("SECONDS");
                                        message.AppendLine("MINUTES");
                                        message.AppendLine("HOURS");
                                        message.AppendLine("MILLIS");
                                        break;
                                }
                            }
                            else
                            {
                                message.AppendLine("Saves all what happens in the terminal to a file.");
                                message.AppendLine();
                                message.AppendLine("List over options for first argument:");
                                message.AppendLine();
                                message.AppendLine("TARGET");
                                message.AppendLine("ON");
                                message.AppendLine("OFF");
                                message.AppendLine("SECONDS");
                                message.AppendLine("MINUTES");
                                message.AppendLine("HOURS");
                                message.AppendLine("MILLIS");
                            }

                            break;
                        }

                    case "HELP":
                        message.AppendLine("Display list of available commands if no argument.");
                        message.AppendLine("Fist argument: The command you want more info about.");
                        break;
                    case "INFO":
                        // Like TRACE, the second element picks ON, OFF or FORMAT, and anything
                        // else shows the overview.
                        if (commands.Length > 1)
                        {
                            switch (commands[1].ToUpper())
                            {
                                case "ON":
                                    message.AppendLine("ON Begins to write time and date for every new line in terminal window.");
                                    break;
                                case "OFF":
                                    message.AppendLine("OFF Stops to write time and date for every new line.");
                                    break;
                                case "FORMAT":
                                    message.AppendLine("FORMAT Use the second argument to set yore own date and time format by");
                                    message.AppendLine("writing how you want it look but there the following combinations mean:");
                                    message.AppendLine("MM - Month number");
                                    message.AppendLine("dd - Day number");
                                    message.AppendLine("yyyy - year number");
                                    message.AppendLine("MMMM - Month name");
                                    message.AppendLine("dddd - day name");
                                    message.AppendLine("hh – hour in 12-hour format");
                                    message.AppendLine("HH - hour in 24-hour format");
                                    message.AppendLine("mm - minute");
                                    message.AppendLine("ss - second");
                                    message.AppendLine("ff - number of decimals to the second there each f is an extra decimal.");
                                    message.AppendLine();
                                    message.AppendLine("Ex: yyyy dddd hh–ss shows: 2011 måndag 03-23");
                                    break;
                                default:
                                    message.AppendLine("Display date and time for every new line.");
                                    message.AppendLine("");
                                    message.AppendLine("List of first argument: ");
                                    message.AppendLine("ON");
                                    message.AppendLine("OFF");
                                    message.AppendLine("FORMAT");
                                    break;
                            }
                        }
                        else
                        {
                            message.AppendLine("Display date and time for every new line.");
                            message.AppendLine();
                            message.AppendLine("List of first argument: ");
                            message.AppendLine("ON");
                            message.AppendLine("OFF");
                            message.AppendLine("FORMAT");
                        }

                        break;
                    case "SERIAL":
                        // The second element picks the subcommand text. SERIAL alone gets the
                        // overview plus a note about telnet connections.
                        if (commands.Length > 1)
                        {
                            switch (commands[1].ToUpper())
                            {
                                case "USE":
                                    message.AppendLine("USE Starts to use the serial connection as connection to the RTU.");
                                    message.AppendLine("Same serial commands need to have a serial connection to work. ");
                                    break;
                                case "SETTINGS":
                                    message.AppendLine("SETTINGS Prints out the settings for your current port on the screen.");
                                    break;
                                case "AUTO":
                                    message.AppendLine("AUTO Do a small search and connect to the first found RTU.");
                                    break;
                                case "SEARCH":
                                    message.AppendLine("Make a search with the most common settings on all port and return all list of");
                                    message.AppendLine("all found RTU:s. You can then use SERIAL CHOOSE to choose one of these settings.");
                                    break;
                                case "SEARCHALL":
                                    message.AppendLine("SEARCHALL Make a search on all ports with all possible settings.");
                                    message.AppendLine("The search is running in the background but you can user the command");
                                    message.AppendLine("SERIAL STATUS or SERIAL CANCEL to interact with the search.");
                                    message.AppendLine("And when the search is finish you can use SERIAL RESULT to view");
                                    message.AppendLine("the result. But when the search is running in the background you can");
                                    message.AppendLine("not interact with your RTU. !!!Warning a SEARCHALL operation can");
                                    message.AppendLine("take up till an hour.");
                                    break;
                                case "STATUS":
                                    message.AppendLine("STATUS If you have a search running in the background you can");
                                    message.AppendLine("check the status of the search with this command.");
                                    break;
                                case "CANCEL":
                                    message.AppendLine("CANCEL If you have a search running in the background you use this");
                                    message.AppendLine("command to cancel the search.");
                                    break;
                                case "RESULT":
                                    message.AppendLine("RESULT Print out the last result from a search. Then you can use");
                                    message.AppendLine("SERIAL CHOOSE to choose one of these settings.");
                                    break;
                                case "CHOOSE":
                                    message.AppendLine("CHOOSE Choose a setting by as third argument have an integer that represent");
                                    message.AppendLine("the RTU nbr for the setting you want to choose.");
                                    break;
                                case "CHANGE":
                                    // CHANGE goes one level deeper: commands[2] picks the setting.
                                    // This covers HELP SERIAL CHANGE PARITY and the help printed
                                    // after an invalid value in SERIAL CHANGE PARITY x.
                                    if (commands.Length > 2)
                                    {
                                        switch (commands[2].ToUpper())
                                        {
                                            case "STOPBITS":
                                                message.AppendLine("STOPBITS Change the stop bits on the port to one of following:");
                                                message.AppendLine("ONE");
                                                message.AppendLine("TWO");
                                                message.AppendLine("ONEPOINTFIVE");
                                                message.AppendLine("by having one of those as third argument.");
                                                break;
                                            case "BAUDRATE":
                                                message.AppendLine("BAUDRATE Change the baud rate on the port to the third argument");
                                                message.AppendLine("which should be an integer from 1 to 115200.");
                                                break;
                                            case "DATABITS":
                                                message.AppendLine("DATABITS Change the data bits on the port to the third argument");
                                                message.AppendLine("which should be an integer form 5 to 8.");
                                                break;
                                            case "PARITY":
                                                message.AppendLine("PARITY Change the parity on the port to one of the following:");
                                                message.AppendLine("NONE");
                                                message.AppendLine("EVEN");
                                                message.AppendLine("MARK");
                                                message.AppendLine("ODD");
                                                message.AppendLine("SPACE");
                                                message.AppendLine("by having one of those as third argument.");
                                                break;
                                            case "HANDSHAKE":
                                                message.AppendLine("HANDSHAKE Change the handshake on the port to on of the");
                                                message.AppendLine("following:");
                                                message.AppendLine("XONXOFF");
                                                message.AppendLine("NONE");
                                                message.AppendLine("REQUESTTOSEND");
                                                message.AppendLine("REQUESTTOSENDXONXOFF");
                                                message.AppendLine("by having one of those as third argument.");
                                                break;
                                            case "PORTNAME":
                                                message.AppendLine("PORTNAME Change the port you are on by having a valid port name");
                                                message.AppendLine("in the third argument. You can get a list of valid port name on your");
                                                message.AppendLine("computer by using the command SERIAL PORTS.");
                                                break;
                                            case "DTR":
                                                message.AppendLine("DTR Use ENABLE as third argument to enable DRT on the port and");
                                                message.AppendLine("use DISABLE as third argument to disable DRT on the port.");
                                                break;
                                            case "RTS":
                                                message.AppendLine("RTS Use ENABLE as third argument to enable RTS on the port and");
                                                message.AppendLine("use DISABLE as third argument to disable RTS on the port.");
                                                break;
                                            default:
                                                message.AppendLine("CHANGE Change the settings on the connection.");
                                                message.AppendLine("List of second argument:");
                                                message.AppendLine();
                                                message.AppendLine("BAUDRATE");
                                                message.AppendLine("DATABITS");
                                                message.AppendLine("PARITY");
                                                message.AppendLine("STOPBITS");
                                                message.AppendLine("HANDSHAKE");
                                                message.AppendLine("PORTNAME");
                                                message.AppendLine("DTRENABLE");
                                                message.AppendLine("RTSENABLE");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        message.AppendLine("CHANGE Change the settings on the connection.");
                                        message.AppendLine("List of second argument:");
                                        message.AppendLine();
                                        message.AppendLine("BAUDRATE");
                                        message.AppendLine("DATABITS");
                                        message.AppendLine("PARITY");
                                        message.AppendLine("STOPBITS");
                                        message.AppendLine("HANDSHAKE");
                                        message.AppendLine("PORTNAME");
                                        message.AppendLine("DTRENABLE");
                                        message.AppendLine("RTSENABLE");
                                    }

                                    break;
                                default:
                                    message.AppendLine("Change or look at the serial port.");
                                    message.AppendLine();
                                    message.AppendLine("List of first argument");
                                    message.AppendLine("USE");
                                    message.AppendLine("AUTO");
                                    message.AppendLine("SETTINGS");
                                    message.AppendLine("PORTS");
                                    message.AppendLine("SEARCH");
                                    message.AppendLine("SEARCHALL");
                                    message.AppendLine("STATUS");
                                    message.AppendLine("CANCEL");
                                    message.AppendLine("RESULT");
                                    message.AppendLine("CHOOSE");
                                    message.AppendLine("CHANGE");
                                    break;
                            }
                        }
                        else
                        {
                            message.AppendLine("Change or look at the serial port.");
                            message.AppendLine();
                            message.AppendLine("List of first argument");
                            message.AppendLine("USE");
                            message.AppendLine("AUTO");
                            message.AppendLine("SETTINGS");
                            message.AppendLine("PORTS");
                            message.AppendLine("SEARCH");
                            message.AppendLine("SEARCHALL");
                            message.AppendLine("STATUS");
                            message.AppendLine("CANCEL");
                            message.AppendLine("RESULT");
                            message.AppendLine("CHOOSE");
                            message.AppendLine("CHANGE");
                            message.AppendLine();
                            message.AppendLine("If you have a telnet connection it will be closed");
                            message.AppendLine("if you run a serial command.");
                        }

                        break;
                    case "TELNET":
                        // The subcommand text is written first when present. The three general
                        // TELNET lines below are added in every case, because there is no else
                        // branch.
                        if (commands.Length > 1)
                        {
                            switch (commands[1].ToUpper())
                            {
                                case "USE":
                                    message.AppendLine("USE Starts to use a telnet connection to connect to the RTU.");
                                    break;
                                case "PORT":
                                    message.AppendLine("PORT Set the port on the telnet connection.");
                                    message.AppendLine("First argument: The port you want to connect to.");
                                    break;
                                case "IP":
                                    message.AppendLine("IP Set the IP address to host on your telnet connection.");
                                    message.AppendLine("First argument: The IP-address you want to connect to.  ");
                                    break;
                                default:
                                    message.AppendLine("TELNET Used to connect with a telnet connection. ");
                                    message.AppendLine();
                                    message.AppendLine("List of first argument:");
                                    message.AppendLine("USE");
                                    message.AppendLine("PORT");
                                    message.AppendLine("IP");
                                    break;
                            }
                        }

                        message.AppendLine("TELNET Let you connect to a RTU via telnet.");
                        message.AppendLine("First argument: The IP-address to your RTU.");
                        message.AppendLine("Second argument: The port you want to connect to.");
                        break;
                    case "REN":
                    case "RENAME":
                        message.AppendLine("REN or RENAME  Rename a file in the current directory.");
                        message.AppendLine("You can not rename a directory.");
                        message.AppendLine("First argument: The name of the file you want to rename.");
                        message.AppendLine("Second argument: The name you want to rename the file to.");
                        break;
                    case "MD":
                    case "MKDIR":
                        message.AppendLine("MD or MKDIR Make a directory.");
                        message.AppendLine("First argument: The path to the directory you want to create.");
                        break;
                    case "DEL":
                    case "DELETE":
                        message.AppendLine("DEL or DELETE Delete a file or directory.");
                        message.AppendLine("First argument: The path to the file you want to delete.");
                        break;
                    case "CONNECT":
                        message.AppendLine("CONNECT Connect the current connection to the RTU.");
                        break;
                    case "DISCONNECT":
                        message.AppendLine("DISCONNECT Disconnect the current connection to the RTU.");
                        break;
                    case "EXED":
                        message.AppendLine("EXED Let you execute dos command in FORTH mode.");
                        message.AppendLine("First argument: The command you want to execute.");
                        break;
                    case "EXEDT":
                        message.AppendLine("EXEDT Let you execute dos command in FORTH mode but with a timeout.");
                        message.AppendLine("First argument: The timeout in milliseconds.");
                        message.AppendLine("Second argument: The command you want to execute.");
                        break;
                    case "LF":
                        message.AppendLine("Turn on so an enter is CR and LF instead of just CR.");
                        message.AppendLine("First argument: ON or OFF to turn on or off the LF.");
                        break;
                    // An unknown name adds the full list by calling Help with null, which reaches
                    // the first branch and so brings its own leading empty line.
                    default:
                        message.AppendLine("Comand do not exists.");
                        message.AppendLine(Help(null));
                        break;
                }
            }

            return message.ToString();
        }

        /// <summary>
        /// A method that send the right error message about what's wrong.
        /// </summary>
        /// <param name="commands">
        /// The command with the arguments.
        /// </param>
        /// <param name="expectedLength">
        /// The expected argument length because of command.
        /// </param>
        /// <param name="indexOfCommand">
        /// The index to the argument that make the error.
        /// </param>
        /// <returns>
        /// A question string.
        /// </returns>
        private static string ErrorMessage(string[] commands, int expectedLength, int indexOfCommand)
        {
            // numberWords turns a count of remaining arguments into a word, for counts 0 to 5.
            // Callers pass expectedLength of at most 4, so the highest index used is 3.
            string[] numberWords = { "no", "one", "two", "three", "four", "five" };
            StringBuilder error = new StringBuilder();
            int length = commands.Length;
            // A token count equal to expectedLength is taken to mean that a value failed to parse
            // as an integer. The message names the tokens up to and including indexOfCommand.
            if (length == expectedLength)
            {
                // Example: "DELAY soon" with (2, 0) prints "DELAY must have an integer as first
                // argument."
                for (int i = 0; i <= indexOfCommand; i++)
                {
                    error.Append(commands[i].ToUpper() + " ");
                }

                error.Append("must have an integer as ");
                // indexOfCommand picks the ordinal word: 0 gives first, 1 gives second, any higher
                // value gives third.
                switch (indexOfCommand)
                {
                    case 0:
                        error.Append("first");
                        break;
                    case 1:
                        error.Append("second");
                        break;
                    default:
                        error.Append("third");
                        break;
                }

                error.AppendLine(" argument.");
            }
            else if (commands.Length == indexOfCommand)
            {
                // Reached when the line stops just after the command words. Example: "TRACE" with
                // (2, 1) prints "Too few arguments, TRACE takes at least one argument." The count
                // comes from expectedLength - 1 and ignores indexOfCommand.
                error.Append("Too few arguments, ");
                error.Append(commands[0].ToUpper() + " ");
                error.Append("takes ");
                error.Append("at least ");
                error.Append(numberWords[expectedLength - 1]);
                // More than one gets the plural. One or none gets " argument. ", with a trailing
                // space.
                error.AppendLine((expectedLength - 1) > 1 ? " arguments." : " argument. ");
            }
            else if (length > expectedLength)
            {
                // Example: "QUIT now" with (1, 0) prints "Too many arguments, QUIT takes no
                // argument." The count named is expectedLength - 1 - indexOfCommand, meaning the
                // arguments after the command words.
                error.Append("Too many arguments, ");
                for (int i = 0; i <= indexOfCommand; i++)
                {
                    error.Append(commands[i].ToUpper() + " ");
                }

                error.Append("takes ");
                error.Append(numberWords[(expectedLength - 1) - indexOfCommand]);
                error.AppendLine(((expectedLength - 1) - indexOfCommand) > 1 ? " arguments." : " argument. ");
            }
            else
            {
                // Fewer tokens than expected, in any case not handled above. Example: "GET a" with
                // (3, 0) prints "Too few arguments, GET takes two arguments."
                error.Append("Too few arguments, ");
                for (int i = 0; i <= indexOfCommand; i++)
                {
                    // Indexes past the end of the array are skipped, so a line shorter than the
                    // command words still lists only the tokens it has.
                    if (length > i)
                    {
                        error.Append(commands[i].ToUpper() + " ");
                    }
                }

                error.Append("takes ");
                error.Append(numberWords[(expectedLength - 1) - indexOfCommand]);
                error.AppendLine(((expectedLength - 1) - indexOfCommand) > 1 ? " arguments." : " argument. ");
            }

            // Help for the same tokens follows every error, so the expected form is shown right
            // after the complaint.
            error.AppendLine(Help(commands));
            error.AppendLine();

            return error.ToString();
        }
    }
}
