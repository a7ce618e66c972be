/*
 * Packs a JPEG patch and its target rectangle into one byte frame and reads such frames back.
 * Build writes the ASCII header "FRM x y w h length crc" and a newline, then the raw JPEG bytes.
 * TryParse reverses this and rejects any frame whose field count, length or CRC-32 does not match.
 * WireSeconds estimates serial transfer time.
 */
namespace InstrumentStudio.Core;

public readonly record struct PatchRect(int X, int Y, int W, int H)
{
    public int Area=>W*H;
    public int Right=>X+W;
    public int Bottom=>Y+H;
}

/// <summary>Framed JPEG patch for the 320x240 display. A CRC guards every frame before the firmware decodes it.</summary>
public static class CydFrame
{
    public const int Width=320,Height=240,MaxPayload=49152;
    static readonly uint[] Table=MakeTable();
    /// <summary>
    /// Table-driven CRC-32 with the reflected polynomial 0xEDB88320; each entry is the byte's
    /// remainder after eight shift steps.
    /// </summary>
    static uint[] MakeTable(){var t=new uint[256];for(uint i=0;i<256;i++){var c=i;for(int j=0;j<8;j++)c=(c&1)==1?0xEDB88320u^(c>>1):c>>1;t[i]=c;}return t;}
    /// <summary>
    /// Starting at all ones and inverting at the end gives standard CRC-32, so "123456789" yields
    /// cbf43926.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> data){uint c=0xFFFFFFFF;foreach(byte b in data)c=Table[(int)((c^b)&255)]^(c>>8);return~c;}
    public static string Header(PatchRect r,int length,uint crc)=>string.Create(System.Globalization.CultureInfo.InvariantCulture,$"FRM {r.X} {r.Y} {r.W} {r.H} {length} {crc:x8}\n");
    public static byte[] Build(PatchRect r,ReadOnlySpan<byte> jpeg)
    {
        if(jpeg.Length<=0||jpeg.Length>MaxPayload)throw new ArgumentOutOfRangeException(nameof(jpeg),$"JPEG patch must be 1..{MaxPayload} bytes");
        var h=System.Text.Encoding.ASCII.GetBytes(Header(r,jpeg.Length,Crc32(jpeg)));
        var frame=new byte[h.Length+jpeg.Length];h.CopyTo(frame,0);jpeg.CopyTo(frame.AsSpan(h.Length));return frame;
    }
    public static bool TryParse(ReadOnlySpan<byte> frame,out PatchRect rect,out byte[] payload)
    {
        rect=default;payload=[];
        // The header ends at the first newline and the rest is payload, so JPEG bytes may
        // themselves contain newlines.
        int nl=frame.IndexOf((byte)'\n');if(nl<0)return false;
        var parts=System.Text.Encoding.ASCII.GetString(frame[..nl]).Split(' ');
        if(parts.Length!=7||parts[0]!="FRM")return false;
        if(!int.TryParse(parts[1],out int x)||!int.TryParse(parts[2],out int y)||!int.TryParse(parts[3],out int w)||!int.TryParse(parts[4],out int h)||!int.TryParse(parts[5],out int n)||!uint.TryParse(parts[6],System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out uint crc))return false;
        // The length must equal the bytes after the header exactly, so truncated or padded frames
        // are rejected before the CRC check.
        var raw=frame[(nl+1)..];if(n<=0||raw.Length!=n||Crc32(raw)!=crc)return false;
        rect=new(x,y,w,h);payload=raw.ToArray();return true;
    }
    /// <summary>
    /// Counts ten bits per byte, as in 8N1 serial framing: 49152 bytes at 115200 baud take about
    /// 4.27 s. Clamping baud to 1 avoids division by zero.
    /// </summary>
    public static double WireSeconds(int bytes,int baud)=>bytes*10.0/Math.Max(1,baud);
}
