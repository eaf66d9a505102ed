/*
 * Immutable audio device record; its text form is the name.
 */
namespace AudioRoller.Models;

public sealed record AudioDevice(string Id, string Name, bool IsDefault = false, AudioDeviceKind Kind = AudioDeviceKind.Speaker)
{
    public override string ToString() => Name;
}
