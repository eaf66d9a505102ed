using AudioRoller.Models;
using AudioRoller.Services;

// XDG_DATA_HOME, where LocalApplicationData points on Linux, is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioRoller.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("audio-roller-").FullName;

    public SettingsServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, true);
    }

    private string SettingsPath => Path.Combine(_dataHome, "AudioRoller", "settings.json");

    [Fact]
    public void SavedSettingsAreNormalizedAnnouncedAndReloaded()
    {
        var service = new SettingsService();
        Assert.Equal(SettingsPath, service.SettingsPath);
        var changed = 0;
        service.SettingsChanged += (_, _) => changed++;
        var settings = service.Current.Clone();
        settings.Placement = "TopCenter";
        settings.RollerWidth = 90;
        settings.OutputDeviceOrder = ["speakers", "hdmi"];
        service.Save(settings);

        var reloaded = new SettingsService().Current;
        Assert.Equal(1, changed);
        Assert.Equal(("TopCenter", 160d), (reloaded.Placement, reloaded.RollerWidth));
        Assert.Equal(["speakers", "hdmi"], reloaded.OutputDeviceOrder);
    }

    [Fact]
    public void LoadingRemovesObsoleteKeysFromTheFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, """{ "Design": "Pill", "UseLiquidGlass": true, "liquidGlassIntensity": 0.5 }""");

        Assert.Equal("Pill", new SettingsService().Current.Design);
        var json = File.ReadAllText(SettingsPath);
        Assert.Contains("Pill", json);
        Assert.DoesNotContain("LiquidGlass", json, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void AnUnreadableFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, "{ not json");

        var settings = new SettingsService().Current;
        Assert.Equal(new AppSettings().Design, settings.Design);
        Assert.True(settings.ShowTaskbarRoller);
    }
}
