using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// A Lua table of a script's state, held by a registry reference. Reads and writes are raw (no
    /// metamethods) and go straight to the Lua table, so the script sees every change. A table the
    /// wrapper created or took from the script is released once the wrapper is garbage collected.
    /// Use it only on the thread that runs the script.
    /// </summary>
    public sealed class Table
    {
        private readonly bool _owned;

        /// <summary>A new, empty Lua table in the script's state.</summary>
        public Table(Script script) : this(script, script.NewTableRef(), true) { }

        internal Table(Script script, int reference, bool owned)
        {
            OwnerScript = script;
            Ref = reference;
            _owned = owned;
        }

        ~Table() { if (_owned) OwnerScript.QueueUnref(Ref); }

        /// <summary>The table's reference in the Lua registry.</summary>
        internal int Ref { get; }

        public Script OwnerScript { get; }

        /// <summary>The value at a key as a C# object (<see cref="DynValue.ToObject"/>); setting converts the
        /// value with <see cref="DynValue.FromObject"/>, and nil removes the key.</summary>
        public object? this[object key]
        {
            get => Get(key).ToObject();
            set => Set(key, DynValue.FromObject(OwnerScript, value));
        }

        public DynValue Get(object key) => OwnerScript.TableGet(this, DynValue.FromObject(OwnerScript, key));

        public void Set(object key, DynValue value) => OwnerScript.TableSet(this, DynValue.FromObject(OwnerScript, key), value);

        /// <summary>A snapshot of the table's pairs, in Lua's <c>next</c> order.</summary>
        public IEnumerable<TablePair> Pairs => OwnerScript.TablePairs(this);

        public IEnumerable<DynValue> Values => Pairs.Select(p => p.Value);
    }
}
