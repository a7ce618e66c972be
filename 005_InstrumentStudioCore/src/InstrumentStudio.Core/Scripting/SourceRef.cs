namespace InstrumentStudio.Core.Scripting
{
    /// <summary>A position in a script source: the source's index in <see cref="Script.GetSourceCode"/> and its line.</summary>
    public sealed class SourceRef
    {
        public SourceRef(int sourceIdx, int fromLine) { SourceIdx = sourceIdx; FromLine = fromLine; }

        public int SourceIdx { get; }
        public int FromLine { get; }
    }
}
