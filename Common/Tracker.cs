/*
 * Declares a plugin marker attribute, a registry that takes service instances, and the contracts
 * and data types used when tracking the active application. One contract finds the document an
 * application shows; the other gives a process window a public or private status, or null.
 */
using System;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>
    /// Applies only to classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute { }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public interface IApplicationStatusProvider
    {
        /// <summary>
        /// windowHandle is a native-sized integer, matching the platform's pointer width.
        /// </summary>
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public enum ApplicationStatus { Public, Private }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        /// <summary>
        /// Nullable, so an application can be described without a known process id.
        /// </summary>
        public int? ProcessId { get; set; }
    }

    public class ActiveProcess
    {
        public string Name { get; set; }
        public int? Id { get; set; }
    }

    public class DocumentInfo
    {
        public string WindowTitle { get; set; }
        public string DocumentName { get; set; }
        public string DocumentPath { get; set; }
        public string Url { get; set; }
    }
}
