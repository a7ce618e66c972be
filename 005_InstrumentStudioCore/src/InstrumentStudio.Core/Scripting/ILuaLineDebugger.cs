using System;
using KeraLua;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A debugger driven by the Lua line hook. While <see cref="WantsLines"/> is true the script calls
    /// <see cref="OnLine"/> before each line of a file chunk runs, on the thread running the script.
    /// </summary>
    public interface ILuaLineDebugger
    {
        bool WantsLines { get; }

        /// <summary><paramref name="l"/> is the running Lua thread, <paramref name="ar"/> the hook's activation record.</summary>
        void OnLine(Script script, Lua l, IntPtr ar, string chunk, int line);
    }
}
