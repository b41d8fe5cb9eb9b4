/*
 * Contract for renting arrays and handing them back for reuse.
 */
namespace SiteRemoteNG.Framework.Buffers
{
    public interface IArrayPool<T>
    {
        T[] Rent(int minimumLength);

        void Return(T[] array, bool clearArray = false);
    }
}
