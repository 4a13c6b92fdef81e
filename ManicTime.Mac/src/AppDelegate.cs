/*
 * On launch, builds the layered settings, then either shows the assistive view first or goes
 * straight to the setup wizard with its cloud sign-in step. The settings come first because the
 * wizard's services and the assistive view are all built from the same GlobalAppSettings instance.
 */
using System.IO;
using AppKit;
using Foundation;
using ManicTime.Client.Licensing.Cloud;
using ManicTime.Client.Tracker.ConfigurationWizard.Configuration;
using ManicTime.Mac.AppSettings;
using ManicTime.Mac.AssistiveView;
using ManicTime.Mac.ConfigurationWizard;
using ManicTime.Mac.ConfigurationWizard.CloudCredentialsView;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Mac
{
    public class AppDelegate : NSApplicationDelegate
    {
        public override void DidFinishLaunching(NSNotification notification)
        {
            var settings = CreateSettings();
            // A missing key reads as false, so the assistive view is shown unless the defaults or
            // a later layer set this to true.
            if (settings.GetSnapshot().GetValue<bool>("tracking.dontShowAccessibilityView"))
            {
                ShowSetupWizard(settings);
                return;
            }
            var assistiveView = new AssistiveViewController(settings);
            // The wizard opens only once the assistive view's window closes.
            assistiveView.Window.WillClose += (s, e) => ShowSetupWizard(settings);
            assistiveView.ShowWindow(this);
        }

        // The defaults, what the user saved, the read-only settings file in the data folder, and the runtime settings.
        public static GlobalAppSettings CreateSettings()
        {
            // A throwaway instance used only to compute the Mac defaults; its Defaults are copied
            // to the real instance below.
            var defaults = new GlobalAppSettings();
            defaults.SetMacClientDefaults();
            // Must be present after the Mac defaults are set, or Path.Combine throws.
            var dataDir = defaults.Defaults.GetValue<string>("paths.dataDir");
            // Sources merge in this order, so runtime values override the read-only file.
            return new GlobalAppSettings(
                new ReadOnlyFileSettingsSource(Path.Combine(dataDir, "ReadOnlySettings.json")),
                new RuntimeSettingsSource(new DynamicSettings())) { Defaults = defaults.Defaults };
        }

        public static CloudCredentialsViewController ShowSetupWizard(GlobalAppSettings settings)
        {
            // One license service is shared by the configuration service and the step, so the
            // login hint comes from the same saved license that confirming writes.
            var licenses = new CloudLicenseService(settings);
            var step = new CloudCredentialsViewController(new ConfigurationService(licenses), licenses, new CloudClient(settings));
            // Not awaited; a fault while showing the window is only logged.
            new ConfigurationWizardWindow().ShowAsync(step).Forget();
            return step;
        }
    }
}
