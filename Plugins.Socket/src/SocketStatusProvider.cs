/*
 * Marks an application Private when its cached browser report is flagged private, and Public
 * otherwise, including when nothing is cached, so it never returns null.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            // Reads caches that only exist once a DocumentSocketServer has been constructed.
            return DocumentSocketServer.IsPrivate(process.Name, process.Id) switch
            {
                true => ApplicationStatus.Private,
                false => ApplicationStatus.Public
            };
        }
    }
}
