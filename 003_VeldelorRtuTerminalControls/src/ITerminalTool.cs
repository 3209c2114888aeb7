using System.Drawing.Design;
using Veldelor.RtuTerminal.Comm;

namespace Veldelor.RtuTerminal.Controls
{
    /// <summary>
    /// The TerminalTool interface.
    /// </summary>
    public interface ITerminalTool
    {
        /// <summary>
        /// The set communications handler.
        /// </summary>
        /// <param name="handler">
        /// The handler.
        /// </param>
        void SetCommunicationsHandler(CommunicationsHandler handler);

        /// <summary>
        /// The use.
        /// </summary>
        void Use();

        /// <summary>
        /// The get style.
        /// </summary>
        /// <returns>
        /// The <see cref="UITypeEditorEditStyle"/>.
        /// </returns>
        UITypeEditorEditStyle GetStyle();
    }
}
