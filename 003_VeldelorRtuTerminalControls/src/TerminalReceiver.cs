/*
 * A receive filter that decodes each batch of received bytes with the terminal's encoding. It
 * writes the characters to the terminal pane on the pane's UI thread. It then passes the same
 * bytes on, unchanged, to the next filter.
 */
using System.Collections.Generic;
using System.Linq;
using Veldelor.RtuTerminal.Comm;

namespace Veldelor.RtuTerminal.Controls
{
    public class TerminalReceiver : Filter
    {
        private delegate void BoxInvoke();

        public TerminalReceiver(TerminalPane terminal) 
        {
            Terminal = terminal;
        }

        public TerminalPane Terminal { get; private set; }

        public override IEnumerable<byte> HandleReceive(IEnumerable<byte> data)
        {
            ReleaseData(data);
            return data;
        }


        private void ReleaseData(IEnumerable<byte> data)
        {
            char[] chars = Terminal.Encoding.GetChars(data.ToArray());
            InvokeBox(() => Terminal.Write(chars));
        }

        private void InvokeBox(BoxInvoke invoke)
        {
            // Control.Invoke waits until the UI thread has run the write, so receiving waits for
            // the display to update.
            Terminal.Invoke(invoke);
        }
    }
}
