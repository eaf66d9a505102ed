using AudioRoller.Models;

namespace AudioRoller.Tests;

public sealed class AppSettingsTests
{
    [Fact]
    public void NormalizeResetsUnknownChoicesToTheirDefaults()
    {
        var settings = new AppSettings
        {
            Design = "Neon Arcade", MiniPlayerMode = "Floating", FullscreenRevealCorner = "Center", FullscreenRevealSeconds = 5,
            TaskbarWheelVolumeStep = 3, MeterClickPresetCount = 4, VolumeMeterStyle = "Dots", Placement = "Nowhere"
        };
        settings.Normalize();
        Assert.Equal(("Clean", "AutoHide", "RightCenter", 0.8), (settings.Design, settings.MiniPlayerMode, settings.FullscreenRevealCorner, settings.FullscreenRevealSeconds));
        Assert.Equal((2, 3, "Fill", "TaskbarAuto"), (settings.TaskbarWheelVolumeStep, settings.MeterClickPresetCount, settings.VolumeMeterStyle, settings.Placement));
    }

    [Fact]
    public void NormalizeClampsNumbersAndDropsInvalidColours()
    {
        var settings = new AppSettings
        {
            RollerWidth = 1000, RollerOpacity = double.NaN, OutlineOpacity = -1,
            BackgroundColor = "#12345G", AccentColor = "#A1b2C3", VolumeColor = "red"
        };
        settings.Normalize();
        Assert.Equal((320d, 0.96, 0d), (settings.RollerWidth, settings.RollerOpacity, settings.OutlineOpacity));
        Assert.Equal(("", "#A1b2C3", ""), (settings.BackgroundColor, settings.AccentColor, settings.VolumeColor));
    }

    [Fact]
    public void NormalizeCleansPerDeviceLabelsBadgesAndIcons()
    {
        var icon = Path.Combine(Path.GetTempPath(), "icon.png");
        var settings = new AppSettings
        {
            ExcludedDeviceIds = ["a", "A", " ", "b"],
            OutputDeviceOrder = ["x", "X", ""],
            OutputDeviceLabels = new() { ["a"] = " tv-room 2 ", ["b"] = "  " },
            MicrophoneShortNames = new() { ["m"] = "  Studio microphone one  " },
            OutputDeviceBadges = new() { ["a"] = "hdmi", ["b"] = "Auto", ["c"] = "Unknown" },
            OutputCustomIconPaths = new() { ["a"] = icon, ["b"] = "relative.png", ["c"] = Path.ChangeExtension(icon, ".gif") }
        };
        settings.Normalize();
        Assert.Equal(["a", "b"], settings.ExcludedDeviceIds);
        Assert.Equal(["x"], settings.OutputDeviceOrder);
        Assert.Equal(new Dictionary<string, string> { ["a"] = "TVROO" }, settings.OutputDeviceLabels);
        Assert.Equal("Studio micro", settings.MicrophoneShortNames["m"]);
        Assert.Equal(new Dictionary<string, string> { ["a"] = "HDMI" }, settings.OutputDeviceBadges);
        Assert.Equal(new Dictionary<string, string> { ["a"] = icon }, settings.OutputCustomIconPaths);
    }

    [Theory]
    [InlineData("Ctrl+Alt+F11", "Ctrl+Alt+F12", "Ctrl+Shift+Alt+Left", "Ctrl+Shift+Alt+Right")]
    [InlineData("Ctrl+Alt+F11", "Ctrl+Alt+F10", "Ctrl+Alt+F11", "Ctrl+Alt+F10")]
    [InlineData("Q", "Ctrl+Nope", "Ctrl+Shift+Alt+Left", "Ctrl+Shift+Alt+Right")]
    public void NormalizeMigratesTheOldHotkeyPairAndResetsInvalidBindings(string previous, string next, string expectedPrevious, string expectedNext)
    {
        var settings = new AppSettings { PreviousOutputHotkey = previous, NextOutputHotkey = next };
        settings.Normalize();
        Assert.Equal((expectedPrevious, expectedNext), (settings.PreviousOutputHotkey, settings.NextOutputHotkey));
    }

    [Fact]
    public void NormalizeKeepsTheTrayIconWhenTheRollerIsHidden()
    {
        var settings = new AppSettings { ShowTaskbarRoller = false, ShowTrayIcon = false };
        settings.Normalize();
        Assert.True(settings.ShowTrayIcon);
    }

    [Theory]
    [InlineData("a,b,c", "c,a", "c,b,a")]
    [InlineData("a,b,c", "b,d", "a,b,c,d")]
    [InlineData("", "b,a", "b,a")]
    [InlineData("a,B,c", "c,b,a", "c,b,a")]
    public void MergeDeviceOrderRefillsVisibleSlotsAndAppendsNewIds(string saved, string visible, string expected)
    {
        var merged = AppSettings.MergeDeviceOrder(Split(saved), Split(visible));
        Assert.Equal(Split(expected), merged, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void OrderDevicesPutsSavedIdsFirstAndKeepsTheRestInTheirOrder()
    {
        AudioDevice[] devices = [new("a", "A"), new("b", "B"), new("c", "C"), new("d", "D")];
        var ordered = AppSettings.OrderDevices(devices, ["C", "gone", "a"]);
        Assert.Equal(["c", "a", "b", "d"], ordered.Select(device => device.Id));
    }

    private static string[] Split(string ids) => ids.Split(',', StringSplitOptions.RemoveEmptyEntries);
}
