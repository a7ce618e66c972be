namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// The script was stopped: it ran over <see cref="Script.InstructionLimitPerCall"/> or
    /// <see cref="Script.InstructionBudget"/>, or <see cref="Script.Cancel"/> was signalled.
    /// </summary>
    public sealed class ScriptBudgetExceededException : ScriptRuntimeException
    {
        public ScriptBudgetExceededException(string message) : base(message) { }
    }
}
