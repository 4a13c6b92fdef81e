/*
 * Handles each WebSocket message by deserializing it as a BrowserMessage and storing it in one of
 * DocumentSocketServer's two static caches: by process id when the message carries one, otherwise
 * by lowercased process name.
 */
using System;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var document = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            if (document.ProcessId is { } processId)
            {
                DocumentSocketServer.DocumentCacheById[processId] = document;
            }
            else
            {
                // Lowercasing here matches GetBrowserDocument, which lowercases the name it looks
                // up.
                DocumentSocketServer.DocumentCacheByProcessName[document.ProcessName.ToLowerInvariant()] = document;
            }
        }

        protected override void OnOpen() { }

        protected override void OnClose(CloseEventArgs e) { }

        protected override void OnError(ErrorEventArgs e) { }
    }
}
