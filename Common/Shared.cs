/*
 * Small shared helpers: logging the faults of tasks nobody awaits, wrapping an action as
 * IDisposable, retrying file I/O, writing errors to standard error and setting the client
 * defaults.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Only faulted tasks are logged; cancelled ones pass silently. t.Exception is an
        /// AggregateException, so the logged message is its summary rather than the inner
        /// exception's.
        /// </summary>
        public static void Forget(this Task task) =>
            task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    public class Disposable(Action dispose) : IDisposable
    {
        /// <summary>
        /// Runs the action on every call; nothing stops a second Dispose from running it again.
        /// </summary>
        public void Dispose() => dispose();
    }
}

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action)
        {
            // Three attempts: an IOException on the first waits 100 ms, on the second waits 200
            // ms, and on the third propagates. Any other exception propagates at once.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }
}

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("Error: " + exception.Message);

        public static void WriteError(string message) => Console.Error.WriteLine("Error: " + message);
    }
}

namespace ManicTime.Client
{
    public static class ClientAppSettingsDefaults
    {
        public static void SetClientDefaults(this GlobalAppSettings appSettings)
        {
            // Defaults is immutable, so the updated copy must be assigned back.
            appSettings.Defaults = appSettings.Defaults
                .Update("tracking.dontShowAccessibilityView", false);
        }
    }
}
