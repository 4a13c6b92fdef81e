/*
 * Starts the client by setting AppDelegate as the application delegate, then running
 * NSApplication.Main.
 */
using AppKit;

namespace ManicTime.Mac
{
    public static class MainClass
    {
        public static void Main(string[] args)
        {
            NSApplication.SharedApplication.Delegate = new AppDelegate();
            NSApplication.Main(args);
        }
    }
}
