namespace Veldelor.RtuTerminal.Comm.Dos
{
    /// <summary>
    /// Deletes the files matching a pattern on the RTU with the DOS del command, and completes
    /// when the prompt returns.
    /// </summary>
    public class DosPatternDelete : PromptArgumentCommand
    {
        /// <summary>
        /// Deletes the files matching a pattern.
        /// </summary>
        /// <param name="identifier">Identifier for operation</param>
        /// <param name="pattern">File name or pattern, e.g. C:\DATA\*.*</param>
        public DosPatternDelete(string identifier, string pattern)
            : base(identifier, true, DELETE_COMMAND, pattern)
        {
        }
    }
}
