using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veldelor.RtuTerminal.Comm;
using Veldelor.StateMachine;

namespace Veldelor.RtuTerminal.Comm.Dos
{
  /// <summary>
  /// Sends a command with parameters to the DOS system and waits for completion.
  /// </summary>
  public class PromptArgumentCommand : OperationFilter
  {
    public const string BUFFER_NAME = "rtucmd";
    /// <summary>
    /// Declares a Forth buffer of BUFFER_SIZE bytes and zeroes it, so the string built by $+ starts
    /// empty; with the defaults it reads "CREATE rtucmd 400 ALLOT rtucmd 400 ERASE".
    /// </summary>
    public const string CREATE_BUFFER = "CREATE {0} {1} ALLOT {0} {1} ERASE";
    public const string FORGET_BUFFER = "FORGET {0}";
    public const int BUFFER_SIZE = 400;
    /// <summary>
    /// Appends one chunk to the named buffer; each chunk is sent as its own line so no single input
    /// line grows too long.
    /// </summary>
    public const string STRING_CONCAT = "\"\" {0}\" {1} $+";
    public const string PROMPT_ERROR = "The prompt syntax was not correct.";
    public const string FORTH_DOS_CMD_PATTERN = "root-buff {0} $dos drop";


    public const string RENAME_COMMAND = "ren";
    public const string DELETE_COMMAND = "del";
    
    private Queue<String> mCommandParts;
    private Action mNextPromptAction;
    private List<byte> mResponse;
    private BufferFilter mBufferFilter;

    /// <summary>
    /// This constructor passes a null command, so CheckPrompt ends the run as soon as a prompt is
    /// seen without sending anything.
    /// </summary>
    private PromptArgumentCommand() : this(null, false, null)
    {
      mResponse = new List<byte>();
      mCommandParts = new Queue<string>();
    }

    public static PromptArgumentCommand CreateRenameFileCommand(
      String identifier, 
      Encoding textEncoding, 
      string oldName, 
      string newName)
    {
      // The textEncoding argument is not used; the command is always DOS exclusive and receives
      // with pass-through on.
      return new PromptArgumentCommand(identifier, true, RENAME_COMMAND, oldName, newName);
    }

    public static PromptArgumentCommand CreateRenameFileCommand(
      String identifier,
      Encoding textEncoding,
      string oldName,
      string newName,
      bool passThrough)
    {
      PromptArgumentCommand command = new PromptArgumentCommand(
        identifier, true, RENAME_COMMAND, oldName, newName);
      command.PassThroughReceive = passThrough;

      return command;
    }
    
    /// <summary>
    /// Creates a new prompt argument command.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="arguments">The arguments.</param>
    public PromptArgumentCommand(string identifier, bool dosExclusive, string command, params string[] arguments)
      : this (identifier, dosExclusive, command, 
        OperationFilter.TIMEOUT_SECONDS * 1000, arguments) { }

    /// <summary>
    /// Creates a new prompt argument command.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="arguments">The arguments.</param>
    public PromptArgumentCommand(
      string identifier, 
      bool dosExclusive, 
      string command, 
      bool passThrough,
      params string[] arguments)
      : this(identifier, dosExclusive, command,
        OperationFilter.TIMEOUT_SECONDS * 1000, passThrough, arguments) { }

    /// <summary>
    /// Creates a new prompt argument command.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="newTimeout">The timeout.</param>
    /// <param name="arguments">The arguments.</param>
    public PromptArgumentCommand(
      string identifier, 
      bool dosExclusive, 
      string command, int newTimeout, 
      params string[] arguments) : this(identifier, dosExclusive, command, newTimeout, true, arguments) {}


    /// <summary>
    /// Creates a new prompt argument command.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="newTimeout">The timeout.</param>
    /// <param name="arguments">The arguments.</param>
    public PromptArgumentCommand(
      string identifier, 
      bool dosExclusive, 
      string command, 
      int newTimeout, 
      bool passThrough,
      params string[] arguments) : base(identifier, newTimeout)
    {
      DosExclusive = dosExclusive;
      Command = command;
      Arguments = arguments;
      mResponse = new List<byte>();
      mCommandParts = new Queue<string>();
      PassThroughReceive = passThrough;
    }

