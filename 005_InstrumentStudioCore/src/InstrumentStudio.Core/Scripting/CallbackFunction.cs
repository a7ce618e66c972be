using System;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A C# function a script can call. Pushed into Lua it becomes a Lua function that calls back into
    /// <see cref="ClrCallback"/>; an exception it throws becomes a Lua error.
    /// </summary>
    public sealed class CallbackFunction
    {
        public CallbackFunction(Func<ScriptExecutionContext, CallbackArguments, DynValue> callback, string? name = null)
        {
            ClrCallback = callback;
            Name = name;
        }

        public Func<ScriptExecutionContext, CallbackArguments, DynValue> ClrCallback { get; }

        public string? Name { get; }
    }
}
