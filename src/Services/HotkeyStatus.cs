/*
 * Holds the latest list of failed hotkey entries, copied on Set, and raises Changed with a null
 * sender.
 */
namespace AudioRoller.Services;

public static class HotkeyStatus
{
    public static IReadOnlyList<string> Failed { get; private set; } = [];

    public static event EventHandler? Changed;

    public static void Set(IReadOnlyList<string> failed)
    {
        Failed = failed.ToArray();
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
