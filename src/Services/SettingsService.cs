/*
 * Loads the app settings once, at construction, from settings.json under the local application
 * data folder and keeps them as Current. It falls back to defaults when the file is missing or
 * cannot be read. Save normalizes the given settings, writes the file, replaces Current and then
 * raises SettingsChanged. While loading, two appearance keys are stripped from the file on disk,
 * so a file that still holds them is rewritten once without them.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AudioRoller.Models;

namespace AudioRoller.Services;

public sealed class SettingsService
{
    /// <summary>
    /// Output is indented for the file on disk, and case-insensitive names let keys that differ
    /// only in letter case still bind when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _settingsPath;

    public SettingsService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AudioRoller");

        // The folder must exist before Save or the key cleanup can write the file into it.
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "settings.json");
        Current = Load();
    }

    public event EventHandler? SettingsChanged;

    public AppSettings Current { get; private set; }

    public string SettingsPath => _settingsPath;

    public void Save(AppSettings settings)
    {
        settings.Normalize();
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // If this write throws, Current stays unchanged and no event is raised.
        File.WriteAllText(_settingsPath, json);
        Current = settings.Clone();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            settings.Normalize();
            try
            {
                RemoveObsoleteAppearanceSettings(json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Write("Obsolete settings keys could not be removed.", ex);
            }
            return settings;
        }
        catch
        {
            // Any other failure, such as malformed JSON, yields default settings so the
            // constructor does not throw.
            return new AppSettings();
        }
    }

    private void RemoveObsoleteAppearanceSettings(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject root)
        {
            return;
        }

        // Keys match regardless of case, and ToArray collects them first so the object is not
        // changed while it is being enumerated.
        var obsoleteAppearanceKeys = root
            .Select(item => item.Key)
            .Where(key => key.Equals("UseLiquidGlass", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("LiquidGlassIntensity", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (obsoleteAppearanceKeys.Length == 0)
        {
            return;
        }

        foreach (var key in obsoleteAppearanceKeys)
        {
            root.Remove(key);
        }

        // This is reached only when at least one key was removed, so a file without those keys is
        // never rewritten.
        File.WriteAllText(_settingsPath, root.ToJsonString(JsonOptions));
    }
}
