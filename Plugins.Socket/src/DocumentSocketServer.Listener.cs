using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        // Starts the server on localhost when it is not listening; the timer calls it again every 2 seconds.
        private void StartListening()
        {
            if (_webSocketServer is { IsListening: true })
            {
                return;
            }
            _webSocketServer = new WebSocketServer(IPAddress.Loopback, _port, false) { KeepClean = false };
            _webSocketServer.AddWebSocketService<DocumentExtension>("/");
            _webSocketServer.Start();
        }
    }
}
