/*
 * Event data carrying one entered text string, which handlers can read and also replace.
 */
using System;

namespace Veldelor.RtuTerminal.Controls
{
    public class InputEventArgs : EventArgs
    {
        public InputEventArgs(string inputText)
        {
            InputText = inputText;
        }

        public string InputText { get; set; }
    }
}
