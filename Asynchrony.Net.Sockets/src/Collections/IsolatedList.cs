/*
 * A sealed List of byte array segments whose three constructors only forward to List: they make an
 * empty list, a list with a set capacity, or a copy of a given list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Asynchrony.Net.Sockets.Collections
{
    using SegmentT = ArraySegment<Byte>;

    sealed class IsolatedList : List<SegmentT>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IsolatedList() : base()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IsolatedList(int capacity) : base(capacity)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IsolatedList(IList<SegmentT> list) : base(list)
        {
        }
    }
}
