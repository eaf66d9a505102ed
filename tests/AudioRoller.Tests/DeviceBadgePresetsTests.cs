using AudioRoller.Models;

namespace AudioRoller.Tests;

public sealed class DeviceBadgePresetsTests
{
    [Theory]
    [InlineData("bluetooth", "Bluetooth")]
    [InlineData("NoSuchBadge", "Auto")]
    [InlineData(null, "Auto")]
    public void FindMatchesKeysIgnoringCaseAndFallsBackToAuto(string? key, string expected)
    {
        Assert.Equal(expected, DeviceBadgePresets.Find(key).Key);
    }

    [Theory]
    [InlineData("USB", "Speakers (Realtek(R) Audio)", "USB")]
    [InlineData(null, "Speakers (REALTEK(R) Audio)", "Realtek")]
    [InlineData(null, "Speakers (Generic)", "Auto")]
    public void ForOutputPrefersTheSavedPresetThenTheBrandInTheName(string? saved, string deviceName, string expected)
    {
        Assert.Equal(expected, DeviceBadgePresets.ForOutput(saved, deviceName).Key);
    }
}
