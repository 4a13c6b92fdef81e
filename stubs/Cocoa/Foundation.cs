// Stand-in for Cocoa's Foundation, written for this client: only the members that it calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Foundation
{
    public class RegisterAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public class ExportAttribute(string selector) : Attribute { }

    public class OutletAttribute : Attribute { }

    public class ActionAttribute(string selector) : Attribute
    {
        public string Selector { get; } = selector;
    }

    public class NSObject : IDisposable
    {
        private static readonly BlockingCollection<Action> MainQueue = new();
        protected static readonly Thread MainThread = new(() =>
        {
            foreach (var action in MainQueue.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true, Name = "Main" };

        static NSObject() => MainThread.Start();

        public virtual void AwakeFromNib() { }

        internal virtual Dictionary<string, Action> Choices() => new();

        // Loading a nib by name: creates the class that registers that name and fills this owner's outlets.
        protected NSObject LoadNib(string name)
        {
            var type = GetType().Assembly.GetTypes().Single(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name);
            foreach (var outlet in Outlets())
            {
                outlet.SetValue(this, Activator.CreateInstance(outlet.PropertyType, true));
            }
            return (NSObject)Activator.CreateInstance(type, new NSCoder());
        }

        internal IEnumerable<PropertyInfo> Outlets() => GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.IsDefined(typeof(OutletAttribute)));

        public void InvokeOnMainThread(Action action) => RunOnMainThread(action);

        // Runs the action on the one main thread and waits for it.
        public static void RunOnMainThread(Action action)
        {
            if (Thread.CurrentThread == MainThread)
            {
                action();
                return;
            }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            MainQueue.Add(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null)
            {
                ExceptionDispatchInfo.Throw(error);
            }
        }

        /// <summary>
        /// Does nothing, whereas Dispose on a Xamarin/.NET macOS NSObject releases its native
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class NSCoder : NSObject { }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new();
    }

    public class NSNotification : NSObject { }

    public class NSAutoreleasePool : NSObject { }

    public class NSDictionary : NSObject
    {
        public nuint Count { get; }
    }

    public class NSAppleEventDescriptor : NSObject { }

    public class NSString(string value) : NSObject
    {
        public override string ToString() => value;
    }

    public class NSUrl(string url) : NSObject
    {
        public static NSUrl FromString(string url) => new(url);

        public override string ToString() => url;
    }

    public class NSUrlRequest(NSUrl url) : NSObject
    {
        public NSUrl Url { get; } = url;
    }

    public class NSAppleScript(string source) : NSObject
    {
        /// <summary>
        /// Prints the script instead of running it and returns an empty descriptor with a null
        /// errorInfo, so every script appears to succeed; Foundation runs the script and reports
        /// failures in errorInfo.
        /// </summary>
        public NSAppleEventDescriptor ExecuteAndReturnError(out NSDictionary errorInfo)
        {
            Console.WriteLine("run AppleScript:\n" + source);
            errorInfo = null;
            return new NSAppleEventDescriptor();
        }
    }
}
