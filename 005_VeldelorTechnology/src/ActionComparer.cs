namespace Veldelor.Technology
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A comparer made from a comparison delegate.
    /// </summary>
    public class ActionComparer<T> : IComparer<T>
    {
        private readonly Func<T, T, int> mCompare;

        public ActionComparer(Func<T, T, int> compare)
        {
            mCompare = compare;
        }

        public int Compare(T x, T y)
        {
            return mCompare(x, y);
        }
    }
}
