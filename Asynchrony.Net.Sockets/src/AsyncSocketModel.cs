/*
 * Lists the socket models Threading, AsynchronousIo and IoCompletionPorts.
 */
namespace Asynchrony.Net.Sockets {
    public enum AsyncSocketModel {
        Threading,
        AsynchronousIo,
        IoCompletionPorts
    }
}
