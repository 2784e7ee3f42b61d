/*
 * Creates the thread-based client and server sockets, so callers of the shared factory get
 * blocking socket calls run on dedicated threads.
 */
using System.Net.Sockets;

namespace Asynchrony.Net.Sockets.Threading
{
  #region Factory
  sealed class Factory : AsyncSocketFactory
  {
    public override AsyncClientSocket CreateClientSocket() 
    {
      return new ThreadedClientSocket();
    }

    public override AsyncServerSocket CreateServerSocket() 
    {
      return new ThreadedServerSocket();
    }
  }
  #endregion  
}
