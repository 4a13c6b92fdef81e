using System;
using System.Collections.Generic;
using WebSocketSharp.Server;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Timers;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        private int _port;
        private WebSocketServer _wssv;

        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            { "firefox", "firefox" },
            { "chrome", "firefox" },
            { "chromium", "firefox" },
            { "msedge", "firefox" }
        };

        public DocumentSocketServer()
        {
            _port = 23122;
            TimeSpan? expiresIn = TimeSpan.FromMinutes(1);
            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, expiresIn, null);
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, expiresIn, null);

            var aTimer = new System.Timers.Timer();
            aTimer.Elapsed += this.OnClosingTab;
            aTimer.Interval = 2000;
            aTimer.AutoReset = true;
            aTimer.Enabled = true;

            this.OnClose();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var document = GetBrowserDocument(processName, processId);
            if (document == null)
            {
                return null;
            }
            return ParseDocumentInformation(document);
        }

        private static DocumentInfo ParseDocumentInformation(BrowserMessage document)
        {
            if (document.DocumentType == null)
            {
                return ManicTimeDocumentInformation(document);
            }

            var documentType = document.DocumentType;
            var documentName = document.DocumentName ?? ExtractUrlAddress(document.Document, documentType);

            if (documentName == null)
            {
                return null;
            }

            var documentGroup = document.DocumentGroup ?? ExtractUrlHost(documentName, documentType);

            var content = new DocumentInfo();

            content.WindowTitle = documentGroup;
            content.DocumentName = documentName;
            content.DocumentPath = documentType;
            content.Url = document.Url;

            return content;
        }

        private static DocumentInfo ManicTimeDocumentInformation(BrowserMessage document)
        {
            var newContent = document;
            newContent.DocumentName = document.Title;
            newContent.DocumentGroup = ExtractUrlHost(document.Document, "firefox");

            document.DocumentType = "firefox";
            return ParseDocumentInformation(document);
        }

        private static string ExtractUrlAddress(string content, string processName)
        {
            if (processName == "firefox")
            {
                if (Uri.TryCreate(content, UriKind.Absolute, out var contentUri))
                {
                    return contentUri.ToString();
                }
                return null;
            }

            return content;
        }

        private static string ExtractUrlHost(string content, string processName)
        {
            if (processName == "firefox")
            {
                if (Uri.TryCreate(content, UriKind.Absolute, out var contentUri))
                {
                    return contentUri.Host;
                }
                return null;
            }
            if (processName == "chrome")
            {
                return Uri.UnescapeDataString(content);
            }

            return content;
        }

        public static bool IsPrivate(string processName, int? processId)
        {
            var document = GetBrowserDocument(processName, processId);
            return document is { IsPrivate: { } isPrivate }
                ? (bool)isPrivate
                : false;
        }

        private static BrowserMessage GetBrowserDocument(string processName, int? processId)
        {
            var documentProcess = DocumentCacheById.GetValueOrDefault(processId);
            if (documentProcess == null)
            {
                var _processName = _mapProcessNames.GetValueOrDefault(processName.ToLowerInvariant()) is { } namas
                    ? namas.ToLower()
                    : processName.ToLowerInvariant();

                documentProcess = DocumentCacheByProcessName.GetValueOrDefault(_processName);
            }
            return documentProcess;
        }

        private void OnClosingTab(object source, ElapsedEventArgs e)
        {
            this.OnClose();
        }
    }
}
