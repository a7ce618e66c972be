namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A runtime error. Thrown from a callback it becomes a Lua error at the calling line of the script.
    /// </summary>
    public class ScriptRuntimeException : InterpreterException
    {
        public ScriptRuntimeException(string message) : base(message) { }
    }
}
