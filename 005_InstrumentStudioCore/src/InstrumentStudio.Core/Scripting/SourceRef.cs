namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A place in a registered source: the index of its <see cref="SourceCode"/> in the owning script and the line.
    /// </summary>
    public sealed class SourceRef
    {
        public SourceRef(int sourceIdx, int fromLine)
        {
            SourceIdx = sourceIdx;
            FromLine = fromLine;
        }

        public int SourceIdx { get; }
        public int FromLine { get; }
    }
}
