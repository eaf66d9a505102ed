/*
 * Kinds of audio endpoint, which KindOf picks from an endpoint's bus and form-factor properties.
 */
namespace AudioRoller.Models;

public enum AudioDeviceKind
{
    Speaker,
    Headphones,
    Bluetooth,
    Display
}
