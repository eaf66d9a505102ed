/*
 * Imports PropVariantClear from ole32 to free what a PROPVARIANT holds and reset it.
 */
using System.Runtime.InteropServices;

namespace AudioRoller.Interop;

internal static class NativeMethods
{
    [DllImport("ole32.dll")]
    public static extern int PropVariantClear(ref PropVariant value);
}
