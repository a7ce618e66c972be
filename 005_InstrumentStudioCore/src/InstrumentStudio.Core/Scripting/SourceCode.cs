namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// One chunk registered with a script: its name (the file it was read from, else the chunk name) and
    /// that file's lines, read on first use. Lines[0] is a header, so Lines[n] is line n; null when the
    /// chunk has no file.
    /// </summary>
    public sealed class SourceCode
    {
        private readonly string _chunk;
        private string[]? _lines;
        private bool _read;

        public SourceCode(string name, string chunk)
        {
            Name = name;
            _chunk = chunk;
        }

        public string Name { get; }

        public string[]? Lines
        {
            get
            {
                if (_read) return _lines;
                _read = true;
                if (InstrumentFs.Exists(Name))
                {
                    var text = InstrumentFs.ReadAllText(Name);
                    _lines = new[] { "-- chunk " + _chunk }
                        .Concat(text.Split('\n').Select(l => l.TrimEnd('\r')))
                        .ToArray();
                }
                return _lines;
            }
        }
    }
}
