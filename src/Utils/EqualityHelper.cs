/*
 * Hash and equality helpers for class types: a combined hash over several values, and an Equals
 * that reduces to a comparer call.
 */
namespace Utils
{
    public static class EqualityHelper<T> where T : class
    {
        public delegate bool EqualityHelperComparer<in TItem>(TItem a, TItem b);

        public static int GetHashCode(params object[] values)
        {
            unchecked
            {
                int hash = 17;
                // Overflow wraps inside unchecked and a null counts as 0, so GetHashCode(null,
                // null) gives (17*31+0)*31+0 = 16337.
                foreach (var value in values)
                    hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
                return hash;
            }
        }

        public static bool Equals(T self, object other, EqualityHelperComparer<T> comparer)
        {
            if (ReferenceEquals(self, other))
                return true;
            // If other is null or of another type, the result is false without calling the
            // comparer.
            var typedOther = other as T;
            return typedOther != null && comparer(self, typedOther);
        }
    }
}
