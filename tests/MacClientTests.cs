using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AppKit;
using Foundation;
using ManicTime.Client.Licensing.Cloud;
using ManicTime.Mac;
using ManicTime.Mac.AssistiveView;
using ManicTime.Mac.ConfigurationWizard.CloudCredentialsView;
using WebKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MacClientTests
{
    private readonly StringWriter _screen = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with an empty screen.
    /// </summary>
    public MacClientTests() => Console.SetOut(_screen);

    private string Screen { get { lock (Console.Out) return _screen.ToString(); } }

    private void Until(Func<string, bool> shown)
    {
        // Polls up to 300 times at 50 ms, about 15 seconds, then asserts with the whole screen as
        // the failure message.
        for (var i = 0; i < 300 && !shown(Screen); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(shown(Screen), Screen);
    }

    private static void SignInAt(string home, int port)
    {
        var dataDir = Directory.CreateDirectory(Path.Combine(home, "Library/Application Support/ManicTime")).FullName;
        // Writes the cloud authority and client id into ReadOnlySettings.json in the data folder
        // under HOME.
        File.WriteAllText(Path.Combine(dataDir, "ReadOnlySettings.json"), $"{{'cloud':{{'authority':'http://localhost:{port}','clientId':'mac'}}}}");
    }

    private static bool DontShowAccessibilityView() =>
        AppDelegate.CreateSettings().GetSnapshot().GetValue<bool>("tracking.dontShowAccessibilityView");

    [Fact]
    public void Accessibility_prompt_saves_dont_show_again_only_when_checked()
    {
        SettingsTests.NewHome();
        new AssistiveViewController(AppDelegate.CreateSettings()).ShowWindow(null);
        // Skipping without ticking the check box must leave the setting false.
        NSApplication.Perform("click btnOnSkip:");
        Assert.False(DontShowAccessibilityView());
        var settings = AppDelegate.CreateSettings();
        var busy = settings.GetUpdaterAsync().Result; // the setting is saved after the window closed
        new AssistiveViewController(settings).ShowWindow(null);
        NSApplication.Perform("check cbDontShowAgain");
        NSApplication.Perform("click btnOnSkip:");
        // Releasing the updater lets the pending save go ahead, so the test polls for the value
        // rather than reading it once.
        busy.Dispose();
        Until(_ => DontShowAccessibilityView());
    }

    [Fact]
    public void Cloud_step_stores_the_user_and_hints_it_at_the_next_sign_in()
    {
        _ = SignIn.Program.Main(["5301", "alice"]);
        _ = SignIn.Program.Main(["5302"]);
        var home = SettingsTests.NewHome();
        SignInAt(home, 5301);
        AppDelegate.ShowSetupWizard(AppDelegate.CreateSettings());
        Until(screen => screen.Contains("Signed in as alice"));
        Assert.Equal("alice", new CloudLicenseService(AppDelegate.CreateSettings()).GetLicense().Email);
        SignInAt(home, 5302);
        AppDelegate.ShowSetupWizard(AppDelegate.CreateSettings());
        Until(screen => Regex.Matches(screen, "Signed in as alice").Count == 2);
    }

    [Fact]
    public void Failed_sign_in_alerts_and_cancels_the_wizard_and_blank_links_open_outside()
    {
        SignInAt(SettingsTests.NewHome(), 5309);
        var step = AppDelegate.ShowSetupWizard(AppDelegate.CreateSettings());
        Until(screen => screen.Contains("alert Connection failed"));
        var webView = (WKWebView)typeof(CloudCredentialsViewController)
            .GetProperty("cloudWebView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(step);
        // Calls the UI delegate the way WebKit would for a link that asks for a new window.
        webView.UIDelegate.CreateWebView(webView, new(), new() { Request = new(new("https://example.org/help")) }, new());
        Assert.Contains("open https://example.org/help", Screen);
        Assert.Contains("ConfigurationWizardWindow miniaturized", Screen);
        NSApplication.Perform("click Cancel");
        Until(screen => screen.Contains("ConfigurationWizardWindow closed"));
    }
}
