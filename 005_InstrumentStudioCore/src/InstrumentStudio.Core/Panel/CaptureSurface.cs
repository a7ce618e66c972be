using System;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>Log lines and the interface id used when reaching the texture behind a
    /// captured frame surface.</summary>
    public static class CaptureSurface
    {
        /// <summary>The failing HRESULT of the surface interface query.</summary>
        public static string QueryFailure(int hr) => "surface-qi hr=" + hr.ToString("X8");

        /// <summary>The failing HRESULT of reading the texture handle.</summary>
        public static string TextureFailure(int hr) => "texture-get hr=" + hr.ToString("X8");

        /// <summary>The interface id queried on a frame surface to reach its DXGI view.</summary>
        public static readonly System.Guid DxgiAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    }
}
