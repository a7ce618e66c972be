namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A Lua function of a script's state, held by a registry reference; <see cref="Script.Call(DynValue, DynValue[])"/>
    /// runs it. The reference is released once the closure is garbage collected.
    /// </summary>
    public sealed class Closure
    {
        private readonly Script _script;

        internal Closure(Script script, int reference)
        {
            _script = script;
            Ref = reference;
        }

        /// <summary>The function's reference in the Lua registry.</summary>
        internal int Ref { get; }

        ~Closure() { _script.QueueUnref(Ref); }
    }
}
