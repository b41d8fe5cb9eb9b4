/*
 * Adapters that expose a .NET ArrayPool through IArrayPool. The first forwards to the pool it is
 * given, or to the shared pool; the second owns a private pool and pads every request.
 */
using System.Buffers;

namespace SiteRemoteNG.Framework.Buffers
{
    public sealed class ArrayPoolWrapper<T> : IArrayPool<T>
    {
        private readonly ArrayPool<T> innerPool;

        public ArrayPoolWrapper()
            : this(ArrayPool<T>.Shared)
        {
        }

        public ArrayPoolWrapper(ArrayPool<T> innerPool)
        {
            this.innerPool = innerPool;
        }

        public T[] Rent(int minimumLength)
        {
            return innerPool.Rent(minimumLength);
        }

        public void Return(T[] array, bool clearArray = false)
        {
            innerPool.Return(array, clearArray);
        }
    }

    public sealed class ArrayPoolWrapper100Kx250<T> : IArrayPool<T>
    {
        private readonly ArrayPool<T> innerPool;

        public ArrayPoolWrapper100Kx250()
        {
            // This private pool keeps arrays of up to 102400 elements, with up to 250 arrays per
            // bucket. ArrayPool does not retain larger arrays.
            innerPool = ArrayPool<T>.Create(102400, 250);
        }

        public T[] Rent(int minimumLength)
        {
            // Every request is padded by 200, so Rent(100) asks the pool for at least 300
            // elements.
            return innerPool.Rent(minimumLength + 200);
        }

        public void Return(T[] array, bool clearArray = false)
        {
            innerPool.Return(array, clearArray);
        }
    }
}
