/*
 * Holds one entry for TimeoutQueue: the target reported on timeout, a user token, the enqueue time
 * and a State that the queue moves between 0 free, 1 pending and 2 timed out with atomic swaps.
 * Create wraps it in a LinkedListNode so the queue can unlink it in constant time.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

using static System.Runtime.CompilerServices.MethodImplOptions;
using static System.Threading.Interlocked;

namespace Asynchrony.Net.Sockets {
    public sealed class TimeoutNode<T> {
        internal readonly T Target;
        internal object UserToken;
        internal int State;
        internal long Time;

        [MethodImpl(AggressiveInlining)]
        public TimeoutNode(T target) {
            Target = target;
        }

        public bool IsTimedOut => State == 2;

        [MethodImpl(AggressiveInlining)]
        public void Clear() => UserToken = default;

        [MethodImpl(AggressiveInlining)]
        public void Update(long time, object userToken) {
            Time = time;
            UserToken = userToken;
        }
    }

    public static class TimeoutNode {
        [MethodImpl(AggressiveInlining)]
        public static LinkedListNode<TimeoutNode<T>> Create<T>(T value) => new LinkedListNode<TimeoutNode<T>>(new TimeoutNode<T>(value));
    }
}
