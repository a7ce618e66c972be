using System;
using System.Runtime.InteropServices;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>The interface ids the capture needs that .NET does not already name.</summary>
    public static class CaptureInterfaces
    {
        /// <summary>
        /// The interface id the capture item is requested by.
        /// </summary>
        public static readonly Guid Item = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    }
}
