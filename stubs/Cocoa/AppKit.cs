// Stand-in for Cocoa's AppKit, written for this client: windows, buttons, alerts and the application.
// The console is the screen: a shown window or alert prints what can be done on it, and commands come from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;

namespace AppKit
{
    public enum NSCellStateValue { Off, On }

    public enum NSAlertButtonReturn { First = 1000 }

    public class NSView : NSObject
    {
        private NSView _superview;
        internal NSWindow ContentOf;
        internal NSViewController Controller;
        private readonly List<NSView> _subviews = new();

        public NSView() { }
        public NSView(NSCoder coder) { }

        public NSWindow Window => ContentOf ?? _superview?.Window;

        public void AddSubview(NSView view)
        {
            view._superview = this;
            _subviews.Add(view);
        }

        internal IEnumerable<NSView> Tree() => _subviews.SelectMany(v => v.Tree()).Prepend(this);
    }

    public class NSButton : NSView
    {
        public string Title { get; set; }
        private NSCellStateValue _state;
        // As in AppKit, a control is read on the main thread only.
        public NSCellStateValue State { get => Thread.CurrentThread == MainThread ? _state : throw new InvalidOperationException("AppKit used off the main thread"); set => _state = value; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Activated;

        public void PerformClick(NSObject sender)
        {
            if (Enabled)
            {
                Activated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class NSWindow : NSObject
    {
        private NSView _contentView;

        public NSWindow() { }
        /// <summary>
        /// The handle is ignored; in the Xamarin/.NET macOS bindings this constructor wraps an
        /// existing native window.
        /// </summary>
        public NSWindow(IntPtr handle) { }
        public NSWindow(NSCoder coder) { }

        public event EventHandler WillClose;

        internal NSWindowController WindowController;

        public NSView ContentView
        {
            get => _contentView;
            set => (_contentView = value).ContentOf = this;
        }

        private IEnumerable<NSView> Views() => ContentView?.Tree() ?? [];

        // The actions and check box outlets of its controllers, and its buttons.
        internal override Dictionary<string, Action> Choices()
        {
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var choices = new Dictionary<string, Action>();
            foreach (var owner in Views().Select(v => (NSObject)v.Controller).Prepend(WindowController).Where(o => o != null))
            {
                foreach (var method in owner.GetType().GetMethods(members).Where(m => m.IsDefined(typeof(ActionAttribute))))
                {
                    choices["click " + method.GetCustomAttribute<ActionAttribute>().Selector] = () => method.Invoke(owner, [owner]);
                }
                foreach (var outlet in owner.Outlets())
                {
                    if (outlet.GetValue(owner) is NSButton box)
                    {
                        choices["check " + outlet.Name] = () => box.State = NSCellStateValue.On;
                    }
                }
            }
            foreach (var button in Views().OfType<NSButton>())
            {
                choices["click " + button.Title] = () => button.PerformClick(null);
            }
            return choices;
        }

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            NSApplication.Show(this);
            foreach (var view in Views())
            {
                view.Controller?.ViewWillAppear();
            }
        }

        public void OrderOut(NSObject sender) => NSApplication.Hide(this);

        public void Close()
        {
            foreach (var view in Views())
            {
                view.Controller?.ViewWillDisappear();
            }
            WillClose?.Invoke(this, EventArgs.Empty);
            NSApplication.Hide(this);
            Console.WriteLine(GetType().Name + " closed");
        }

        /// <summary>
        /// Only prints the class name and "miniaturized"; AppKit would move the window to the Dock,
        /// but here it stays in the shown list, so commands still reach it.
        /// </summary>
        public void Miniaturize(NSObject sender) => Console.WriteLine(GetType().Name + " miniaturized");
    }

    public class NSWindowController : NSObject
    {
        public NSWindowController(IntPtr handle) { }
        public NSWindowController(NSCoder coder) { }

        public NSWindowController(string windowNibName)
        {
            Window = (NSWindow)LoadNib(windowNibName);
            Window.WindowController = this;
            Window.AwakeFromNib();
            AwakeFromNib();
        }

        public NSWindow Window { get; }

        public void ShowWindow(NSObject sender) => Window.MakeKeyAndOrderFront(sender);
    }

    public class NSViewController : NSObject
    {
        public NSViewController(IntPtr handle) { }
        public NSViewController(NSCoder coder) { }

        /// <summary>
        /// The bundle is ignored: the nib is found by RegisterAttribute name among this assembly's
        /// types, whereas AppKit loads a nib file from the bundle.
        /// </summary>
        public NSViewController(string nibName, NSBundle bundle)
        {
            View = (NSView)LoadNib(nibName);
            View.Controller = this;
            View.AwakeFromNib();
            AwakeFromNib();
        }

        public NSView View { get; }

        public virtual void ViewWillAppear() { }

        public virtual void ViewWillDisappear() { }
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new();

        /// <summary>
        /// Prints "open" and the URL and always returns true, whereas AppKit opens the URL in the
        /// default app and returns whether that worked.
        /// </summary>
        public bool OpenUrl(NSUrl url)
        {
            Console.WriteLine("open " + url);
            return true;
        }
    }

    public class NSAlert : NSObject
    {
        private readonly List<string> _buttons = new();
        private Action<nint> _onEnded;

        public string MessageText { get; set; }
        public string InformativeText { get; set; }

        public void AddButton(string title) => _buttons.Add(title);

        /// <summary>
        /// The window argument is ignored: the alert is printed and listed as shown on its own, not
        /// attached as a sheet to that window.
        /// </summary>
        public void BeginSheetForResponse(NSWindow window, Action<nint> onEnded)
        {
            _onEnded = onEnded;
            Console.WriteLine($"alert {MessageText}: {InformativeText}");
            NSApplication.Show(this);
        }

        internal override Dictionary<string, Action> Choices() => _buttons.ToDictionary(title => "click " + title, title => (Action)(() =>
        {
            NSApplication.Hide(this);
            _onEnded((nint)NSAlertButtonReturn.First + _buttons.IndexOf(title));
        }));
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
    }

    public class NSApplication : NSObject
    {
        private static readonly List<NSObject> Shown = new();

        public static NSApplication SharedApplication { get; } = new();

        public NSApplicationDelegate Delegate { get; set; }

        // Launches, then performs a command a line from standard input until it ends.
        public static void Main(string[] args)
        {
            RunOnMainThread(() => SharedApplication.Delegate?.DidFinishLaunching(new NSNotification()));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Perform(line);
            }
        }

        // "click <button title or action selector>" or "check <outlet>", on the newest window or alert that offers it.
        public static void Perform(string command) => RunOnMainThread(() =>
        {
            NSObject[] shown;
            lock (Shown)
            {
                shown = Shown.AsEnumerable().Reverse().ToArray();
            }
            var choice = shown.Select(item => item.Choices().GetValueOrDefault(command.Trim())).FirstOrDefault(c => c != null);
            (choice ?? (() => Console.WriteLine("nothing to " + command)))();
        });

        internal static void Show(NSObject item)
        {
            lock (Shown)
            {
                Shown.Add(item);
                Console.WriteLine($"{item.GetType().Name}: " + string.Join(" | ", item.Choices().Keys));
            }
        }

        internal static void Hide(NSObject item)
        {
            lock (Shown)
            {
                Shown.Remove(item);
            }
        }
    }
}