    /// <summary>
    /// Gets a value indicating whether the command is DOS exclusive, 
    /// i.e. does it only work from the DOS system or does 
    /// Forth synonyms carry over.
    /// </summary>
    /// <value><c>true</c> if DOS exclusive; otherwise, <c>false</c>.</value>
    public bool DosExclusive { get; private set; }
    
    /// <summary>
    /// Gets the command name.
    /// </summary>
    public string Command { get; private set; }
    
    /// <summary>
    /// Gets the command arguments.
    /// </summary>
    public string[] Arguments { get; private set; }

    /// <summary>
    /// Gets the APP mode in which the command was executed. Since 
    /// the command can be executed from the DOS or Forth system, depending
    /// on the wheter it's DOS exclusive or not, this member holds information 
    /// about which system the command was executed in.
    /// </summary>
    /// <value>The prompt mode.</value>
    public APPModeEnum PromptMode { get; private set; }

    /// <summary>
    /// Gets the response from the command as an enumerable list bytes.
    /// </summary>
    public IEnumerable<byte> ResponseBytes 
    {
      get
      {
        return mResponse.AsEnumerable();
      }
    }

    /// <summary>
    /// Does the actual operation.
    /// </summary>
    protected override void DoOperation()
    {
      mBufferFilter = new BufferFilter();
      mResponse.Clear();
      mBufferFilter.DownwardsFilter = DownwardsFilter;
      // The buffer filter is put in front of the current downwards filter so replies are collected
      // here; each way the run ends restores OriginalFilter.
      DownwardsFilter = mBufferFilter;
      ClearReceiveBuffer();
      PassThroughSend = true;
      ResetReceiveState(CheckPrompt);
      // A bare carriage return makes the unit print its prompt, which tells whether the DOS or the
      // Forth system is active.
      SendCR();
    }

    private FSM<IEnumerable<byte>>.StateFn CheckPrompt(IEnumerable<byte> data)
    {
      string receivedString = GetReceiveBufferString();
      APPModeEnum promptDetermined = DosSystemModeFilter.DeterminePrompt(receivedString);
      if (promptDetermined != APPModeEnum.Other)
      {
        bool translateCommand = false;
        if (promptDetermined == APPModeEnum.Forth)
        {
          PromptMode = APPModeEnum.Forth;
          // Only DOS-exclusive commands need wrapping when the Forth prompt answers; other
          // commands run as they are under either prompt.
          translateCommand = DosExclusive;
        }
        else
        {
          PromptMode = APPModeEnum.Dos;
          translateCommand = false;
        }

        // With no command the run only detects the prompt mode and stops.
        if (String.IsNullOrEmpty(Command))
        {
          ClearReceiveBuffer();
          DownwardsFilter = OriginalFilter;
          return null;
        }

        if (translateCommand)
        {
          string command = GetCompleteCommand();
          // The "/c " part goes first so the buffer holds a complete command-interpreter argument
          // before the command text follows.
          mCommandParts.Enqueue("/c ");
          while (command.Length > 0)
          {
            // Chunks are at most 20 characters; for example a 45-character command becomes parts
            // of 20, 20 and 5 characters.
            int length = Math.Min(command.Length, 20);
            string commandBuffer = command.Substring(0, length);
            command = command.Substring(length);
            mCommandParts.Enqueue(commandBuffer);
          }

          mNextPromptAction = AddNextString;
          ResetReceiveState(CheckPromptAction);
          // CreateBuffer sends the CREATE line, and each later prompt seen by CheckPromptAction
          // moves to the next step through mNextPromptAction.
          CreateBuffer();
          return CheckPromptAction;
        }
        else
        {
          // Just send the command 
          SendCommand();
          return Finish;
        }
      }
      else
      {
        return CheckPrompt;
      }
    }
    
