/*
 * Native-layout structs for a property key and a 24-byte variant whose string payload can be read.
 */
using System.Runtime.InteropServices;

namespace AudioRoller.Interop;

[StructLayout(LayoutKind.Sequential)] internal struct PropertyKey(Guid formatId, uint propertyId) { public Guid fmtid = formatId; public uint pid = propertyId; }
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PropVariant
{
    [FieldOffset(0)] public ushort vt;
    [FieldOffset(8)] public nint pointerValue;
    /// <summary>
    /// Only type tag 31 (VT_LPWSTR) with a non-zero pointer yields text; anything else gives null.
    /// </summary>
    public string? GetString() => vt == 31 && pointerValue != 0 ? Marshal.PtrToStringUni(pointerValue) : null;
    public void Clear() => NativeMethods.PropVariantClear(ref this);
}
