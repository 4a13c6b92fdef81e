/*
 * A console host that loads the socket plug-in and then, for each line typed, prints the document
 * and the application status that the plug-in reports for the named process.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket.Example
{
    // The host's part: a registry, loading the plug-in, asking it for each "processName [processId]" line.
    public class ServiceRegistry : IServiceRegistry
    {
        /// <summary>
        /// Holds one instance per type, so registering the same type again replaces the earlier
        /// instance.
        /// </summary>
        private readonly Dictionary<Type, object> _instances = new();

        public void RegisterInstance<T>(T instance) => _instances[typeof(T)] = instance;

        /// <summary>
        /// Asking for a type that was never registered throws KeyNotFoundException.
        /// </summary>
        public T Get<T>() => (T)_instances[typeof(T)];
    }

    public static class Program
    {
        public static void Main()
        {
            var registry = new ServiceRegistry();
            // Only the constructor's registrations into the registry are used; the object itself
            // is dropped, and the Get calls below depend on those registrations.
            new PluginRegistrator(registry);
            Console.WriteLine("Listening on ws://localhost:23122/; type: processName [processId]");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // A second word must be an integer, or int.Parse throws and ends the loop. For
                // example, "firefox 42" asks about process 42, and "firefox" asks with a null id.
                int? id = words.Length > 1 ? int.Parse(words[1]) : null;
                var document = registry.Get<IDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = words[0], ProcessId = id });
                Console.WriteLine(document == null
                    ? "No document"
                    : $"WindowTitle: {document.WindowTitle}; DocumentName: {document.DocumentName}; DocumentPath: {document.DocumentPath}; Url: {document.Url}");
                var status = registry.Get<IApplicationStatusProvider>().GetApplicationStatus(new ActiveProcess { Name = words[0], Id = id }, 0);
                Console.WriteLine("Status: " + status);
            }
        }
    }
}
