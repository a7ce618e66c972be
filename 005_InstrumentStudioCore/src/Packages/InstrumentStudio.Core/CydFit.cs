using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>Fits a source image into the 320x240 display, centred and keeping its aspect ratio. Never stretch.</summary>
public readonly record struct CydFit(int SourceW,int SourceH,float Scale,float OffsetX,float OffsetY)
{
    public static CydFit For(int w,int h){float s=Math.Min(320f/Math.Max(1,w),240f/Math.Max(1,h));return new CydFit(w,h,s,(320-w*s)/2,(240-h*s)/2);}
    public SKRect Dest=>new(MathF.Round(OffsetX),MathF.Round(OffsetY),MathF.Round(OffsetX+SourceW*Scale),MathF.Round(OffsetY+SourceH*Scale));
    public (double X,double Y)? ToNormal(double sx,double sy){var r=Dest;if(sx<r.Left-1||sy<r.Top-1||sx>r.Right+1||sy>r.Bottom+1)return null;return(Math.Clamp((sx-r.Left)/r.Width,0,1),Math.Clamp((sy-r.Top)/r.Height,0,1));}
}
