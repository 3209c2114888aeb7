/*
 * Recognises the unit's command prompts in received text: either a DOS drive-and-path prompt or a
 * Forth prompt. DeterminePrompt classifies text, and RemoveLastPrompt cuts off the last prompt of
 * either kind; both use the same case-insensitive options. An instance passes received data on
 * unchanged and raises DosModeChanged when its Mode changes.
 */
namespace Veldelor.RtuTerminal.Comm {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class DosSystemModeFilter : Filter {
        /// <summary>
        /// Matches prompts such as "C:\&gt;" or "C:\BIN\DATA&gt;": a drive letter, a backslash path
        /// of non-space characters, then "&gt;".
        /// </summary>
        public const string DOS_MODE_PATTERN = @"[a-zA-Z]:((\\)|(\\(\S)+)+)>";

        public const string APP_MODE_PATTERN = @"(forth\\APP\>)|(forth\>)";

        public static readonly string ANY_PROMPT = String.Format("({0})|({1})", DOS_MODE_PATTERN, APP_MODE_PATTERN);
        public const RegexOptions REGULAR_OPTIONS = RegexOptions.CultureInvariant
                                                    | RegexOptions.IgnoreCase
                                                    | RegexOptions.IgnorePatternWhitespace;

        private APPModeEnum mDosMode;

        public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data) {
            return base.HandleReceive(data);
        }

        public APPModeEnum Mode {
            get {
                return this.mDosMode;
            }
            private set {
                // The event fires only on a real change, with null EventArgs.
                if (this.mDosMode != value) {
                    this.mDosMode = value;
                    this.OnDosModeChanged(null);
                }
            }
        }

        protected void OnDosModeChanged(EventArgs e) {
            if (this.DosModeChanged != null) {
                this.DosModeChanged(this, e);
            }
        }

        public static APPModeEnum DeterminePrompt(string lines) {
            // The DOS pattern is tested first, so text that holds both kinds of prompt counts as
            // Dos.
            if (Regex.IsMatch(lines, DOS_MODE_PATTERN, REGULAR_OPTIONS)) {
                return APPModeEnum.Dos;
            }

            if (Regex.IsMatch(lines, APP_MODE_PATTERN, REGULAR_OPTIONS)) {
                return APPModeEnum.Forth;
            }

            return APPModeEnum.Other;
            
        }

        public static string RemoveLastPrompt(string lines) {
            // The same options as DeterminePrompt, so a prompt it recognises is removed here.
            var matches = Regex.Matches(lines, ANY_PROMPT, REGULAR_OPTIONS);
            if (matches.Count > 0) {
                var match = Enumerable.OfType<Match>(matches).Last();
                // Example: for "dir\r\nC:\>dir\r\nC:\>" the second "C:\>" is the last match, and
                // the result is "dir\r\nC:\>dir\r\n".
                return lines.Substring(0, match.Index);
            }
            return lines;
        }

        public event EventHandler<EventArgs> DosModeChanged;
    }
}
