/*
 * Keeps the latest browser reports in two static LRU caches, one keyed by process id and one by
 * lowercased process name, each created with a one-minute TimeSpan. It turns a cached report into
 * a DocumentInfo for the tracker. The constructor creates the caches that DocumentExtension fills
 * and that every lookup reads, so it must run before those. Lookups try the id first, then the
 * mapped name. Reports without a DocumentType are normalized and then parsed a second time.
 */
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
        private WebSocketServer _webSocketServer;

        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        /// <summary>
        /// Chrome, chromium and msedge resolve to the firefox entry, so a report filed under
        /// "firefox" answers lookups for any of them; unlisted names are looked up as given.
        /// </summary>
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

            // With AutoReset set, StartListening reruns every 2000 ms after the first call below.
            var timer = new System.Timers.Timer();
            timer.Elapsed += this.OnTimerElapsed;
            timer.Interval = 2000;
            timer.AutoReset = true;
            timer.Enabled = true;

            this.StartListening();
        }

        /// <summary>
        /// Returns null when no report is cached for the process or when parsing finds no usable
        /// document name.
        /// </summary>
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
                // That method sets the type, so the recursive call takes the other branch and
                // recursion stops after one step.
                return ManicTimeDocumentInformation(document);
            }

            var documentType = document.DocumentType;
            // For types other than firefox the raw Document text is used unchanged as the name.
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
            // This writes into the cached object, so later lookups of the same entry already have
            // a type and skip this step; if Title is null, the name falls back to the Document URL
            // during parsing.
            document.DocumentName = document.Title;
            document.DocumentGroup = ExtractUrlHost(document.Document, "firefox");

            document.DocumentType = "firefox";
            return ParseDocumentInformation(document);
        }

        private static string ExtractUrlAddress(string content, string documentType)
        {
            if (documentType == "firefox")
            {
                if (Uri.TryCreate(content, UriKind.Absolute, out var contentUri))
                {
                    return contentUri.ToString();
                }
                return null;
            }

            return content;
        }

        /// <summary>
        /// Example: type "chrome" with "a%20b" returns "a b"; other non-firefox types pass through
        /// unchanged.
        /// </summary>
        private static string ExtractUrlHost(string content, string documentType)
        {
            if (documentType == "firefox")
            {
                if (Uri.TryCreate(content, UriKind.Absolute, out var contentUri))
                {
                    return contentUri.Host;
                }
                return null;
            }
            if (documentType == "chrome")
            {
                return Uri.UnescapeDataString(content);
            }

            return content;
        }

        public static bool IsPrivate(string processName, int? processId)
        {
            var document = GetBrowserDocument(processName, processId);
            // A missing report or a null IsPrivate both count as not private.
            return document is { IsPrivate: { } isPrivate }
                ? isPrivate
                : false;
        }

        private static BrowserMessage GetBrowserDocument(string processName, int? processId)
        {
            // A match by id wins over any match by name.
            var documentProcess = DocumentCacheById.GetValueOrDefault(processId);
            if (documentProcess == null)
            {
                // Example: "MSEdge" lowercases to "msedge" and maps to "firefox"; "notepad" is not
                // listed, so "notepad" itself is used.
                var lookupName = _mapProcessNames.GetValueOrDefault(processName.ToLowerInvariant()) is { } mappedName
                    ? mappedName.ToLower()
                    : processName.ToLowerInvariant();

                documentProcess = DocumentCacheByProcessName.GetValueOrDefault(lookupName);
            }
            return documentProcess;
        }

        private void OnTimerElapsed(object source, ElapsedEventArgs e)
        {
            this.StartListening();
        }
    }
}
