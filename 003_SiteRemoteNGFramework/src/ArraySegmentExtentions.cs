using System;
using System.Linq;

namespace SiteRemoteNG.Framework
{
    /// <summary>
    /// Helpers between arrays and array segments.
    /// </summary>
    public static class ArraySegmentExtentions
    {
        /// <summary>
        /// Segment over the whole array.
        /// </summary>
        public static ArraySegment<T> GetSegment<T>(this T[] array)
        {
            Microsoft.Requires.NotNull(array, nameof(array));
            return new ArraySegment<T>(array);
        }

        /// <summary>
        /// The segment's own array when the segment covers all of it, otherwise a copy of the
        /// segment.
        /// </summary>
        public static T[] ToArrayOriginalIfPossible<T>(this ArraySegment<T> segment)
        {
            return segment.Offset == 0 && segment.Count == segment.Array.Length
                ? segment.Array
                : segment.ToArray();
        }
    }
}
