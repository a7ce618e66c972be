/*
 * Compares two frames of packed pixels tile by tile and returns rectangles covering the changed
 * tiles. Each tile row is scanned for runs of adjacent differing tiles. A run with the same column
 * range as a run in the row above extends that rectangle.
 */
namespace InstrumentStudio.Core;

public static class DirtyRects
{
    public static List<PatchRect> Diff(ReadOnlySpan<uint> prev,ReadOnlySpan<uint> cur,int width,int height,int tile=16,int maxRects=12)
    {
        if(cur.Length!=width*height)throw new ArgumentException("frame size does not match width x height",nameof(cur));
        // A previous frame of another size, such as an empty one, forces a full-frame patch.
        if(prev.Length!=cur.Length)return[new(0,0,width,height)];
        // Ceiling division: a width of 250 with 16-pixel tiles gives 16 columns, the last 10
        // pixels wide.
        int cols=(width+tile-1)/tile,rows=(height+tile-1)/tile;var output=new List<PatchRect>();
        // A span with the same columns as one in the row above extends that rect downward.
        var open=new Dictionary<(int L,int R),int>();
        for(int row=0;row<rows;row++)
        {
            // next holds only this row's runs, so a rectangle stops growing at the first row
            // without an identical run.
            int y=row*tile,y1=Math.Min(height,y+tile);var next=new Dictionary<(int,int),int>();int col=0;
            while(col<cols)
            {
                while(col<cols&&!TileDiffers(prev,cur,width,col*tile,Math.Min(width,col*tile+tile),y,y1))col++;
                // L..col is a half-open range of differing tile columns.
                if(col>=cols)break;int L=col;while(col<cols&&TileDiffers(prev,cur,width,col*tile,Math.Min(width,col*tile+tile),y,y1))col++;
                var key=(L,col);int x=L*tile,x1=Math.Min(width,col*tile);
                if(open.TryGetValue(key,out var idx)){var r=output[idx];output[idx]=r with{H=y1-r.Y};next[key]=idx;}
                else
                {
                    output.Add(new(x,y,x1-x,y1-y));next[key]=output.Count-1;
                }
            }
            open=next;
        }
        // Too many rects: send their bounding box instead.
        if(output.Count>maxRects)output=[Bounds(output)];return output;
    }
    /// <summary>
    /// TileDiffers compares one pixel row at a time and returns at the first mismatch. An empty
    /// list would make Bounds' Min throw, but Diff calls it only when there are more than maxRects
    /// rectangles.
    /// </summary>
    public static PatchRect Bounds(IReadOnlyList<PatchRect> rects){int x=rects.Min(r=>r.X),y=rects.Min(r=>r.Y),r=rects.Max(q=>q.Right),b=rects.Max(q=>q.Bottom);return new PatchRect(x,y,r-x,b-y);}    static bool TileDiffers(ReadOnlySpan<uint> a,ReadOnlySpan<uint> b,int width,int x0,int x1,int y0,int y1){for(int y=y0;y<y1;y++){int i=y*width;if(!a.Slice(i+x0,x1-x0).SequenceEqual(b.Slice(i+x0,x1-x0)))return true;}return false;}
}
