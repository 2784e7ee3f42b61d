using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Asynchrony.Net.Sockets {
    /// <summary>
    /// Bounded multi-producer, multi-consumer queue. a_count reserves write slots, w_count
    /// publishes finished writes, and r_count tracks reads. All three are free-running counters,
    /// and a slot index is counter &amp; MASK.
    /// </summary>
    public sealed class RingBuffer<T> : IDisposable, IProducerConsumerCollection<T>, IEnumerable<T>, ICollection {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        private readonly int BITS;
        private readonly int SIZE;
        private readonly int MASK;

        private readonly T[] buffer;

        private int a_count;
        private int w_count;
        private int r_count;

        public RingBuffer(int size) {
            // Rounds capacity up to a power of two, for example size 1000 gives BITS 10 and SIZE
            // 1024. Size 1 takes Log(0) and size 0 takes Log(-1), so size must be at least 2.
            BITS = (int)Math.Floor(Math.Log(size - 1, 2)) + 1;
            SIZE = 1 << BITS;
            MASK = SIZE - 1;

            buffer = new T[SIZE];
        }

        public void Dispose() => CompleteAdding();

        public int Count {
            // Counts reserved slots, so items that are still being written are included.
            get => (a_count - r_count);
        }

        object ICollection.SyncRoot => throw new NotImplementedException();
        bool ICollection.IsSynchronized => false;

        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Only sets a flag. Enqueue and dequeue do not check it.
        /// </summary>
        public void CompleteAdding() {
            IsCompleted = true;
        }

        public bool TryEnqueue(T value) {
            int current_head, result_head;
            // Busy SpinWait
            SpinWait wait;

            do {
                current_head = a_count;
                // Full when SIZE reservations are unread. Differences of the counters stay correct
                // across int wraparound.
                if ((current_head - r_count) >= SIZE) return false;

                wait = default;

                // for the most part, this step will pass successfully;
                // however - it can also happen that overtaking
                // threads will increment the head too quickly
                result_head = (current_head + 1);
                if (current_head == Interlocked.CompareExchange(ref a_count, result_head, current_head)) break;

                // when it was a multithreaded access
                // will slowly spin until increment succeeds;
                // reason - dirty read (valid atomically assignment, but transient)
                wait.SpinOnce();
            }
            // checks whether overtaking other threads have happened,
            // if so - will resinc atomically
            while (true);

            // at this step - @push now works in a single thread
            buffer[current_head & MASK] = value;

            // the end of an atomic transaction
            while (current_head != Interlocked.CompareExchange(ref w_count, result_head, current_head)) {
                // if something happened during the assignment, will synchronize
                wait.SpinOnce();
            }

            return true;
        }

        public bool Enqueue(T value, int timeout = Timeout.Infinite) {
            // enqueue will succeed immediately
            if (TryEnqueue(value)) {
                return true;
            }

            // if the timeout is infinity - wait until succeed
            if (timeout == Timeout.Infinite) {
                while (!TryEnqueue(value)) Thread.Yield();
            } else {
                // save the time at the beginning of the function
                long ms = clock.ElapsedMilliseconds;

                // wait until the enqueue succeed or timeout expires
                while (!TryEnqueue(value)) {
                    // break on timeout expired
                    if (clock.ElapsedMilliseconds - ms >= timeout) {
                        return false;
                    }

                    Thread.Yield();
                }
            }

            return true;
        }

        public void EnqueueOrThrowIfTimeout(T value, int timeout) {
            if (!Enqueue(value, timeout)) {
                throw new TimeoutException();
            }
        }

        public bool TryDequeue(ref T value) {
            int current_tail;
            T result;
            SpinWait wait = default;

            // running in the higher concurrency mode
            for (; ;) {
                current_tail = r_count;
                // if the tail has reached the write-head - no value to be read
                if (current_tail == w_count) {
                    return false;
                }

                // there is a data available for reading
                result = buffer[current_tail & MASK];
                // try to atomically move the read-tail to right on position
                if (current_tail == Interlocked.CompareExchange(ref r_count, (current_tail + 1), current_tail)) {
                    break;
                }

                // if assignment failed, will slowly synchronize with overtaking threads
                wait.SpinOnce();
            }

            // will read the result serially
            value = result;
            return true;
        }

        public bool TryDequeue(ref T value, int timeout) {
            // Если вызов прошел успешно - возвращаем true;
            if (TryDequeue(ref value)) {
                return true;
            }

            // В противном случае, будем ожидать успеха за бесконечным циклом
            if (timeout == Timeout.Infinite) {
                while (!TryDequeue(ref value)) Thread.Yield();
            } else { // Если таймаут указан
                long ms = clock.ElapsedMilliseconds;

                // Выходим из цикла при успешном результате либо при истечении таймаута
                while (!TryDequeue(ref value)) {
                    if (clock.ElapsedMilliseconds - ms >= timeout) {
                        return false;
                    }

                    Thread.Yield();
                }
            }

            return true;
        }

        public T Dequeue(int timeout = Timeout.Infinite) {
            T returns = default;

            if (!TryDequeue(ref returns, timeout)) {
                throw new TimeoutException();
            }

            return returns;
        }

        /// <summary>
        /// On an empty buffer the argument comes back unchanged.
        /// </summary>
        public T DequeueOrDefalut(T defaultValue = default) {
            TryDequeue(ref defaultValue);
            return defaultValue;
        }

        void IProducerConsumerCollection<T>.CopyTo(T[] array, int index) => throw new NotImplementedException();

        bool IProducerConsumerCollection<T>.TryAdd(T item) => TryEnqueue(item);

        bool IProducerConsumerCollection<T>.TryTake(out T item) {
            item = default;
            return TryDequeue(ref item);
        }

        T[] IProducerConsumerCollection<T>.ToArray() => throw new NotImplementedException();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => throw new NotImplementedException();

        void ICollection.CopyTo(Array array, int index) => throw new NotImplementedException();

        IEnumerator IEnumerable.GetEnumerator() => throw new NotImplementedException();
    }
}
