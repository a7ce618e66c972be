using System;
using System.Collections.Generic;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// The argument list of a CLR function callable.
    ///
    /// Two backings, one indexer:
    /// - The Lua-state constructor takes (L, base, count): argument #i is stack slot <c>base+i</c>,
    ///   and the indexer converts it on demand, caching the result.
    /// - The IList constructor wraps a list supplied by the caller.
    /// </summary>
    public sealed class CallbackArguments
    {
        private readonly Script _s;
        private readonly KeraLua.Lua _l;
        private readonly int _base;
        private readonly IList<DynValue> _list;     // non-null in the list-backed mode
        private DynValue[] _cache;                  // converted values for the stack-backed mode (allocated on first indexed read)
        private bool _live;                         // false once detached; unread stack slots then read as nil
        internal CallbackArguments(Script s, KeraLua.Lua l, int baseIndex, int count)
        {
            _s = s; _l = l; _base = baseIndex; Count = count; _live = true;
        }

        // list-backed arguments.
        public CallbackArguments(IList<DynValue> args, bool isMethodCall = false)
        {
            _list = args;
            Count = args.Count;
        }

        public int Count { get; }

        /// <summary>
        /// Stops reading from the Lua stack: slots not yet converted read as <c>DynValue.Nil</c> from then on.
        /// </summary>
        internal void Detach() { _live = false; }

        public DynValue this[int i]
        {
            get
            {
                if ((uint)i >= (uint)Count) return DynValue.Void;
                if (_list != null) return _list[i] ?? DynValue.Nil;
                if (_cache == null) _cache = new DynValue[Count];
                ref DynValue slot = ref _cache[i];
                return slot ?? (slot = _live ? _s.ToDyn(_l, _base + i) : DynValue.Nil);
            }
        }

        /// <summary>
        /// Returns the same value as the indexer; <c>translateVoids</c> is accepted but not applied.
        /// </summary>
        public DynValue RawGet(int i, bool translateVoids) => this[i];

        /// <summary>Type check that reads the stack slot's type directly when the value has not been converted yet.</summary>
        public DataType TypeAt(int i)
        {
            if ((uint)i >= (uint)Count) return DataType.Void;
            if (_list == null && _live && (_cache?[i] == null))
            {
                switch (_l.Type(_base + i))
                {
                    case KeraLua.LuaType.None:
                    case KeraLua.LuaType.Nil: return DataType.Nil;
                    case KeraLua.LuaType.Boolean: return DataType.Boolean;
                    case KeraLua.LuaType.Number: return DataType.Number;
                    case KeraLua.LuaType.String: return DataType.String;
                    case KeraLua.LuaType.Table: return DataType.Table;
                    case KeraLua.LuaType.Function: return DataType.Function;
                    default: return DataType.UserData;
                }
            }
            return this[i].Type;
        }
        public double? NumberAt(int i)
        {
            if ((uint)i >= (uint)Count) return null;
            if (_list == null && _live && (_cache?[i] == null))
            {
                int idx = _base + i;
                KeraLua.LuaType t = _l.Type(idx);
                if (t == KeraLua.LuaType.Number) return _l.ToNumber(idx);
                if (t == KeraLua.LuaType.String) return DynValue.ParseNumber(_l.ToString(idx, false) ?? "");
                return null;
            }
            return this[i].CastToNumber();
        }
        public string StringAt(int i)
        {
            if ((uint)i >= (uint)Count) return null;
            if (_list == null && _live && (_cache?[i] == null))
            {
                int idx = _base + i; KeraLua.LuaType t = _l.Type(idx);
                if (t == KeraLua.LuaType.String) return _l.ToString(idx, false);
                if (t == KeraLua.LuaType.Number) return DynValue.FormatNumber(_l.ToNumber(idx));
                return null;
            }
            return this[i].CastToString();
        }
        public bool BoolAt(int i)
        {
            if ((uint)i >= (uint)Count) return false;
            if (_list == null && _live && (_cache?[i] == null))
                return _l.ToBoolean(_base + i);
            return this[i].CastToBool();
        }

        public IList<DynValue> GetArray(int skip = 0)
        {
            var list = new List<DynValue>();
            for (int i = skip; i < Count; i++) list.Add(this[i]);
            return list;
        }
    }
}
