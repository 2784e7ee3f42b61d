/*
 * Presents two lists as one read-only IList without copying them: positions below the head's count
 * read from head, and the rest read from tail shifted down by that count. Every mutating member
 * throws NotSupportedException, while search, copy and enumeration visit head before tail. The
 * static Create helper builds a wrapper only when both sides are non-empty, so callers may get
 * back one of the original lists rather than a ConcatList.
 */
using System;
using System.Runtime.CompilerServices;

namespace Asynchrony.Net.Sockets.Collections
{
    /// <summary>
    /// Read-only view of two lists joined end to end, without copying; indices below border come
    /// from head.
    /// </summary>
    public sealed class ConcatList<T> : System.Collections.Generic.IList<T>
    {
        private readonly System.Collections.Generic.IList<T> head;
        private readonly System.Collections.Generic.IList<T> tail;

        private readonly int border;
        private readonly int count;

        public ConcatList(System.Collections.Generic.IList<T> head, System.Collections.Generic.IList<T> tail)
        {
            this.head = head;
            this.tail = tail;
            // Sizes are fixed at construction; later changes to either list are not reflected in
            // Count or the head/tail border.
            this.border = head.Count;
            this.count = head.Count + tail.Count;
        }
        
        public T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // Example with a head of 3 items and a tail of 4: index 5 is not below border 3,
                // so it reads tail[2]. Out-of-range indices are passed to head or tail as they
                // are.
                if (index < border)
                    return head[index];
                else
                    return tail[index - border];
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

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Contains(T item)
        {
            // Searches each side with IndexOf and skips the tail once head has a match.
            return this.head.IndexOf(item) >= 0 || this.tail.IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            if (Count == 0)
                return;
            this.head.CopyTo(array, arrayIndex);
            // Tail items are written right after the head's items, offset by border, so the array
            // needs room for Count items from arrayIndex.
            this.tail.CopyTo(array, arrayIndex + border);
        }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            // Head is enumerated fully before tail, and both are read live rather than through the
            // counts saved at construction.
            if (Count == 0)
                yield break;
            foreach (var segT in head)
                yield return segT;
            foreach (var segT in tail)
                yield return segT;
        }

        public int IndexOf(T item)
        {
            if (Count == 0)
                return -1;
            int index = head.IndexOf(item);
            if (index >= 0)
                return index;
            index = tail.IndexOf(item);
            // A tail match is shifted by border into a position in the joined view, and a value
            // present in both lists reports its head position.
            if (index >= 0)
                return index + border;
            return -1;
        }

        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        public bool Remove(T item)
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

    public static class ConcatList
    {
        public static System.Collections.Generic.IList<T> Create<T>(System.Collections.Generic.IList<T> head, System.Collections.Generic.IList<T> tail)
        {
            // Null stands for an empty remainder, so a null or empty side returns the other list
            // unchanged and no wrapper is built.
            if (head == null && tail == null)
                return null;
            if (head == null || tail == null)
                return head ?? tail;
            if (head.Count == 0)
                return tail;
            if (tail.Count == 0)
                return head;
            // Both lists are non-null and non-empty here, so the view holds at least two items.
            return new ConcatList<T>(head, tail);
        }
    }
}
