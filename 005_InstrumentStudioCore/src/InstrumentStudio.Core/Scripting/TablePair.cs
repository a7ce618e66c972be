namespace InstrumentStudio.Core.Scripting
{
    /// <summary>One key/value pair of a <see cref="Table"/>.</summary>
    public readonly struct TablePair
    {
        public TablePair(DynValue key, DynValue value) { Key = key; Value = value; }

        public DynValue Key { get; }
        public DynValue Value { get; }
    }
}
