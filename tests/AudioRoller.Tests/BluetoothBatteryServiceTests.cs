using AudioRoller.Services;

namespace AudioRoller.Tests;

public sealed class BluetoothBatteryServiceTests
{
    private static readonly Dictionary<string, int> Batteries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WH-1000XM4"] = 80,
        ["Buds"] = 40,
        ["Buds Pro"] = 15
    };

    [Theory]
    [InlineData("Headphones (WH-1000XM4)", 80)]
    [InlineData("Headset (wh-1000xm4 Hands-Free)", 80)]
    [InlineData("Headphones (Buds Pro)", 15)]
    [InlineData("Speakers (Realtek(R) Audio)", null)]
    public void MatchFindsTheLongestDeviceNameInTheEndpointName(string endpoint, int? expected)
    {
        Assert.Equal(expected, BluetoothBatteryService.Match(Batteries, endpoint));
    }
}
