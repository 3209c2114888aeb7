/*
 * Event data that carries one VirtualTreeNodeAddress, set at construction and read-only to outside
 * code.
 */
namespace Veldelor.Technology.UI
{
    using System;

    public class VirtualTreeNodeEventArgs : EventArgs
    {
        public VirtualTreeNodeEventArgs(VirtualTreeNodeAddress node)
        {
            this.Node = node;
        }

        public VirtualTreeNodeAddress Node { get; private set; }
    }
}
