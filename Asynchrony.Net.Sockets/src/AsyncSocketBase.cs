/*
 * Makes disposal run once: the first Dispose or finalizer call wins the compare-exchange on
 * disposing, runs the derived DisposeImpl with any exception swallowed, then suppresses
 * finalization.
 */
using System;
using global::System.Runtime.CompilerServices;
using global::System.Threading;

using static global::System.Threading.Interlocked;
using static global::System.Threading.Thread;

namespace Asynchrony.Net.Sockets {
    public abstract class AsyncSocketBase : IDisposable {
        private int disposing;

        protected abstract void DisposeImpl();

        ~AsyncSocketBase() => Dispose();

        /// <summary>
        /// True as soon as disposal begins, even while DisposeImpl is still running.
        /// </summary>
        public bool Disposed {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => VolatileRead(ref disposing) != 0;
        }

        public void Dispose() {
            if (CompareExchange(ref disposing, 1, 0) != 0) {
                return;
            }

            try {
                DisposeImpl();
            } catch (Exception) {
            }

            GC.SuppressFinalize(this);
        }
    }
}
