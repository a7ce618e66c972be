using System;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// An error of a script: raised by Lua, by its compiler, or by a C# callback on its behalf.
    /// </summary>
    public class InterpreterException : Exception
    {
        public InterpreterException(string message) : base(message) { }

        /// <summary>The message with its script position ("chunk:line: ..."), when Lua gave one; else null.</summary>
        public string? DecoratedMessage { get; protected set; }
    }
}