    FSM<IEnumerable<byte>>.StateFn CheckPromptAction(IEnumerable<byte> data)
    {
      string receivedString = GetReceiveBufferString();
      if (DosSystemModeFilter.DeterminePrompt(receivedString) != APPModeEnum.Other)
      {
        ResetTimeout();
        if (mNextPromptAction != null)
        {
          mNextPromptAction();
        }
        else
        {
          // The buffered command has ended: the redirection made in DoOperation is undone.
          DownwardsFilter = OriginalFilter;
          return null;
        }
      }

      // Returning the current state keeps waiting until a prompt appears, while the step run by
      // the action may have changed the state.
      return ReceiveFsm.CurrentState;
    }


    private void CreateBuffer()
    {
      ClearReceiveBuffer();
      
      SendData(
        GetEncodedBytes
        (
            String.Format(CREATE_BUFFER, BUFFER_NAME, BUFFER_SIZE)
        )
      );
      mNextPromptAction = AddNextString;
      SendCR();
    }

    private void AddNextString()
    {
      ClearReceiveBuffer();

      if (mCommandParts.Count > 0)
      {
        string commandBuffer = mCommandParts.Dequeue();
        SendData(
          GetEncodedBytes
          (
            String.Format(STRING_CONCAT, commandBuffer, BUFFER_NAME)
          )
        );
        SendCR();
      }
      else
      {
        DoForthCommand();
      }
    }

    private void DoForthCommand()
    {
      ResetTimeout();
      ClearReceiveBuffer();
      // Once the buffered command has run, the next prompt triggers RemoveBuffer, which saves the
      // output and forgets the buffer.
      mNextPromptAction = RemoveBuffer;

      string bufferString = String.Format(FORTH_DOS_CMD_PATTERN, BUFFER_NAME);
      SendData(GetEncodedBytes(bufferString));

      SendCR();
    }

    public string GetCompleteCommand()
    {
      string allArguments = "";
      if (Arguments.Count() > 0)
      {
        // Each argument is preceded by one space, so "ren" with "a" and "b" gives "ren a b"; no
        // arguments give the command alone.
        allArguments = Arguments.Aggregate("", (aggr, part) => aggr + " " + part);
      }
      return Command + allArguments;
    }

    private void SendCommand()
    {
      ResetTimeout();
      ClearReceiveBuffer();

      string commandString = GetCompleteCommand();
      // The state is reset before sending so that no reply can arrive before Finish is installed.
      ResetReceiveState(Finish);
      SendDataDown(GetEncodedBytes(commandString));
      SendCR();
    }
    
    private void RemoveBuffer()
    {
      string receivedString = GetReceiveBufferString();
      if (DosSystemModeFilter.DeterminePrompt(receivedString) != APPModeEnum.Other)
      {
        mResponse.AddRange(GetReceiveBufferBytes());
        ClearReceiveBuffer();
        // Clearing the action makes the prompt that follows FORGET end the state machine through
        // CheckPromptAction returning null.
        mNextPromptAction = null;
        SendData(GetEncodedBytes(String.Format(FORGET_BUFFER, BUFFER_NAME)));
        SendCR();
      }
    }

    private FSM<IEnumerable<byte>>.StateFn Finish(IEnumerable<byte> data)
    {
      ResetTimeout();
      string receivedString = GetReceiveBufferString();
      if (DosSystemModeFilter.DeterminePrompt(receivedString) != APPModeEnum.Other)
      {
        // The trailing prompt is removed so the response holds only the command's own output.
        string dataWithOutPrompt = DosSystemModeFilter.RemoveLastPrompt(receivedString);
        mResponse.AddRange(GetEncodedBytes(dataWithOutPrompt));
        // Putting the original filter back undoes the redirection made in DoOperation.
        DownwardsFilter = OriginalFilter;

        return null;
      }

      return Finish;
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      string args = Command;
      if (Arguments.Count() > 0)
      {
        args += Arguments.Aggregate(
          "", (aggr, part) => aggr + " " + part);
      }
      return "Executing " + args;
    }
  }
}
