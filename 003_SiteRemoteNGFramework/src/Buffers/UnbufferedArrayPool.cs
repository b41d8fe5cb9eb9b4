/*
 * A pool that never pools. Each Rent allocates a new array, and Return only checks for null and
 * discards the array.
 */
namespace SiteRemoteNG.Framework.Buffers
{
    public sealed class UnbufferedArrayPool<T> : IArrayPool<T>
    {
        public static readonly UnbufferedArrayPool<T> Default = new UnbufferedArrayPool<T>();
        private static T[] emptyArray;

        public UnbufferedArrayPool()
        {
            // Nothing special
        }

        public T[] Rent(int minimumLength)
        {
            Microsoft.Requires.Range(minimumLength >= 0, "minimumLength");

            if (minimumLength == 0)
            {
                // Every zero-length request shares one empty array, which is created on first use.
                return emptyArray ?? (emptyArray = new T[0]);
            }
            return new T[minimumLength];
        }

        public void Return(T[] array, bool clearArray = false)
        {
            Microsoft.Requires.NotNull(array, "array");
            // Do nothing for unbuffered array.
        }
    }
}
