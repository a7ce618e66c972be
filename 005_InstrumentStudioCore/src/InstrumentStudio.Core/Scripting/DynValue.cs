using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>
    /// One value crossing between C# and a script: nil, a boolean, a number (with Lua's integer
    /// subtype kept), a string, a table or function of the script's Lua state, a C# callback, an
    /// opaque userdata, or a tuple of values. Immutable.
    /// </summary>
    public sealed class DynValue
    {
        private readonly double _number;
        private readonly long _integer;
        private readonly bool _boolean;
        private readonly object? _object;     // string, Table, Closure, CallbackFunction, UserData or DynValue[]
        private readonly nint _address;      // a Lua function's address, for printing

        private DynValue(DataType type, double number = 0, long integer = 0, bool isInteger = false,
            bool boolean = false, object? obj = null, nint address = 0)
        {
            Type = type;
            _number = number;
            _integer = integer;
            IsInteger = isInteger;
            _boolean = boolean;
            _object = obj;
            _address = address;
        }

        public static DynValue Nil { get; } = new(DataType.Nil);
        public static DynValue Void { get; } = new(DataType.Void);
        public static DynValue True { get; } = new(DataType.Boolean, boolean: true);
        public static DynValue False { get; } = new(DataType.Boolean, boolean: false);

        public DataType Type { get; }

        /// <summary>True for a number of Lua's integer subtype.</summary>
        public bool IsInteger { get; }

        public double Number => Type != DataType.Number ? 0 : IsInteger ? _integer : _number;
        public bool Boolean => Type == DataType.Boolean && _boolean;
        public string? String => _object as string;
        public Table? Table => _object as Table;
        public Closure? Function => _object as Closure;
        public CallbackFunction? Callback => _object as CallbackFunction;
        public UserData? UserData => _object as UserData;
        public DynValue[]? Tuple => _object as DynValue[];

        public static DynValue NewNumber(double n) => new(DataType.Number, number: n);
        public static DynValue NewInteger(long n) => new(DataType.Number, integer: n, isInteger: true);
        public static DynValue NewBoolean(bool b) => b ? True : False;
        public static DynValue NewString(string? s) => s == null ? Nil : new(DataType.String, obj: s);
        public static DynValue NewTable(Table? t) => t == null ? Nil : new(DataType.Table, obj: t);
        public static DynValue NewTable(Script script) => NewTable(new Table(script));
        public static DynValue NewClosure(Closure c, nint address) => new(DataType.Function, obj: c, address: address);
        public static DynValue NewUserData(object? o) => o == null ? Nil : new(DataType.UserData, obj: new UserData(o));

        public static DynValue NewCallback(Func<ScriptExecutionContext, CallbackArguments, DynValue> callback, string? name = null)
            => new(DataType.ClrFunction, obj: new CallbackFunction(callback, name));

        /// <summary>Several values, as returned by a function; one value stays itself, none is <see cref="Void"/>.</summary>
        public static DynValue NewTuple(params DynValue[] values) => values.Length switch
        {
            0 => Void,
            1 => values[0] ?? Nil,
            _ => new(DataType.Tuple, obj: values.Select(v => v ?? Nil).ToArray()),
        };

        /// <summary>
        /// The value for a C# object: null and DBNull are nil, booleans, numbers, chars and strings their
        /// Lua values, a <see cref="Table"/>, <see cref="Closure"/>, <see cref="CallbackFunction"/> or
        /// callback delegate itself; any other object a userdata.
        /// </summary>
        public static DynValue FromObject(Script script, object? obj)
        {
            switch (obj)
            {
                case null: return Nil;
                case DynValue d: return d;
                case Table t: return NewTable(t);
                case Closure c: return NewClosure(c, 0);
                case CallbackFunction f: return new(DataType.ClrFunction, obj: f);
                case UserData u: return new(DataType.UserData, obj: u);
                case Func<ScriptExecutionContext, CallbackArguments, DynValue> f: return NewCallback(f);
            }
            switch (Convert.GetTypeCode(obj))
            {
                case TypeCode.DBNull: return Nil;
                case TypeCode.Boolean: return NewBoolean((bool)obj);
                case TypeCode.Char:
                case TypeCode.String: return NewString(obj.ToString()!);
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64: return NewInteger(Convert.ToInt64(obj, CultureInfo.InvariantCulture));
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal: return NewNumber(Convert.ToDouble(obj, CultureInfo.InvariantCulture));
                default: return NewUserData(obj);
            }
        }

        /// <summary>Nil or no value.</summary>
        public bool IsNil() => Type is DataType.Nil or DataType.Void;

        /// <summary>Lua truth: everything but nil and false is true.</summary>
        public bool CastToBool() => Type switch
        {
            DataType.Nil or DataType.Void => false,
            DataType.Boolean => _boolean,
            DataType.Tuple => Tuple!.Length > 0 && Tuple[0].CastToBool(),
            _ => true,
        };

        /// <summary>A number, or a string Lua would convert to one; null for anything else.</summary>
        public double? CastToNumber() => Type switch
        {
            DataType.Number => Number,
            DataType.String => ParseNumber(String!),
            _ => null,
        };

        /// <summary>A string, or a number as text; null for anything else.</summary>
        public string? CastToString() => Type switch
        {
            DataType.String => String,
            DataType.Number => FormatNumber(Number),
            _ => null,
        };

        /// <summary>
        /// The C# object for the value: null for nil, bool, double, string, the <see cref="Table"/>,
        /// <see cref="Closure"/> or <see cref="CallbackFunction"/>, the userdata's object; a tuple gives its first value's.
        /// </summary>
        public object? ToObject() => Type switch
        {
            DataType.Boolean => _boolean,
            DataType.Number => Number,
            DataType.UserData => UserData!.Object,
            DataType.Tuple => Tuple!.Length > 0 ? Tuple[0].ToObject() : null,
            DataType.Nil or DataType.Void => null,
            _ => _object,
        };

        /// <summary>The value as Lua's <c>tostring</c> writes it.</summary>
        public string ToPrintString()
        {
            switch (Type)
            {
                case DataType.Boolean: return _boolean ? "true" : "false";
                case DataType.Number:
                    if (IsInteger) return _integer.ToString(CultureInfo.InvariantCulture);
                    var s = FormatNumber(_number);
                    return s.All(ch => ch == '-' || (ch >= '0' && ch <= '9')) ? s + ".0" : s;   // a float that looks like an integer
                case DataType.String: return String!;
                case DataType.Table: return "table: 0x" + Table!.OwnerScript.TableAddress(Table).ToString("x");
                case DataType.Function: return _address != 0 ? "function: 0x" + _address.ToString("x") : "function";
                case DataType.ClrFunction: return "function: builtin";
                case DataType.UserData: return UserData!.Object.ToString() ?? "";
                case DataType.Tuple: return string.Join("\t", Tuple!.Select(v => v.ToPrintString()));
                default: return "nil";
            }
        }

        /// <summary>A number as Lua's "%.14g" writes it.</summary>
        public static string FormatNumber(double n)
        {
            if (double.IsNaN(n)) return "nan";
            if (double.IsInfinity(n)) return n > 0 ? "inf" : "-inf";
            return n.ToString("G14", CultureInfo.InvariantCulture).Replace('E', 'e');
        }

        private static readonly Regex DecimalNumeral = new(@"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant);
        private static readonly Regex HexNumeral = new(@"^([+-]?)0[xX]([0-9a-fA-F]*)(?:\.([0-9a-fA-F]*))?(?:[pP]([+-]?[0-9]+))?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Lua's string-to-number conversion: a decimal or hexadecimal numeral with optional surrounding
        /// space; null when the string is not one.
        /// </summary>
        public static double? ParseNumber(string? s)
        {
            if (s == null) return null;
            s = s.Trim(' ', '\t', '\n', '\v', '\f', '\r');
            if (DecimalNumeral.IsMatch(s))
                return double.Parse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
            var m = HexNumeral.Match(s);
            if (!m.Success) return null;
            string whole = m.Groups[2].Value, frac = m.Groups[3].Value;
            if (whole.Length + frac.Length == 0) return null;
            bool neg = m.Groups[1].Value == "-";
            if (!m.Groups[3].Success && !m.Groups[4].Success)
            {
                // a hexadecimal integer wraps around, as Lua's does
                ulong u = 0;
                foreach (char ch in whole) u = unchecked(u * 16 + (ulong)HexDigit(ch));
                long v = unchecked((long)u);
                return neg ? unchecked(-v) : v;
            }
            double mant = 0;
            foreach (char ch in whole) mant = mant * 16 + HexDigit(ch);
            foreach (char ch in frac) mant = mant * 16 + HexDigit(ch);
            int exp = -4 * frac.Length;
            if (m.Groups[4].Success)
            {
                if (!int.TryParse(m.Groups[4].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int p))
                    p = m.Groups[4].Value.StartsWith('-') ? int.MinValue / 2 : int.MaxValue / 2;
                exp += p;
            }
            double r = mant * Math.Pow(2, exp);
            return neg ? -r : r;
        }

        private static int HexDigit(char ch) => ch <= '9' ? ch - '0' : (ch | 0x20) - 'a' + 10;
    }
}
