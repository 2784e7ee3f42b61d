/*
 * Disposes an object without letting errors escape, returning the caught exception, or null on
 * success or when the object itself is null.
 */
using System;


namespace Asynchrony.Net.Sockets {
    public static class IDisposableExtensions {
        public static Exception DisposeWithoutException(this IDisposable obj) {
            if (obj != null) {
                try {
                    obj.Dispose();
                } catch (Exception exception) {
                    return exception;
                }
            }

            return null;
        }
    }
}
