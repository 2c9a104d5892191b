using System.Collections.Generic;
using System.Linq;

namespace Dazzle.BaseClassLibrary.Collections.Generic
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when any of the candidates is in the source.
        /// </summary>
        public static bool ContainsAny<T>(this IEnumerable<T> source, IEnumerable<T> candidates, IEqualityComparer<T> comparer)
        {
            return candidates.Any(candidate => source.Contains(candidate, comparer));
        }
    }
}
