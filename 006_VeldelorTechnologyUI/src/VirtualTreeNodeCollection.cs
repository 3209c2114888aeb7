/*
 * Holds a list of node event args that starts empty; callers may change its contents but cannot
 * replace the list.
 */
namespace Veldelor.Technology.UI
{
    using System.Collections.Generic;

    public class VirtualTreeNodeCollection
    {
        public VirtualTreeNodeCollection()
        {
            this.Nodes = new List<VirtualTreeNodeEventArgs>();
        }

        public List<VirtualTreeNodeEventArgs> Nodes { get; private set; }
    }
}
