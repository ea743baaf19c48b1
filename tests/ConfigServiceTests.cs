/*
 * Checks that settings survive a save and load, that a missing or broken file gives the defaults,
 * and how a code is put into a player URL and taken back out of it.
 */
using System.IO;
using Xunit;

namespace CloudMonitor.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void SavedConfigLoadsAgainAndAMissingOrBrokenFileGivesTheDefaults()
    {
        // The new folder holds no config file yet, so Load gives the empty default code.
        string folder = TestServer.UseNewConfigFolder();
        Assert.Equal("", ConfigService.Load().MonitorCode);

        ConfigService.Save(new AppConfig { MonitorCode = "HALL", ScreenIndex = 2, AllowEscExit = false });
        AppConfig loaded = ConfigService.Load();
        Assert.Equal("HALL", loaded.MonitorCode);
        Assert.Equal(2, loaded.ScreenIndex);
        Assert.False(loaded.AllowEscExit);

        File.WriteAllText(Path.Combine(folder, "CloudMonitor", "config.json"), "{ not json");
        Assert.Equal("", ConfigService.Load().MonitorCode);
    }

    [Fact]
    public void OnlyTheCodeIsKeptFromAPastedPlayerUrl()
    {
        TestServer.UseNewConfigFolder();
        ConfigService.Save(new AppConfig { ServerUrl = "http://127.0.0.1:1" });

        Assert.Equal("http://127.0.0.1:1/player/SALA%201", ConfigService.BuildStartUrl("SALA 1"));
        // The surrounding spaces and the trailing slash are dropped, and "SALA%201" is unescaped
        // back to "SALA 1".
        Assert.Equal("SALA 1", ConfigService.CleanMonitorCode(" " + ConfigService.BuildStartUrl("SALA 1") + "/ "));
        Assert.Equal("HALL", ConfigService.CleanMonitorCode("  HALL "));
    }
}
