using System;
using System.Linq;
using System.Text;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A source registered with a <see cref="Script"/>: its name (the file it was read from, or the chunk
    /// name when it has no file) and its text by line.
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

        /// <summary>
        /// The source's lines, read from its file on first use: <c>Lines[n]</c> is line n, and
        /// <c>Lines[0]</c> a comment naming the chunk. Null when there is no file to read.
        /// </summary>
        public string[]? Lines
        {
            get
            {
                if (_read) return _lines;
                _read = true;
                try
                {
                    if (!string.IsNullOrEmpty(Name) && InstrumentFs.Exists(Name))
                    {
                        var text = Encoding.UTF8.GetString(InstrumentFs.ReadAllBytes(Name));
                        _lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Prepend("-- " + _chunk).ToArray();
                    }
                }
                catch (Exception) { _lines = null; }
                return _lines;
            }
        }
    }
}
