/*
 * Drives a window that either sends the user to the Accessibility privacy settings or lets them
 * skip. Both buttons end in CloseWindow. If the checkbox is ticked, CloseWindow saves
 * tracking.dontShowAccessibilityView in the background, then closes the window. Closing fires the
 * WillClose handler, which hides and disposes both the window and this controller. On a reported
 * OS major version of 13 or higher a settings URL is opened; on older versions an AppleScript
 * drives System Preferences.
 */
using System.Threading.Tasks;
using System;
using AppKit;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Foundation;

namespace ManicTime.Mac.AssistiveView
{
    [Register("AssistiveViewController")]
    public class AssistiveViewController : NSWindowController
    {
        private const string _openPrivacyScript = "tell application \"System Preferences\"\n    " +
                                                 "set securityPane to pane id \"com.apple.preference.security\"\n    " +
                                                 "tell securityPane to reveal anchor \"Privacy_Accessibility\"\n    " +
                                                               "activate\nend tell";

        /// <summary>
        /// This is set only by the constructor that loads the nib by name.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;

        public AssistiveViewController(IntPtr handle) : base(handle)
        {
        }

        [Export("initWithCoder:")]
        public AssistiveViewController(NSCoder coder) : base(coder)
        {
        }

        /// <summary>
        /// The base constructor loads the nib named "AssistiveView".
        /// </summary>
        public AssistiveViewController(GlobalAppSettings globalAppSettings) : base("AssistiveView")
        {
            _globalAppSettings = globalAppSettings;
        }

        [Outlet]
        private NSButton cbDontShowAgain { get; set; }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            // The handler disposes this controller itself, so no member should be used once the
            // window has closed.
            Window.WillClose += (s, e) => {
                Window.OrderOut(this);
                Window.Dispose();
                Dispose();
            };
        }

        // Strongly typed window accessor
        public new AssistiveView Window
        {
            get { return (AssistiveView)base.Window; }
        }

        [Action("btnOnOpenSettings:")]
        private void btnOnOpenSettings(NSObject sender)
        {
            try
            {
                // For example, a major version of 13 takes the URL path and 12 takes the
                // AppleScript path.
                if (Environment.OSVersion.Version.Major >= 13)
                {
                    NSWorkspace.SharedWorkspace.OpenUrl(
                        NSUrl.FromString(
                            "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility"));
                }
                else
                {
                    RunScript(_openPrivacyScript);
                }

                // This runs only if opening the settings did not throw. On an exception, the error
                // is logged and the window stays open.
                CloseWindow();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        [Action("btnOnSkip:")]
        private void btnOnSkip(NSObject sender)
        {
            CloseWindow();
        }

        private void CloseWindow()
        {
            if (cbDontShowAgain.State == NSCellStateValue.On)
            {
#pragma warning disable CS4014
                UpdateDontShowAgainWindowSetting()
                    .Forget();
#pragma warning restore CS4014
            }

            Window.Close();
        }

        private void RunScript(string scriptText)
        {
            using (new NSAutoreleasePool())
            {
                using var script = new NSAppleScript(scriptText);
                // Script failures come back through this dictionary instead of an exception. A
                // non-empty dictionary is logged together with the script text.
                NSDictionary errorDictionary = null;

                try
                {
                    //executing script
                    using var output = script.ExecuteAndReturnError(out errorDictionary);

                    if (errorDictionary != null)
                    {
                        if (errorDictionary.Count > 0)
                        {
                            ApplicationLog.WriteError("Error in script: " + scriptText);
                        }
                    }
                }
                finally
                {
                    // The dictionary is disposed even if the execution throws.
                    errorDictionary?.Dispose();
                }
            }
        }

        private async Task UpdateDontShowAgainWindowSetting()
        {
            _globalAppSettings.GetSnapshot();
            // The checkbox state is read before the first await. After an await with
            // ConfigureAwait(false), the code may continue off the main thread.
            var dontShowAgain = cbDontShowAgain.State == NSCellStateValue.On;

            // The updater is disposed after the commit completes.
            using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.Update("tracking.dontShowAccessibilityView", dontShowAgain, UpdateOptions.Overwrite);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        private void ReleaseDesignerOutlets()
        {
            if (cbDontShowAgain != null)
            {
                cbDontShowAgain.Dispose();
                cbDontShowAgain = null;
            }
        }
    }
}
