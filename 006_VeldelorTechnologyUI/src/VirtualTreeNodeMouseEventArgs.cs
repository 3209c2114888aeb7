/*
 * Mouse event data that also carries the tree address of the node involved. The second constructor
 * copies the button, clicks, position and delta from existing mouse args.
 */
namespace Veldelor.Technology.UI
{
    using System.Windows.Forms;

    public class VirtualTreeNodeMouseEventArgs : MouseEventArgs
    {
        public VirtualTreeNodeMouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta, VirtualTreeNodeAddress node) : base(button, clicks, x, y, delta)
        {
            this.Node = node;
        }

        public VirtualTreeNodeMouseEventArgs(MouseEventArgs e, VirtualTreeNodeAddress node) : this(e.Button, e.Clicks, e.X, e.Y, e.Delta, node)
        {
        }

        public VirtualTreeNodeAddress Node { get; private set; }
    }
}
