using System.Runtime.InteropServices;
using InstrumentStudio.Core.PanelStream;

namespace Veltevik.Stream;

public sealed partial class OpenH264Encoder
{
    public unsafe bool TryEncode(ReadOnlySpan<byte> nv12, int width, int height, out EncodedAccessUnit? unit, out string? error)
    {
        unit = null; error = null;
        if (nv12.Length < StreamFormats.Nv12Length(width, height)) { error = "The frame is smaller than " + width + "x" + height + " NV12."; return false; }
        lock (_gate)
        {
            if (_disposed) { error = "The encoder is closed."; return false; }
            var err = new byte[512];
            int rc;
            nint nal; int nalLen, keyframe;
            fixed (byte* frame = nv12)
                rc = Native.veltevik_h264_encode(_handle, frame, nv12.Length, Interlocked.Exchange(ref _force, 0), out nal, out nalLen, out keyframe, err, err.Length);
            if (rc != 0) { error = "OpenH264 could not encode the frame: " + Native.Text(err); return false; }
            if (nal == 0) return true;
            try
            {
                var annexB = new byte[nalLen];
                Marshal.Copy(nal, annexB, 0, nalLen);
                unit = new EncodedAccessUnit(annexB, keyframe != 0);
            }
            finally { Native.veltevik_h264_free(nal); }
            return true;
        }
    }
}
