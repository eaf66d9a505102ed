/*
 * Maps a stored badge key or an output device's name to the badge shown for it. A badge is a glyph
 * code point when IsGlyph is set and short text otherwise, plus an optional logo slug. Find
 * resolves keys, and ForOutput adds name matching for the automatic choice.
 */
namespace AudioRoller.Models;

public sealed record DeviceBadgePreset(string Key, string Label, string Badge, bool IsGlyph, string? LogoSlug);

public static class DeviceBadgePresets
{
    public static readonly IReadOnlyList<DeviceBadgePreset> All =
    [
        new("Auto", "Automatic", "\uE767", true, null),
        new("Speaker", "Speaker", "\uE7F5", true, null),
        new("Headphones", "Headphones", "\uE7F6", true, null),
        new("Bluetooth", "Bluetooth", "\uE702", true, null),
        new("Display", "Display", "\uE7F4", true, null),
        new("HDMI", "HDMI", "HDMI", false, null),
        new("USB", "USB", "USB", false, null),
        new("AUX", "AUX", "AUX", false, null),
        new("Bose", "Bose", "BOSE", false, "bose"),
        new("Rode", "Rode", "RODE", false, "rode"),
        new("Behringer", "Behringer", "BEHR", false, "behringer"),
        new("Roland", "Roland", "ROL", false, "roland"),
        new("Yamaha", "Yamaha", "YAM", false, "yamaha"),
        new("Fifine", "Fifine", "FIF", false, "fifine"),
        new("Shure", "Shure", "SHURE", false, "shure"),
        new("Realtek", "Realtek", "RTK", false, "realtek")
    ];

    /// <summary>
    /// Keys match case-insensitively; a null or unknown key gives All[0], the automatic preset.
    /// </summary>
    public static DeviceBadgePreset Find(string? key) =>
        All.FirstOrDefault(preset => string.Equals(preset.Key, key, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    public static DeviceBadgePreset ForOutput(string? savedKey, string deviceName)
    {
        var saved = Find(savedKey);
        if (saved.Key != "Auto")
            return saved;
        // Only presets with a logo take part, first match in list order, so a name containing a
        // generic word such as USB stays automatic.
        return All.FirstOrDefault(preset => preset.LogoSlug != null &&
            deviceName.Contains(preset.Key, StringComparison.OrdinalIgnoreCase)) ?? All[0];
    }
}
