/*
 * A read-only view over a list of array segments that starts at a given element and byte offset.
 * Element 0 of the view is the first segment trimmed by that offset, and every later element is
 * the underlying segment unchanged. The view never copies the data: a view built over another view
 * reuses the inner list and adds the two offsets together. The send code uses it to resume a
 * gather send after a partial transfer and to split a segment list into chunks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Asynchrony.Net.Sockets.Collections
{
    public sealed class PartialList<T> : IList<ArraySegment<T>>
    {
        private readonly IList<ArraySegment<T>> list;
        /// <summary>
        /// major is the index of the first visible segment in the inner list, and minor is the byte
        /// offset within that segment.
        /// </summary>
        private readonly int major;
        private readonly int minor;
        private readonly int count;

        public PartialList(IList<ArraySegment<T>> list, int listIndex, int byteIndex)
            : this(list, listIndex, byteIndex, list.Count - listIndex)
        {
        }

        public PartialList(IList<ArraySegment<T>> list, int listIndex, int byteIndex, int listCount)
        {
            if (list == null)
                throw new ArgumentNullException();
            if (listIndex < 0)
                throw new ArgumentOutOfRangeException();
            if (byteIndex < 0)
                throw new ArgumentOutOfRangeException();
            if (listCount < 0)
                throw new ArgumentOutOfRangeException();
            // A view of a view is flattened so that lookups reach the original list directly.
            var dup = list as PartialList<T>;
            if (dup == null) {
                this.list = list;
                this.major = listIndex;
                this.minor = byteIndex;
            } else {
                this.list = dup.list;
                this.major = listIndex + dup.major;
                // The outer view's byte offset applies only to its element 0, so it is added only
                // when the new view also starts there. Example: inner major 2, minor 3; (0, 4)
                // gives major 2, minor 7, while (1, 4) gives major 3, minor 4.
                this.minor = listIndex > 0 ? byteIndex : byteIndex + dup.minor;
            }
            this.count = listCount;
            // An offset at or past the first segment's length moves on to later segments, and each
            // skip lowers count. Example: segments of 5 and 10 bytes with offset 7 give major 1
            // and minor 2; an offset of exactly 5 gives major 1 and minor 0.
            while (major < this.list.Count && this.list[major].Count <= this.minor) {
                this.minor -= this.list[major].Count;
                ++this.major;
                --this.count;
            }
        }

        public ArraySegment<T> this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                if (index == 0) {
                    var seg = this.list[major];
                    return new ArraySegment<T>(seg.Array, seg.Offset + minor, seg.Count - minor);
                }
                // Any index other than 0 maps straight to index + major, with no trimming.
                return this.list[index + major];
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                throw new NotSupportedException();
            }
        }

        public int Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.count; }
        }

        public bool IsReadOnly
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return true; }
        }

        public void Add(ArraySegment<T> item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Contains(ArraySegment<T> item)
        {
            return IndexOf(item) >= 0;
        }

        /// <summary>
        /// CopyTo, the enumerator and IndexOf all read element 0 through the indexer to get the
        /// trim, and read later elements from the inner list.
        /// </summary>
        public void CopyTo(ArraySegment<T>[] array, int arrayIndex)
        {
            int count = Count;
            if (count == 0)
                return;
            array[arrayIndex] = this[0];
            for (int i = 1; i < count; ++i)
                array[i + arrayIndex] = this.list[i + major];
        }

        public IEnumerator<ArraySegment<T>> GetEnumerator()
        {
            int N = Count;
            if (N == 0)
                yield break;
            yield return this[0];
            for (int i = 1; i < N; ++i)
                yield return this.list[i + major];
        }

        public int IndexOf(ArraySegment<T> item)
        {
            int count = Count;
            if (count == 0)
                return -1;
            // ArraySegment equality compares the array, the offset and the count, so a match on
            // element 0 means equal to the trimmed segment.
            if (this[0] == item)
                return 0;
            for (int i = 1; i < count; ++i)
                if (item == this.list[i + major])
                    return i;
            return -1;
        }

        public void Insert(int index, ArraySegment<T> item)
        {
            throw new NotSupportedException();
        }

        public bool Remove(ArraySegment<T> item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
