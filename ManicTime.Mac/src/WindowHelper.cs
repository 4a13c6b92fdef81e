using System;
using AppKit;

namespace ManicTime.Mac
{
    public static class WindowHelper
    {
        // Shows an alert on the window; the callback gets the 0-based index of the button pressed.
        public static void ShowConfirmBox(NSWindow window, string message, string title, Action<int> callback, params string[] buttons)
        {
            var alert = new NSAlert { MessageText = title, InformativeText = message };
            foreach (var button in buttons)
            {
                alert.AddButton(button);
            }
            alert.BeginSheetForResponse(window, response => callback((int)(response - (nint)NSAlertButtonReturn.First)));
        }
    }
}
