using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Scripting
{
    /// <summary>Source repairs for instruments written for older Lua interpreters.</summary>
    internal static class LuaCompat
    {
        private static readonly HashSet<string> Keywords = new()
        {
            "and", "break", "do", "else", "elseif", "end", "false", "for", "function", "goto", "if", "in",
            "local", "nil", "not", "or", "repeat", "return", "then", "true", "until", "while",
        };

        private static readonly Regex Numeral = new(
            @"^(0[xX]([0-9a-fA-F]+\.?[0-9a-fA-F]*|\.[0-9a-fA-F]+)([pP][+-]?[0-9]+)?|([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Finds numerals written against a keyword ("1then", "0end") that Lua 5.4's lexer takes for one
        /// malformed number, and puts a space between the two. Strings and comments are left alone.
        /// Returns each repaired text with its line (empty when there was none) and the repaired source.
        /// </summary>
        public static List<(string Prefix, int Line)> SpaceNumberKeywords(byte[] source, out byte[] fixedSource)
        {
            var repairs = new List<(string, int)>();
            var output = new List<byte>(source.Length + 16);
            int line = 1, i = 0, n = source.Length;
            while (i < n)
            {
                byte c = source[i];
                if (c == '\n') { line++; output.Add(c); i++; continue; }
                if (c == '-' && i + 1 < n && source[i + 1] == '-')
                {
                    int start = i;
                    i += 2;
                    int level = LongBracket(source, i);
                    if (level >= 0) i = SkipLongBracket(source, i, level);
                    else while (i < n && source[i] != '\n') i++;
                    line += Copy(source, start, i, output);
                    continue;
                }
                if (c == '[')
                {
                    int level = LongBracket(source, i);
                    if (level >= 0)
                    {
                        int start = i;
                        i = SkipLongBracket(source, i, level);
                        line += Copy(source, start, i, output);
                        continue;
                    }
                }
                if (c == '"' || c == '\'')
                {
                    int start = i++;
                    while (i < n && source[i] != c && source[i] != '\n')
                        i += source[i] == '\\' && i + 1 < n ? 2 : 1;
                    if (i < n && source[i] == c) i++;
                    line += Copy(source, start, i, output);
                    continue;
                }
                if (IsIdentStart(c))
                {
                    int start = i;
                    while (i < n && IsIdentChar(source[i])) i++;
                    Copy(source, start, i, output);
                    continue;
                }
                if (c == '.' && i + 1 < n && source[i + 1] == '.')
                {
                    int start = i;
                    while (i < n && source[i] == '.') i++;
                    Copy(source, start, i, output);
                    continue;
                }
                if (IsDigit(c) || (c == '.' && i + 1 < n && IsDigit(source[i + 1])))
                {
                    // the token Lua's lexer reads as a numeral: alphanumerics, dots, and a sign after an exponent mark
                    int start = i;
                    bool hex = c == '0' && i + 1 < n && (source[i + 1] | 0x20) == 'x';
                    while (i < n)
                    {
                        byte b = source[i];
                        if ((b == '+' || b == '-') && i > start && (source[i - 1] | 0x20) == (hex ? 'p' : 'e')) { i++; continue; }
                        if (IsIdentChar(b) || b == '.') { i++; continue; }
                        break;
                    }
                    string token = Encoding.ASCII.GetString(source, start, i - start);
                    int split = -1;
                    if (!Numeral.IsMatch(token))
                        for (int k = 1; k < token.Length; k++)
                            if (Keywords.Contains(token[k..]) && Numeral.IsMatch(token[..k])) { split = k; break; }
                    if (split < 0) { Copy(source, start, i, output); continue; }
                    Copy(source, start, start + split, output);
                    output.Add((byte)' ');
                    Copy(source, start + split, i, output);
                    repairs.Add((token, line));
                    continue;
                }
                output.Add(c);
                i++;
            }
            fixedSource = output.ToArray();
            return repairs;
        }

        // The level of a long bracket opening at i ("[[" is 0, "[==[" is 2), or -1.
        private static int LongBracket(byte[] s, int i)
        {
            if (i >= s.Length || s[i] != '[') return -1;
            int j = i + 1, level = 0;
            while (j < s.Length && s[j] == '=') { level++; j++; }
            return j < s.Length && s[j] == '[' ? level : -1;
        }

        // The index past the long bracket opening at i, or the end of the source when it does not close.
        private static int SkipLongBracket(byte[] s, int i, int level)
        {
            int j = i + level + 2;
            while (j < s.Length)
            {
                if (s[j] == ']')
                {
                    int k = j + 1, eq = 0;
                    while (k < s.Length && s[k] == '=') { eq++; k++; }
                    if (eq == level && k < s.Length && s[k] == ']') return k + 1;
                }
                j++;
            }
            return s.Length;
        }

        // Copies s[from..to) and returns the number of line breaks in it.
        private static int Copy(byte[] s, int from, int to, List<byte> output)
        {
            int lines = 0;
            for (int k = from; k < to; k++)
            {
                if (s[k] == '\n') lines++;
                output.Add(s[k]);
            }
            return lines;
        }

        private static bool IsDigit(byte b) => b >= '0' && b <= '9';
        private static bool IsIdentStart(byte b) => (b | 0x20) >= 'a' && (b | 0x20) <= 'z' || b == '_' || b >= 0x80;
        private static bool IsIdentChar(byte b) => IsIdentStart(b) || IsDigit(b);
    }
}
