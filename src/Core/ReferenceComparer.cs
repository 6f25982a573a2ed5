/*
 * Compares objects by identity only, for sets and dictionaries keyed on objects whose own Equals
 * or == would treat distinct objects as equal.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MiraVia.Core
{
    /// <summary>
    /// Nesneleri yalnızca referans eşitliğine göre karşılaştırır.
    /// </summary>
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

        public bool Equals(T x, T y) => ReferenceEquals(x, y);

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps hashing
        /// consistent with ReferenceEquals.
        /// </summary>
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
