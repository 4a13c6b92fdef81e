using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        // Starts the server on localhost when it is not listening; the timer calls it again every 2 seconds.
        private void OnClose()
        {
            if (_wssv is { IsListening: true })
            {
                return;
            }
            _wssv = new WebSocketServer(IPAddress.Loopback, _port, false) { KeepClean = false };
            _wssv.AddWebSocketService<DocumentExtension>("/");
            _wssv.Start();
        }
    }
}
