using System;
using KeraLua;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A line-stepping debugger attached to a <see cref="Script"/>: while it wants lines, the script's hook
    /// reports every line run in a registered chunk.
    /// </summary>
    public interface ILuaLineDebugger
    {
        /// <summary>True while the debugger needs the line hook (breakpoints set, or stepping).</summary>
        bool WantsLines { get; }

        /// <summary>A line is about to run: the running state, its debug record, the chunk name and the line.</summary>
        void OnLine(Script script, Lua l, IntPtr ar, string chunk, int line);
    }
}
