/*
 * A 24-byte native variant: Type, then either one 64-bit integer or an overlapping width and
 * height pair.
 */
using System.Runtime.InteropServices;

namespace Veltevik.Stream;

[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct AmfVariant
{
    [FieldOffset(0)] public int Type;
    [FieldOffset(8)] public long Int64;
    [FieldOffset(8)] public int Width;
    [FieldOffset(12)] public int Height;
}
