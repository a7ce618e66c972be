namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// Per-call context handed to a CLR callable: the owning script and the calling location.
    /// </summary>
    public sealed class ScriptExecutionContext
    {
        private readonly Script _s;
        private readonly KeraLua.Lua _l;
        private SourceRef _loc;
        private bool _done;
        internal bool Live { get; set; } = true;        // false once the context is no longer valid for stack walks
        internal ScriptExecutionContext(Script s, KeraLua.Lua l) { _s = s; _l = l; }

        public Script GetScript() => _s;
        public Script OwnerScript => _s;

        /// <summary>
        /// Source location of the caller in the active script frame. Resolved lazily on first access
        /// and cached for the rest of the call.
        /// </summary>
        public SourceRef CallingLocation
        {
            get
            {
                // Once the context is no longer live (or has no Lua state), the stack is not walked;
                // the last resolved value (possibly the default) is returned instead.
                if (_done || _l is null || !Live) return _loc;
                _done = true; _loc = _s.CallerLocation(_l); return _loc;
            }
        }
    }
}
