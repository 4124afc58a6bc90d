using System;
using System.Collections.Generic;

namespace Agent.Common.Collections
{
    /// <summary>
    /// An equality comparer built from two delegates, for Distinct, Except and the like.
    /// </summary>
    public class CustomComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;
        private readonly Func<T, int> _getHashCode;

        public CustomComparer(Func<T, T, bool> equals, Func<T, int> getHashCode)
        {
            _equals = equals;
            _getHashCode = getHashCode;
        }

        public bool Equals(T x, T y)
        {
            return _equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return _getHashCode(obj);
        }
    }
}
