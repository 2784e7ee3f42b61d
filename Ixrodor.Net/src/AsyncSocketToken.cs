/*
 * Holds a handler, caller-supplied state, and expected and transferred sizes together.
 */
using System.Net.Sockets;

namespace Ixrodor.Net
{
    internal class AsyncSocketToken<T> where T: class
    {
        public T Handler;

        public object UserState;

        public int ExpectedSize;

        public int TransferredSize;
    }
}
