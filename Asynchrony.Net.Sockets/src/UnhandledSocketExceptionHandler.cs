/*
 * Reports an unhandled socket exception; the handler may rewrite the ref close flag.
 */
using System;

namespace Asynchrony.Net.Sockets {
    public delegate void UnhandledSocketExceptionHandler(AsyncSocket socket, Exception exception, ref bool close);
}
