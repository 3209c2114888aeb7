namespace Veldelor.Technology
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// A most-recently-used list: enumerates the most recent item first. An item added again moves
    /// to the front, and a null item is ignored.
    /// </summary>
    public class MRUList<T> : IEnumerable<T>
    {
        private readonly List<T> mItems = new List<T>();
        private int mMaxLength = 10;

        /// <summary>
        /// The most items kept; the oldest go first. -1 keeps every item.
        /// </summary>
        public int MaxLength
        {
            get { return mMaxLength; }
            set
            {
                mMaxLength = value;
                Trim();
            }
        }

        public int Count
        {
            get { return mItems.Count; }
        }

        public void Add(T item)
        {
            if (item == null)
            {
                return;
            }
            mItems.Remove(item);
            mItems.Insert(0, item);
            Trim();
        }

        public bool Remove(T item)
        {
            return mItems.Remove(item);
        }

        private void Trim()
        {
            if ((mMaxLength >= 0) && (mItems.Count > mMaxLength))
            {
                mItems.RemoveRange(mMaxLength, mItems.Count - mMaxLength);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
