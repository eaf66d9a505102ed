/*
 * Turns launch at sign-in on or off through a value named AudioRoller in the current user's Run
 * registry key, which points at the running executable with a --startup argument.
 */
using Microsoft.Win32;

namespace AudioRoller.Services;

public sealed class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "AudioRoller";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        var value = key?.GetValue(ValueName) as string;
        // Startup counts as enabled only when the value exists as a non-blank string.
        return value is not null && !string.IsNullOrWhiteSpace(value);
    }

    public void SetEnabled(bool enabled)
    {
        // Both branches need write access, and the key is created if it is missing.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, true);

        if (!enabled)
        {
            // Passing false avoids an error when the value is already absent.
            key.DeleteValue(ValueName, false);
            return;
        }

        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            throw new InvalidOperationException("Could not determine the Audio Roller executable path.");
        }

        // The quotes keep a path that contains spaces as a single argument.
        key.SetValue(ValueName, $"\"{processPath}\" --startup", RegistryValueKind.String);
    }

    public void Synchronize(bool shouldBeEnabled)
    {
        // Enabling always rewrites the value, which refreshes the path. Disabling touches the
        // registry only when a value exists, so no key is created just to delete nothing.
        if (shouldBeEnabled)
        {
            SetEnabled(true);
        }
        else if (IsEnabled())
        {
            SetEnabled(false);
        }
    }
}
