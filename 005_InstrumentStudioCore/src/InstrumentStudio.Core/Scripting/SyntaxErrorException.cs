namespace InstrumentStudio.Core.Scripting
{
    /// <summary>A chunk Lua could not compile; the message is Lua's, with the chunk and line.</summary>
    public sealed class SyntaxErrorException : InterpreterException
    {
        public SyntaxErrorException(string message) : base(message) { DecoratedMessage = message; }
    }
}
