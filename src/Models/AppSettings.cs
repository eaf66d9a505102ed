/*
 * Holds the application's preferences as mutable properties with defaults, and repairs values that
 * arrive out of range or malformed. Normalize coerces each string option to its allowed set,
 * clamps numbers, and rebuilds the device id lists and per-device dictionaries without blank or
 * case-duplicate ids. Clone gives a copy whose arrays and dictionaries are new instances, so
 * editing the copy leaves the original's collections untouched. The static helpers
 * MergeDeviceOrder and OrderDevices keep a saved device order in step with the devices currently
 * shown, comparing ids ordinally and ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AudioRoller.Models;

public sealed class AppSettings
{
    public bool StartWithWindows { get; set; }
    public bool ShowTaskbarRoller { get; set; } = true;
    public bool ShowTrayIcon { get; set; } = true;
    public bool DeviceButtonsMode { get; set; } = true;
    public bool ShowArrows { get; set; } = true;
    public bool ShowNeighborDevices { get; set; } = true;
    public bool MouseWheelSwitching { get; set; } = true;
    public bool MiddleClickPreviousDevice { get; set; } = true;
    public bool WrapDeviceList { get; set; } = true;
    public bool SwitchCommunicationsDevice { get; set; }
    public bool AnimateDeviceChanges { get; set; } = true;
    public bool ReverseScrollDirection { get; set; }
    public bool ReverseTaskbarVolumeDirection { get; set; }
    public bool ShowMediaControlsOnHover { get; set; } = true;
    public string MiniPlayerMode { get; set; } = "AutoHide"; // AutoHide, MediaActive, Pinned
    public bool EnableGlobalHotkeys { get; set; }
    public bool HideOverFullscreenApps { get; set; } = true;
    public bool RevealInFullscreenFromCorner { get; set; } = true;
    public string FullscreenRevealCorner { get; set; } = "RightCenter";
    public double FullscreenRevealSeconds { get; set; } = 0.8;
    public bool TaskbarWheelVolume { get; set; } = true;
    public int TaskbarWheelVolumeStep { get; set; } = 2;
    public int MeterClickPresetCount { get; set; } = 3;
    public string VolumeMeterStyle { get; set; } = "Fill";
    public bool ShowWindowsVolumePopup { get; set; } = true;
    public string PreviousOutputHotkey { get; set; } = "Ctrl+Shift+Alt+Left";
    public string NextOutputHotkey { get; set; } = "Ctrl+Shift+Alt+Right";
    public double RollerOpacity { get; set; } = 0.96;
    public bool BlendWithTaskbar { get; set; }
    public bool ShowOutlineBorder { get; set; }
    public double OutlineOpacity { get; set; } = 1;
    public string Design { get; set; } = "Anvil Signature";
    public string BackgroundColor { get; set; } = "";
    public string AccentColor { get; set; } = "";
    public bool VolumeUsesAccent { get; set; } = true;
    public string VolumeColor { get; set; } = "";
    public string Placement { get; set; } = "TaskbarAuto";
    public string[] ExcludedDeviceIds { get; set; } = [];
    public string[] OutputDeviceOrder { get; set; } = [];
    /// <summary>
    /// Per-device dictionaries are keyed case-insensitively, so "ABC" and "abc" address the same
    /// device; Clone and Normalize rebuild them with the same comparer.
    /// </summary>
    public Dictionary<string, string> OutputDeviceLabels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> OutputDeviceBadges { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool ShowConnectionTypeAboveBadge { get; set; }
    public string[] OutputShowConnectionDeviceIds { get; set; } = [];
    public Dictionary<string, string> OutputCustomIconPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string[] ExcludedRecordingDeviceIds { get; set; } = [];
    public string[] MicrophoneDeviceOrder { get; set; } = [];
    public Dictionary<string, string> MicrophoneShortNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> MicrophoneBadges { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> MicrophoneCustomIconPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string[] RotationExcludedDeviceIds { get; set; } = [];
    public double RollerWidth { get; set; } = 214;

    /// <summary>
    /// MemberwiseClone alone would leave the copy sharing every array and dictionary with this
    /// instance, so each collection is copied again below; this expects non-null collections, as
    /// Normalize leaves them.
    /// </summary>
    public AppSettings Clone()
    {
        var clone = (AppSettings)MemberwiseClone();
        clone.ExcludedDeviceIds = (string[])ExcludedDeviceIds.Clone();
        clone.OutputDeviceOrder = (string[])OutputDeviceOrder.Clone();
        clone.OutputDeviceLabels = new Dictionary<string, string>(OutputDeviceLabels, StringComparer.OrdinalIgnoreCase);
        clone.OutputDeviceBadges = new Dictionary<string, string>(OutputDeviceBadges, StringComparer.OrdinalIgnoreCase);
        clone.OutputShowConnectionDeviceIds = (string[])OutputShowConnectionDeviceIds.Clone();
        clone.OutputCustomIconPaths = new Dictionary<string, string>(OutputCustomIconPaths, StringComparer.OrdinalIgnoreCase);
        clone.ExcludedRecordingDeviceIds = (string[])ExcludedRecordingDeviceIds.Clone();
        clone.MicrophoneDeviceOrder = (string[])MicrophoneDeviceOrder.Clone();
        clone.MicrophoneShortNames = new Dictionary<string, string>(MicrophoneShortNames, StringComparer.OrdinalIgnoreCase);
        clone.MicrophoneBadges = new Dictionary<string, string>(MicrophoneBadges, StringComparer.OrdinalIgnoreCase);
        clone.MicrophoneCustomIconPaths = new Dictionary<string, string>(MicrophoneCustomIconPaths, StringComparer.OrdinalIgnoreCase);
        clone.RotationExcludedDeviceIds = (string[])RotationExcludedDeviceIds.Clone();
        return clone;
    }

    public void Normalize()
    {
        Design = RollerAppearance.Normalize(Design);
        // Contains on a string array compares ordinally with case, so "pinned" is not accepted and
        // falls back to "AutoHide".
        if (!new[] { "AutoHide", "MediaActive", "Pinned" }.Contains(MiniPlayerMode)) MiniPlayerMode = "AutoHide";
        if (!new[] { "RightCenter", "LeftCenter", "TopLeft", "BottomLeft", "BottomRight" }
                .Contains(FullscreenRevealCorner)) FullscreenRevealCorner = "RightCenter";
        // Whatever value was loaded, normalizing always resets the reveal delay to 0.8 seconds.
        FullscreenRevealSeconds = 0.8;
        // A step outside 1, 2 or 5, such as 3, becomes 2.
        if (!new[] { 1, 2, 5 }.Contains(TaskbarWheelVolumeStep)) TaskbarWheelVolumeStep = 2;
        if (!new[] { 2, 3 }.Contains(MeterClickPresetCount)) MeterClickPresetCount = 3;
        // Any style other than the exact text "Line", including "line", becomes "Fill".
        if (VolumeMeterStyle != "Line") VolumeMeterStyle = "Fill";
        // Only '#' followed by exactly six hex digits survives, e.g. "#1A2b3C"; "#FFF", "1A2B3C"
        // and null are cleared to an empty string.
        if (!Regex.IsMatch(BackgroundColor ?? "", "^#[0-9a-fA-F]{6}$")) BackgroundColor = "";
        if (!Regex.IsMatch(AccentColor ?? "", "^#[0-9a-fA-F]{6}$")) AccentColor = "";
        if (!Regex.IsMatch(VolumeColor ?? "", "^#[0-9a-fA-F]{6}$")) VolumeColor = "";
        // Blank ids are dropped and ids differing only in case collapse to their first spelling.
        ExcludedDeviceIds = (ExcludedDeviceIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        OutputDeviceOrder = NormalizeOrder(OutputDeviceOrder);
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, label) in OutputDeviceLabels ?? [])
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label)) continue;
            // Keeps at most five letters or digits, upper-cased: " hdmi-2 out " becomes "HDMI2"; a
            // label with none, such as "--", is dropped on the next line.
            var trimmed = new string(label.Trim().Where(char.IsLetterOrDigit).Take(5).ToArray()).ToUpperInvariant();
            if (trimmed.Length > 0) labels[id] = trimmed;
        }
        OutputDeviceLabels = labels;
        var badges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, badge) in OutputDeviceBadges ?? [])
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            var preset = DeviceBadgePresets.Find(badge);
            // The stored value is the preset's key rather than the raw text, and entries whose
            // preset key is "Auto" are removed.
            if (preset.Key != "Auto") badges[id] = preset.Key;
        }
        OutputDeviceBadges = badges;
        OutputShowConnectionDeviceIds = (OutputShowConnectionDeviceIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        OutputCustomIconPaths = NormalizeIconPaths(OutputCustomIconPaths);
        ExcludedRecordingDeviceIds = (ExcludedRecordingDeviceIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        MicrophoneDeviceOrder = NormalizeOrder(MicrophoneDeviceOrder);
        var micNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, name) in MicrophoneShortNames ?? [])
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) continue;
            // Control characters are removed, the first 12 characters kept, then trimmed again, so
            // "Headset Mic 2" cuts to "Headset Mic " and ends as "Headset Mic".
            var trimmed = new string(name.Trim().Where(ch => !char.IsControl(ch)).Take(12).ToArray()).Trim();
            if (trimmed.Length > 0) micNames[id] = trimmed;
        }
        MicrophoneShortNames = micNames;
        var micBadges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, badge) in MicrophoneBadges ?? [])
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            var preset = DeviceBadgePresets.Find(badge);
            if (preset.Key != "Auto") micBadges[id] = preset.Key;
        }
        MicrophoneBadges = micBadges;
        MicrophoneCustomIconPaths = NormalizeIconPaths(MicrophoneCustomIconPaths);
        RotationExcludedDeviceIds = (RotationExcludedDeviceIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (!new[] { "AboveTray", "Taskbar", "TaskbarLeft", "TaskbarAuto", "TopLeft", "TopCenter", "TopRight", "BottomLeft", "BottomCenter", "BottomRight" }
                .Contains(Placement)) Placement = "TaskbarAuto";
        // Non-finite widths (NaN, infinity) reset to 214; finite ones are clamped, so 400 becomes
        // 320 and 100 becomes 160.
        RollerWidth = double.IsFinite(RollerWidth) ? Math.Clamp(RollerWidth, 160, 320) : 214;
        RollerOpacity = double.IsFinite(RollerOpacity) ? Math.Clamp(RollerOpacity, 0.25, 1) : 0.96;
        OutlineOpacity = double.IsFinite(OutlineOpacity) ? Math.Clamp(OutlineOpacity, 0, 1) : 1;
        // Only the exact pair Ctrl+Alt+F11 with Ctrl+Alt+F12 is swapped for the arrow-key
        // defaults; either key on its own is kept when it parses.
        if (PreviousOutputHotkey == "Ctrl+Alt+F11" && NextOutputHotkey == "Ctrl+Alt+F12")
        { PreviousOutputHotkey = "Ctrl+Shift+Alt+Left"; NextOutputHotkey = "Ctrl+Shift+Alt+Right"; }
        // Each hotkey that HotkeyBinding.TryParse rejects falls back to its own default,
        // independently of the other.
        if (!HotkeyBinding.TryParse(PreviousOutputHotkey, out _, out _)) PreviousOutputHotkey = "Ctrl+Shift+Alt+Left";
        if (!HotkeyBinding.TryParse(NextOutputHotkey, out _, out _)) NextOutputHotkey = "Ctrl+Shift+Alt+Right";
        // At least one of the taskbar roller and the tray icon always stays on.
        if (!ShowTaskbarRoller && !ShowTrayIcon) ShowTrayIcon = true;
    }

    /// <summary>
    /// Same cleanup as the id lists: blanks removed, case-duplicates reduced to the first
    /// occurrence, original order kept.
    /// </summary>
    private static string[] NormalizeOrder(string[]? ids) =>
        (ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    // Saved ids that are not visible keep their slots; the slots of visible
    // saved ids are refilled in visible order; new ids are appended.
    public static string[] MergeDeviceOrder(
        IReadOnlyList<string> saved, IReadOnlyList<string> visible)
    {
        // Both inputs are deduplicated case-insensitively before merging, so the queue holds
        // exactly as many ids as there are saved ids found in the visible set and Dequeue below
        // never runs empty. Example: saved [A,B,C,D], visible [C,E,A] gives queue [C,A]; A takes
        // C, B stays, C takes A, D stays, then E is appended: [C,B,A,D,E].
        var visibleIds = visible.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var savedIds = saved.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var visibleSet = new HashSet<string>(visibleIds, StringComparer.OrdinalIgnoreCase);
        var savedSet = new HashSet<string>(savedIds, StringComparer.OrdinalIgnoreCase);
        var reordered = new Queue<string>(visibleIds.Where(savedSet.Contains));
        // Refilled slots take the visible list's spelling of each id, while hidden ids keep the
        // saved spelling.
        var merged = savedIds.Select(id => visibleSet.Contains(id) ? reordered.Dequeue() : id).ToList();
        merged.AddRange(visibleIds.Where(id => !savedSet.Contains(id)));
        return merged.ToArray();
    }

    /// <summary>
    /// Sorts devices by the first index of their id in ids, ignoring case; ids repeated in the list
    /// use their earliest position.
    /// </summary>
    public static AudioDevice[] OrderDevices(IEnumerable<AudioDevice> devices, IReadOnlyList<string> ids)
    {
        var positions = ids.Select((id, index) => (id, index))
            .GroupBy(item => item.id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().index, StringComparer.OrdinalIgnoreCase);
        // Devices missing from ids get int.MaxValue and go last, in their incoming order via the
        // index tie-break: ids [B,A] with devices [A,C,B] give [B,A,C].
        return devices.Select((device, index) => (device, index))
            .OrderBy(item => positions.GetValueOrDefault(item.device.Id, int.MaxValue))
            .ThenBy(item => item.index)
            .Select(item => item.device)
            .ToArray();
    }

    /// <summary>
    /// Keeps only entries with a non-blank id and a fully qualified path ending in .png, .jpg or
    /// .jpeg (any case); relative paths are dropped, and whether the file exists is not checked.
    /// </summary>
    private static Dictionary<string, string> NormalizeIconPaths(Dictionary<string, string>? paths)
    {
        var allowed = new[] { ".png", ".jpg", ".jpeg" };
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, path) in paths ?? [])
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(path)) continue;
            if (!Path.IsPathFullyQualified(path)) continue;
            if (!allowed.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) continue;
            result[id] = path;
        }
        return result;
    }
}
