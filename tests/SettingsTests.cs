/*
 * Tests the Mac settings. Each test points HOME at a new temporary folder and builds
 * GlobalAppSettings over the given sources with the Mac client defaults. It then checks values
 * through snapshots and counts how often a source notifies its subscribers.
 */
using System;
using System.IO;
using ManicTime.Mac.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Also used by the other test classes; the asserted data path is under the returned folder.
    /// </summary>
    public static string NewHome()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }

    private static GlobalAppSettings MacSettings(params IDynamicSettingsSource[] sources)
    {
        var settings = new GlobalAppSettings(sources);
        settings.SetMacClientDefaults();
        return settings;
    }

    [Fact]
    public void Mac_defaults_follow_the_client_defaults()
    {
        var home = NewHome();
        var snapshot = MacSettings().GetSnapshot();
        Assert.Equal(5000, snapshot.GetValue<int>("tracking.screenshots.delayCaptureAfterFocus"));
        Assert.False(snapshot.GetValue("tracking.dontShowAccessibilityView", true));
        Assert.StartsWith(home, snapshot.GetValue<string>("paths.dataDir"));
    }

    [Fact]
    public void Read_only_file_overrides_defaults_and_tells_only_of_changes()
    {
        NewHome();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "{'features':{'screenshots':false}}");
        var source = new ReadOnlyFileSettingsSource(file);
        var settings = MacSettings(source);
        var told = 0;
        source.Subscribe(_ => told++);
        source.Refresh();
        // A refresh that finds the file unchanged notifies nobody, so told stays 0.
        Assert.Equal(0, told);
        Assert.False(settings.GetSnapshot().GetValue<bool>("features.screenshots"));
        File.WriteAllText(file, "{'features':{'screenshots':true}}");
        source.Refresh();
        Assert.Equal(1, told);
        Assert.True(settings.GetSnapshot().GetValue<bool>("features.screenshots"));
        // A missing file reads as an empty object rather than failing.
        Assert.Equal("{}", new ReadOnlyFileSettingsSource(file + ".missing").Settings.GlobalSingle().ToString());
    }

    [Fact]
    public void Runtime_update_tells_subscribers_and_shows_in_the_snapshot()
    {
        NewHome();
        var source = new RuntimeSettingsSource(new DynamicSettings());
        var settings = MacSettings(source);
        var told = 0;
        source.Subscribe(_ => told++);
        source.Update("plugins.cacheEnabled", true);
        // One update notifies exactly once and shows in the next snapshot.
        Assert.Equal(1, told);
        Assert.True(settings.GetSnapshot().GetValue<bool>("plugins.cacheEnabled"));
    }
}
