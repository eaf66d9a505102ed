/*
 * Reads battery levels that Windows reports for Bluetooth devices and matches them to audio
 * endpoints by name.
 */
using Windows.Devices.Enumeration;

namespace AudioRoller.Services;

public static class BluetoothBatteryService
{
    private const string BatteryKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
    private const string BluetoothClassFilter = "System.Devices.ClassGuid:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";

    public static Dictionary<string, int> ReadAll()
    {
        var batteries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Blocks the calling thread until the device query completes.
        var devices = DeviceInformation.FindAllAsync(BluetoothClassFilter, [BatteryKey], DeviceInformationKind.Device)
            .AsTask().GetAwaiter().GetResult();
        foreach (var device in devices)
        {
            // Keyed by device name case-insensitively, so a later device with the same name
            // overwrites an earlier one.
            if (!string.IsNullOrWhiteSpace(device.Name) &&
                device.Properties.TryGetValue(BatteryKey, out var value) && value is IConvertible)
                batteries[device.Name] = Convert.ToInt32(value);
        }
        return batteries;
    }

    public static int? Match(Dictionary<string, int> batteries, string endpointName)
    {
        // The longest device name contained in the endpoint name wins: with "Buds" at 80 and "Buds
        // Pro" at 60, "Headset (Buds Pro)" gets 60; a default pair has a null key and means no
        // match.
        var match = batteries
            .Where(pair => pair.Key.Length > 0 && endpointName.Contains(pair.Key, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(pair => pair.Key.Length)
            .FirstOrDefault();
        return match.Key == null ? null : match.Value;
    }
}
