/*
 * Identifies a node in a virtual tree by its path of child indices from the root. The path is set
 * once at construction, and the hash code is worked out from it at that time. Addresses compare by
 * path contents, and they sort in depth-first order, with a parent coming before its children.
 */
namespace Veldelor.Technology.UI
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class VirtualTreeNodeAddress : IComparable<VirtualTreeNodeAddress>, IComparable
    {
        /// <summary>
        /// Computed once from Addresses in the constructor, so Addresses must be set before it is
        /// computed.
        /// </summary>
        private int mSavedHashCode;

        public VirtualTreeNodeAddress(params int[] addresses)
        {
            this.Addresses = new ReadOnlyCollection<int>(addresses);
            this.CalculateSavedHashCode();
        }

        /// <summary>
        /// Appends one child index to the parent's path, so parent 1.2 and address 5 give 1.2.5.
        /// </summary>
        public VirtualTreeNodeAddress(VirtualTreeNodeAddress parent, int address)
            : this(parent.Addresses.Concat(new[] { address }).ToArray())
        {
        }

        public ReadOnlyCollection<int> Addresses { get; private set; }

        public VirtualTreeNodeAddress GetParent()
        {
            // The empty address is the root and has no parent; the parent of a one-element address
            // is the empty address.
            if (this.Addresses.Count == 0)
            {
                return null;
            }

            return new VirtualTreeNodeAddress(this.Addresses.Take(this.Addresses.Count() - 1).ToArray());
        }

        public VirtualTreeNodeAddress GetCommonAncestor(VirtualTreeNodeAddress other)
        {
            if (other != null)
            {
                var lhs = this.Addresses.ToArray();
                var rhs = other.Addresses.ToArray();
                var commonAncestors = new List<int>();

                for (var i = 0; i < lhs.Length; i++)
                {
                    // Stops at the end of the shorter path or at the first index that differs.
                    if (rhs.Length <= i || lhs[i] != rhs[i])
                        break;

                    commonAncestors.Add(lhs[i]);
                }

                return new VirtualTreeNodeAddress(commonAncestors.ToArray());
            }

            return null;
        }

        /// <summary>
        /// Returns the node's index under its parent, or -1 for the root.
        /// </summary>
        public int GetChildNumber()
        {
            return this.Addresses.Count > 0
                       ? this.Addresses.Last()
                       : -1;
        }

        /// <summary>
        /// Sums each index times ten to the power of its position, so 3.4 gives 3 + 40 = 43; the
        /// empty address gets 9999.
        /// </summary>
        private void CalculateSavedHashCode()
        {
            if (this.Addresses.Count > 0)
            {
                for (var i = 0; i < this.Addresses.Count; i++)
                {
                    this.mSavedHashCode += this.Addresses[i]*(int) Math.Pow(10, i);
                }

                return;
            }

            this.mSavedHashCode = 9999;
        }

        public override int GetHashCode()
        {
            return this.mSavedHashCode;
        }

        public override bool Equals(object obj)
        {
            // Equal only when both paths have the same length and the same indices in order.
            if (obj is VirtualTreeNodeAddress)
            {
                var other = (VirtualTreeNodeAddress) obj;
                return other.Addresses.Count.Equals(this.Addresses.Count)
                           ? other.Addresses.SequenceEqual(this.Addresses)
                           : false;
            }

            return false;
        }

        /// <summary>
        /// Compares element by element, and a shorter prefix sorts first: [1,2] against [1,2,0]
        /// gives -1, and [1,3] against [1,2,5] gives the positive result of 3 compared with 2.
        /// </summary>
        public static int CompareArrays<T>(IEnumerable<T> source1, IEnumerable<T> source2) where T : IComparable
        {
            var source2Count = source2.Count();
            var source1Count = source1.Count();

            for (var i = 0; i < source2Count; i++)
            {
                // source1 ran out while source2 still has elements.
                if (source1Count <= i)
                {
                    return -1;
                }

                var element1 = source1.ElementAt(i);
                var element2 = source2.ElementAt(i);
                int res = element1.CompareTo(element2);

                if (res != 0)
                {
                    return res;
                }
            }

            // Every element of source2 matched, and source1 is longer.
            if (source1Count > source2Count)
            {
                return 1;
            }

            return 0;
        }

        public int CompareTo(VirtualTreeNodeAddress other)
        {
            return CompareArrays(this.Addresses, other.Addresses);
        }

        public int CompareTo(object obj)
        {
            // Casts, so obj is expected to be a VirtualTreeNodeAddress.
            return this.CompareTo((VirtualTreeNodeAddress) obj);
        }

        public override string ToString()
        {
            // For example, the address 1.2.5 prints as "Tree Address: 1.2.5".
            return String.Format("Tree Address: {0}", String.Join(".", this.Addresses));
        }
    }
}
