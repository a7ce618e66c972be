using System;
using System.Collections.Generic;

namespace InstrumentStudio.Core.Panel
{
    /// <summary>The live capture sessions by id. Replacing a session stops and disposes
    /// the old one before the new one is stored.</summary>
    public sealed class CaptureSessionTable
    {
        readonly Dictionary<string, IDisposable> _open =
            new(StringComparer.Ordinal);

        public void Replace(string id, IDisposable session)
        {
            Stop(id);
            _open[id] = session;
        }

        public void Stop(string id)
        {
            if (_open.Remove(id, out var old)) old.Dispose();
        }
    }
}
