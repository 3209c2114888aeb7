namespace Veldelor.Technology
{
    using System.Collections.Generic;

    /// <summary>
    /// A dictionary holding a collection of values per key. Adding a value under a new key creates
    /// its collection.
    /// </summary>
    public class CollectionDictionary<KeyT, CollectionT, ValueT> : Dictionary<KeyT, CollectionT>
        where CollectionT : ICollection<ValueT>, new()
    {
        public CollectionDictionary(IEqualityComparer<KeyT> comparer) : base(comparer)
        {
        }

        /// <summary>
        /// Adds the value to the collection stored under the key.
        /// </summary>
        public void Add(KeyT key, ValueT value)
        {
            CollectionT collection;
            if (!TryGetValue(key, out collection))
            {
                collection = new CollectionT();
                Add(key, collection);
            }
            collection.Add(value);
        }
    }
}
