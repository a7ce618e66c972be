namespace InstrumentStudio.Core.Scripting
{
    /// <summary>An error raised while Lua ran: Lua's message (with its position) and the Lua stack traceback.</summary>
    public sealed class Lua54Exception : ScriptRuntimeException
    {
        public Lua54Exception(string message, string? luaTraceback) : base(message)
        {
            DecoratedMessage = message;
            LuaTraceback = luaTraceback;
        }

        /// <summary>"stack traceback: ..." as Lua writes it, starting with the message; null when none was taken.</summary>
        public string? LuaTraceback { get; }
    }
}
