/*
 * Reports items whose timeout expires, using two dedicated threads. Callers stamp a linked-list
 * node with the current time through EnqueueAsync and cancel it through RemoveAsync; both only
 * post a Packet to a bounded request queue, and only the maintainer thread touches the pending
 * list, adding, removing and expiring nodes from its head. Expired nodes go to a second queue that
 * the dispatcher thread drains, raising OnTimeout for each. Each node's State is swapped
 * atomically between 0 free, 1 pending and 2 timed out, so a remove and an expiry racing on one
 * node have a single winner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

using static System.Threading.Interlocked;

namespace Asynchrony.Net.Sockets {
    public sealed class TimeoutQueue<T> : IDisposable {

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Holds at most 256 packets, so TryAdd with an infinite wait blocks callers while the
        /// maintainer is behind.
        /// </summary>
        private readonly BlockingCollection<Packet> requestQueue = new BlockingCollection<Packet>(256);
        private readonly BlockingCollection<TimeoutNode<T>> timeoutQueue = new BlockingCollection<TimeoutNode<T>>();

        private readonly Thread maintainer;
        private readonly Thread dispatcher;

        /// <summary>
        /// Read on every maintainer pass, so a new value applies from the next scan.
        /// </summary>
        public int TimeoutMilliseconds;

        public delegate void TimeoutHandler(T item, object userToken);
        public event TimeoutHandler OnTimeout;
        public event Action<Exception> UnhandledException;

        private int disposed;

        /// <summary>
        /// The timeout must be positive. Both threads start here and run until shutdown.
        /// </summary>
        public TimeoutQueue(int timeout, string name = "TimeoutQueue", TimeoutHandler handler = null) {
            if (timeout <= 0) {
                throw new ArgumentOutOfRangeException();
            }

            TimeoutMilliseconds = timeout;

            if (handler != null) {
                OnTimeout += handler;
            }

            maintainer = new Thread(new ThreadStart(Maintainer));
            dispatcher = new Thread(new ThreadStart(Dispatcher));

            maintainer.Name = name + ".Maintainer";
            dispatcher.Name = name + ".Dispatcher";

            maintainer.Start();
            dispatcher.Start();
        }

        /// <summary>
        /// Only signals shutdown; it does not wait for the threads.
        /// </summary>
        ~TimeoutQueue() => ShutdownAsync();

        /// <summary>
        /// Only the call that first flips disposed waits for both threads to exit.
        /// </summary>
        public void Dispose() {
            if (ShutdownAsync()) {
                WaitForShutdown();
            }
        }

        /// <summary>
        /// Posts a packet whose node is null, which makes the maintainer expire every pending node
        /// at once.
        /// </summary>
        public void PurgeAsync() => requestQueue.Add(default);

        public bool ShutdownAsync() {
            if (Exchange(ref disposed, 1) != 0) {
                return false;
            }

            // Completing the request queue ends the maintainer loop, which in turn completes the
            // timeout queue and ends the dispatcher.
            try { requestQueue.CompleteAdding(); } catch { }

            return true;
        }

        public void WaitForShutdown() {
            maintainer.Join();

            dispatcher.Join();

            GC.SuppressFinalize(this);
        }

        public void Shutdown() => Dispose();

        private void Maintainer() {
            // Background threads do not keep the process alive.
            Thread.CurrentThread.IsBackground = true;
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            // Owned by this thread alone; other threads reach it only through packets.
            var timerQueue = new LinkedList<TimeoutNode<T>>();

            try {
                while (!requestQueue.IsCompleted) {
                    // Expires what is due and gets how long to wait for the next request before
                    // the head node falls due.
                    int timeout = MaintainTimeout(timerQueue, TimeoutMilliseconds);
                    MaintainQueue(timerQueue, timeout);
                }

                requestQueue.Dispose();
            } finally {
                // Runs even on failure: with an infinite timeout every remaining node is expired
                // so its OnTimeout still fires, and completing timeoutQueue afterwards lets the
                // dispatcher finish.
                MaintainTimeout(timerQueue, Timeout.Infinite);

                try { timeoutQueue.CompleteAdding(); } catch { }
            }
        }

        private void MaintainQueue(LinkedList<TimeoutNode<T>> list, int timeout) {
            // Waits up to timeout for the first packet, then drains the rest without waiting, so a
            // burst is handled in one pass.
            if (!requestQueue.TryTake(out var p, timeout)) {
                return;
            }

            do {
                var node = p.node;

                if (node == null) {
                    MaintainTimeout(list, Timeout.Infinite);
                } else if (p.remove) {
                    // The node may already have left the list by expiring, so it is only unlinked
                    // while still attached.
                    if (node.List != null) {
                        list.Remove(node);
                    }

                    node.Value.Clear();
                } else {
                    // Appended at the tail, so the list stays in arrival order and the head is the
                    // oldest request.
                    node.Value.Update(p.time, p.token);
                    list.AddLast(node);
                }
            } while (requestQueue.TryTake(out p));
        }

        /// <summary>
        /// bm is the latest enqueue time that counts as expired. Example: timeout 1000 at clock
        /// 5000 gives bm 4000; a head stamped 4300 is not due and the method returns 301 ms to
        /// wait, while one stamped 3900 expires. With Timeout.Infinite (-1), bm is one past now, so
        /// every node stamped so far expires.
        /// </summary>
        private int MaintainTimeout(LinkedList<TimeoutNode<T>> list, int timeout) {
            long ms = clock.ElapsedMilliseconds;
            long bm = ms - timeout;

            while (list.Count > 0) {
                var node = list.First.Value;

                // Scanning stops at the first node that is not due, relying on the tail-append
                // order.
                if (node.Time > bm) {
                    return (int)(node.Time - bm) + 1;
                }

                // try to set the node's timeout explicitly, but if already set (racing conditions) - just remove
                if (CompareExchange(ref node.State, 2, 1) == 1) {
                    // Only a node still pending (State 1) becomes timed out and is dispatched; a
                    // node already set back to 0 by RemoveAsync is just dropped from the list.
                    timeoutQueue.Add(node);
                }

                list.RemoveFirst();
            }

            return Timeout.Infinite;
        }

        private void Dispatcher() {
            Thread.CurrentThread.IsBackground = true;
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            try {
                // Ends once the maintainer has completed timeoutQueue and it is empty.
                foreach (var node in timeoutQueue.GetConsumingEnumerable()) {
                    var value = node.Target;
                    var token = node.UserToken;

                    // Target and token are read first, then the token is cleared so the node does
                    // not hold it while the handler runs.
                    node.Clear();

                    try {
                        OnTimeout?.Invoke(value, token);
                    } catch (Exception exception) {
                        // Handler errors go to UnhandledException, and errors from that are
                        // swallowed too, so one failure does not stop the dispatcher.
                        try {
                            UnhandledException?.Invoke(exception);
                        } catch { }
                    }
                }
            } finally {
                // Drops subscribers and disposes the queue after the last dispatch.
                OnTimeout = default;
                UnhandledException = default;
                timeoutQueue.Dispose();
            }
        }

        /// <summary>
        /// Returns true when the packet is posted and false when the node has already timed out;
        /// any other state after a failed claim throws, such as a node still pending.
        /// </summary>
        public bool EnqueueAsync(LinkedListNode<TimeoutNode<T>> node, object userToken = null) {
            // Waits until the maintainer has unlinked the node from an earlier use, so AddLast is
            // not handed a node that is still in a list.
            WaitForFree(node);

            // Only a free node (State 0) can be claimed; the packet's timestamp, taken now, starts
            // its timeout.
            if (0 == CompareExchange(ref node.Value.State, 1, 0)) {
                return requestQueue.TryAdd(new Packet(false, node, userToken), Timeout.Infinite);
            } else {
                switch (node.Value.State) {
                    default:
                        throw new InvalidOperationException("Operation is already in progress");
                    case 2: // timeout
                        return false;
                }
            }
        }

        /// <summary>
        /// Succeeds only for a pending node; a node that is free or already timed out returns false
        /// and posts nothing.
        /// </summary>
        public bool RemoveAsync(LinkedListNode<TimeoutNode<T>> node) {
            if (CompareExchange(ref node.Value.State, 0, 1) != 1) {
                return false;
            } else {
                return requestQueue.TryAdd(new Packet(true, node), Timeout.Infinite);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void WaitForFree(LinkedListNode<TimeoutNode<T>> node) {
            // Fast path: a node in no list needs no waiting.
            if (node.List == null) {
                return;
            }

            SpinWaitForFree(node);
        }

        private void SpinWaitForFree(LinkedListNode<TimeoutNode<T>> node) {
            Thread.Yield();

            SpinWait wait = default;

            // Workaround: waiting for node to remove from any pending list
            while (node.List != null) {
                wait.SpinOnce();
            }
        }

        /// <summary>
        /// Registers the node, then runs action; if action throws, the node is removed again and
        /// the exception rethrown, while on success it stays pending until RemoveAsync or expiry.
        /// </summary>
        public R EnqueueAtomically<R>(LinkedListNode<TimeoutNode<T>> node, object userToken, Func<R> action) {
            EnqueueAsync(node, userToken);

            try {
                return action();
            } catch {
                RemoveAsync(node);
                throw;
            }
        }

        /// <summary>
        /// A default Packet has a null node and is the purge request.
        /// </summary>
        private struct Packet {
            public long time;
            public bool remove;
            public object token;
            public LinkedListNode<TimeoutNode<T>> node;

            public Packet(bool remove, LinkedListNode<TimeoutNode<T>> node, object token = null) {
                // Stamped at creation on the caller's thread, so time spent waiting in the request
                // queue counts toward the timeout.
                time = clock.ElapsedMilliseconds;
                this.remove = remove;
                this.node = node;
                this.token = token;
            }
        }
    }
}
