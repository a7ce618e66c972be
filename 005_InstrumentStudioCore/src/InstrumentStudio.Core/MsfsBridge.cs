/*
 * Scans Lua logic text for the X-Plane and MSFS names it reads, writes and triggers, and at run
 * time routes X-Plane dataref subscriptions, writes and commands to MSFS. MsfsTranslate.Analyze
 * walks each file one character at a time, skipping strings and comments. It matches call words,
 * pulls their leading string arguments, and records each one as a Call, flagged when it sits
 * inside an if or elseif whose condition calls sim_active(. Declaration tables feed BoundXpl and
 * BoundFs instead. MsfsXPlaneBridge.Follow arms a composite or row-based MSFS watch per dataref
 * and records it by host, so Release with that same host drops them. The write and command methods
 * resolve a mapping and dispatch it through a single Live.Sim call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace InstrumentStudio.Core
{
    /// <summary>
    /// Translate → MSFS, by static scan: names lie inside string literals, so this EXTRACTS them
    /// off disk, unioned with the declarations. The parser is a STRING-AWARE WALK, not a
    /// regex + strip pass. What it cannot see: opaque joins, event names assigned to variables,
    /// indirect reads.
    /// </summary>
    public static class MsfsTranslate
    {
        /// <summary>The logic VM being called, set across the call.</summary>
        [ThreadStatic] public static LuaInstrumentHost Current;

        /// <summary>
        /// Holds the result of scanning one or more files: every recorded call, the bound XPL and
        /// FS name sets, and the opt-out flag, all shared across the files passed to one Analyze
        /// call.
        /// </summary>
        public sealed class Analysis
        {
            /// <summary>True when the call at that line, or every call of that name, sits behind
            /// a sim_active gate.</summary>
            public bool IsBranched(string file, int line, string name)
            {
                if (line > 0)
                    return Calls.Any(c => c.Branched && c.Line == line
                                          && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                                          && (file.Length == 0
                                              || string.Equals(c.File, file, StringComparison.OrdinalIgnoreCase)));
                // Without a line, every call of that name must be branched. A name seen once
                // branched and once unbranched, or added through AddRaw (always unbranched), gives
                // false, and so does an unknown name.
                var at = Calls.Where(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                return at.Count > 0 && at.All(c => c.Branched);
            }

            /// <summary>Records a declared name without a source line.</summary>
            public void AddRaw(string kind, string name, string file)
            {
                // Blank or null names are dropped. Other names are stored trimmed, so " X " and
                // "X" count as the same call.
                if (string.IsNullOrWhiteSpace(name)) return;
                Calls.Add(new Call { Kind = kind, Name = name.Trim(), File = file, Line = 0, Branched = false });
            }
            /// <summary>
            /// Filled only from xpl = ... entries in sim_bind, sim_action and sim_write tables, and
            /// only with values that contain a '/'. Lookups ignore case.
            /// </summary>
            public HashSet<string> BoundXpl { get; } = new(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> BoundFs { get; } = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Calls are appended in scan order, file by file, and duplicates are kept: a name
            /// subscribed on two lines yields two entries.
            /// </summary>
            public List<Call> Calls { get; } = new();
            /// <summary>
            /// Set when any scanned file contains sim_translate(false), (0) or ("off"). Nothing in
            /// the scan clears it again.
            /// </summary>
            public bool OptOut;
        }

        /// <summary>
        /// Kind is one of read, write, command, msfs-read, msfs-write or msfs-event when added by
        /// Scan, or whatever string AddRaw is given.
        /// </summary>
        public sealed class Call
        {
            public string Kind = "", Name = "";
            /// <summary>
            /// These defaults hold only for a Call built directly. Scan always sets File to the
            /// leaf name and Line to the line where the call word starts.
            /// </summary>
            public string File = "logic.lua";
            public int Line = 1;
            public bool Branched;
        }

        /// <summary>
        /// Treats the text as a single file named logic.lua, and a null text as empty.
        /// </summary>
        public static Analysis Analyze(string text) =>
            Analyze(new[] { ("logic.lua", text ?? "") });

        public static Analysis Analyze(IEnumerable<(string file, string text)> files)
        {
            var a = new Analysis();
            // Each file gets its own walk and bracket stack but writes into the same Analysis.
            // Names are cut to their leaf, so "a/x.lua" and "b/x.lua" both report as x.lua.
            foreach (var (nm, text) in files) Scan(a, Leaf(nm), text ?? "");
            return a;
        }

        /// <summary>
        /// Single forward pass. The frames stack mirrors Lua block nesting well enough to know
        /// whether the current position lies inside an if whose condition involves sim_active.
        /// </summary>
        private static void Scan(Analysis analysis, string file, string text)
        {
            // Top of stack is the innermost open block. if frames can be branched; function, for
            // and while push plain blocks.
            var frames = new Stack<Frame>();
            int i = 0, line = 1;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\n') { line++; i++; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // A Lua line comment runs to the newline, which is left unread so the next turn
                // counts it.
                if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    i += 2;
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                // String literals are skipped whole, so a call word written inside a string, such
                // as "msfs_event", is never treated as a call.
                if (c == '"' || c == '\'') { SkipString(text, ref i, ref line); continue; }
                // Anything that cannot start an identifier (digits, punctuation, '.') is stepped
                // over one character at a time. Because '.' is skipped, obj.msfs_event(...) still
                // matches the word msfs_event.
                if (!IsIdentStart(c)) { i++; continue; }

                string word = ReadWord(text, ref i);
                // Captured before argument reading moves line on, so a call whose strings span
                // several lines is recorded at the line of its name.
                int callLine = line;
                switch (word)
                {
                    case "sim_translate":
                        // Only the parenthesised argument is examined. sim_translate without '('
                        // leaves OptOut unchanged.
                        if (IsOptOut(text, ref i)) analysis.OptOut = true;
                        break;
                    case "sim_bind":
                    case "sim_action":
                    case "sim_write":
                        // Declaration calls never become Call entries. Their table literal only
                        // fills BoundXpl and BoundFs.
                        CollectDeclaration(analysis, text, ref i, ref line);
                        break;
                    case "xpl_dataref_subscribe":
                    {
                        // Every leading string except type tags becomes a read. For example,
                        // ("sim/a", "FLOAT", "sim/b", "INT[4]") records sim/a and sim/b.
                        foreach (var nm in XplNames(ReadStrings(text, ref i, ref line)))
                            Add(analysis, frames, "read", nm, file, callLine);
                        break;
                    }
                    case "xpl_dataref_write":
                    {
                        // Only the first string is the dataref. Any later string arguments are
                        // read and ignored, and scanning resumes at the first non-string argument.
                        var a = ReadStrings(text, ref i, ref line);
                        if (a.Count > 0) Add(analysis, frames, "write", a[0], file, callLine);
                        break;
                    }
                    case "xpl_command":
                    {
                        var a = ReadStrings(text, ref i, ref line);
                        if (a.Count > 0) Add(analysis, frames, "command", a[0], file, callLine);
                        break;
                    }
                    case "msfs_variable_subscribe":
                    case "fs2020_variable_subscribe":
                    case "fs2024_variable_subscribe":
                    case "fsx_variable_subscribe":
                        // MSFS subscriptions take name/unit pairs, so only strings at even
                        // positions are names: ("A", "Knots", "B", "Feet") records A and B.
                        foreach (var nm in PairNames(ReadStrings(text, ref i, ref line)))
                            Add(analysis, frames, "msfs-read", nm, file, callLine);
                        break;
                    case "msfs_variable_write":
                    case "fs2020_variable_write":
                    case "fs2024_variable_write":
                    case "fsx_variable_write":
                    {
                        var a = ReadStrings(text, ref i, ref line);
                        if (a.Count > 0) Add(analysis, frames, "msfs-write", a[0], file, callLine);
                        break;
                    }
                    case "msfs_event":
                    case "fs2020_event":
                    case "fs2024_event":
                    case "fsx_event":
                    {
                        var a = ReadStrings(text, ref i, ref line);
                        if (a.Count > 0) Add(analysis, frames, "msfs-event", a[0], file, callLine);
                        break;
                    }
                    // Gates are tokens, never substrings: xpl_dataref_subscribe carries "if".
                    case "if":
                    {
                        // The condition is the text up to the next standalone then, with strings
                        // reduced to "" and comments removed, so sim_active( inside a string or
                        // comment does not count.
                        var cond = ReadUntilWord(text, ref i, ref line, "then");
                        // An if is branched when it tests sim_active itself or lies inside any
                        // branched if, so calls nested under a gated block stay gated.
                        frames.Push(new Frame("if", InBranch(frames) || cond.Contains("sim_active(")));
                        break;
                    }
                    case "elseif" when frames.Count > 0 && frames.Peek().Kind == "if":
                    {
                        var cond = ReadUntilWord(text, ref i, ref line, "then");
                        // elseif reuses the open if frame and replaces its flag. It is branched
                        // only through its own condition or an enclosing branched if, not through
                        // the earlier arm.
                        frames.Peek().Branched = ParentBranch(frames) || cond.Contains("sim_active(");
                        break;
                    }
                    case "function":
                    case "for":
                    case "while":
                        // These push unbranched frames only so that their matching end pops them
                        // rather than an enclosing if.
                        frames.Push(new Frame("block", false));
                        break;
                    case "repeat":
                        frames.Push(new Frame("repeat", false));
                        break;
                    case "until":
                        // until closes only a repeat frame. Its condition is then scanned as
                        // ordinary text.
                        if (frames.Count > 0 && frames.Peek().Kind == "repeat") frames.Pop();
                        break;
                    case "end":
                        // Any end pops the innermost frame, whatever its kind.
                        if (frames.Count > 0) frames.Pop();
                        break;
                }
            }
        }

        /// <summary>
        /// Records one call, trimmed, and stamps it with whether any enclosing frame is a branched
        /// if at this moment.
        /// </summary>
        private static void Add(Analysis analysis, Stack<Frame> frames, string kind, string name, string file, int line)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            analysis.Calls.Add(new Call { Kind = kind, Name = name.Trim(), File = file, Line = line, Branched = InBranch(frames) });
        }

        /// <summary>
        /// Looks through the whole stack, so any branched if frame at any depth counts.
        /// </summary>
        private static bool InBranch(Stack<Frame> frames) =>
            frames.Any(f => f.Kind == "if" && f.Branched);

        /// <summary>
        /// Same test as InBranch but ignoring the top frame. Stack enumeration starts at the top,
        /// so the first element visited is skipped.
        /// </summary>
        private static bool ParentBranch(Stack<Frame> frames)
        {
            bool first = true;
            foreach (var f in frames)
            {
                if (first) { first = false; continue; }
                if (f.Kind == "if" && f.Branched) return true;
            }
            return false;
        }

        /// <summary>sim_bind / sim_action / sim_write tables carry 'xpl' / 'fs' strings the ordinary
        /// call scan never sees.</summary>
        private static void CollectDeclaration(Analysis analysis, string text, ref int i, ref int line)
        {
            // Accepts both sim_bind({...}) and the Lua table-call form sim_bind{...}. Any other
            // argument shape is left for the main loop to scan.
            SkipWs(text, ref i, ref line);
            if (i < text.Length && text[i] == '(') { i++; SkipWs(text, ref i, ref line); }
            if (i >= text.Length || text[i] != '{') return;
            // The body holds the opening brace and everything up to the matching close, and line
            // keeps counting through it.
            string body = Balanced(text, ref i, ref line, '{', '}');
            // An XPL dataref must BE a dataref path.
            foreach (var v in Side(body, "xpl"))
                if (v.Contains('/')) analysis.BoundXpl.Add(v);
            // FS names need only be non-empty once trimmed; unlike xpl values, no shape is
            // required.
            foreach (var v in Side(body, "fs"))
                if (v.Length > 0) analysis.BoundFs.Add(v);
        }

        /// <summary>
        /// Collects the string values assigned to key anywhere in the table body, nested tables
        /// included. A value may be one string or a brace list of strings.
        /// </summary>
        private static List<string> Side(string body, string key)
        {
            var xs = new List<string>();
            int i = 0, line = 1;
            while (i < body.Length)
            {
                if (body[i] == '\n') { line++; i++; continue; }
                if (body[i] == '"' || body[i] == '\'') { SkipString(body, ref i, ref line); continue; }
                if (body[i] == '-' && i + 1 < body.Length && body[i + 1] == '-')
                {
                    while (i < body.Length && body[i] != '\n') i++;
                    continue;
                }
                if (!IsIdentStart(body[i])) { i++; continue; }
                string nm = ReadWord(body, ref i);
                SkipWs(body, ref i, ref line);
                // The key must match exactly and case-sensitively, and must be an identifier, not
                // a ["xpl"] string key, with '=' as the next non-blank character.
                if (nm.Equals(key, StringComparison.Ordinal) && i < body.Length && body[i] == '=')
                {
                    i++; SkipWs(body, ref i, ref line);
                    if (i >= body.Length) break;
                    if (body[i] == '"' || body[i] == '\'') xs.Add(ReadOneString(body, ref i, ref line));
                    else if (body[i] == '{')
                    {
                        string list = Balanced(body, ref i, ref line, '{', '}');
                        // Balanced returns the list with its opening brace, so reading starts one
                        // character in. For example, {"a","b"} gives a and b.
                        int j = list.Length > 0 && list[0] == '{' ? 1 : 0, l = 1;
                        xs.AddRange(ReadStrings(list, ref j, ref l));
                    }
                    continue;
                }
            }
            return xs;
        }

        /// <summary>An auto-derivation opt-out: false / 0 / off.</summary>
        private static bool IsOptOut(string text, ref int i)
        {
            // Works on a local line counter, so newlines met here do not reach the caller's line
            // count.
            int line = 1;
            SkipWs(text, ref i, ref line);
            if (i >= text.Length || text[i] != '(') return false;
            i++;
            int close = text.IndexOf(')', i);
            if (close < 0) return false;
            // Takes the raw text up to the first ')', trims it and strips surrounding quotes.
            // false, "false", 0, '0' and "off" all opt out, in any letter case except for 0.
            string lit = text.Substring(i, close - i).Trim().Trim('"', '\'').Trim();
            i = close + 1;
            return lit.Equals("false", StringComparison.OrdinalIgnoreCase)
                   || lit == "0" || lit.Equals("off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A type declared to the bridge ("FLOAT") is never a NAME.</summary>
        private static List<string> XplNames(List<string> strings)
        {
            var xs = new List<string>();
            // Empty strings and type tags are dropped; every other string is kept as a dataref
            // name in order.
            foreach (var s in strings) if (s.Length > 0 && !IsXplType(s)) xs.Add(s);
            return xs;
        }

        private static List<string> PairNames(List<string> strings)
        {
            var xs = new List<string>();
            // Steps by two from index 0. An odd count keeps its last string as a name, since it
            // sits at an even index.
            for (int k = 0; k < strings.Count; k += 2) if (strings[k].Length > 0) xs.Add(strings[k]);
            return xs;
        }

        private static bool IsXplType(string s)
        {
            string t = s.Trim();
            int br = t.IndexOf('[');
            // An array suffix is removed first, so "FLOAT[8]" is tested as FLOAT. A '[' at
            // position 0 keeps the whole text.
            if (br > 0 && t.EndsWith(']')) t = t.Substring(0, br);
            switch (t.ToUpperInvariant())
            {
                case "FLOAT": case "INT": case "INTEGER": case "DOUBLE": case "STRING":
                case "NUMBER": case "BYTE": case "DATA": case "BOOL":
                    return true;
                default: return false;
            }
        }

        /// <summary>Reads the leading string arguments of a call, past an optional '('.</summary>
        private static List<string> ReadStrings(string text, ref int i, ref int line)
        {
            var xs = new List<string>();
            SkipWs(text, ref i, ref line);
            // Handles both f("a", "b") and the parenless f"a" form. Reading stops at the first
            // argument that is not a string literal.
            if (i < text.Length && text[i] == '(') i++;
            while (true)
            {
                SkipWs(text, ref i, ref line);
                if (i < text.Length && text[i] == ',') { i++; continue; }
                // A non-string argument, or the end of text, ends the list. The caller's main loop
                // then scans from this point, so nested calls in later arguments are still seen.
                if (i >= text.Length || (text[i] != '"' && text[i] != '\'')) break;
                xs.Add(ReadOneString(text, ref i, ref line));
            }
            return xs;
        }

        /// <summary>
        /// Returns the literal's content without the quotes, counting newlines in it. An
        /// unterminated literal runs to the end of text.
        /// </summary>
        private static string ReadOneString(string text, ref int i, ref int line)
        {
            char q = text[i++];
            var sb = new StringBuilder();
            while (i < text.Length && text[i] != q)
            {
                if (text[i] == '\n') line++;
                // A backslash keeps only the character after it, so an escaped quote does not end
                // the literal. A "\n" escape yields the letter n, not a newline.
                if (text[i] == '\\' && i + 1 < text.Length) { sb.Append(text[i + 1]); i += 2; }
                else sb.Append(text[i++]);
            }
            if (i < text.Length) i++;
            // Trimming means " sim/a " is recorded as sim/a, and a whitespace-only literal becomes
            // empty and is later discarded.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Same walk as ReadOneString without building the value; it only advances i and line past
        /// the literal.
        /// </summary>
        private static void SkipString(string text, ref int i, ref int line)
        {
            char q = text[i++];
            while (i < text.Length && text[i] != q)
            {
                if (text[i] == '\n') line++;
                if (text[i] == '\\' && i + 1 < text.Length) i += 2;
                else i++;
            }
            if (i < text.Length) i++;
        }

        private static string ReadUntilWord(string text, ref int i, ref int line, string word)
        {
            var sb = new StringBuilder();
            while (i < text.Length)
            {
                if (text[i] == '\n') { line++; sb.Append('\n'); i++; continue; }
                // Each literal is replaced by an empty pair of quotes, so its contents can never
                // satisfy the sim_active( test.
                if (text[i] == '"' || text[i] == '\'') { SkipString(text, ref i, ref line); sb.Append("\"\""); continue; }
                if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                if (IsIdentStart(text[i]))
                {
                    int start = i;
                    string w = ReadWord(text, ref i);
                    // Matches whole identifiers only, so thence does not stop the read. The stop
                    // word is consumed. With no then, the read runs to the end of text.
                    if (w == word) break;
                    sb.Append(text, start, i - start);
                    continue;
                }
                sb.Append(text[i++]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Depth counting starts at the current open character. String literals are copied whole so
        /// that braces inside them are not counted, and the final closing character is consumed but
        /// not appended.
        /// </summary>
        private static string Balanced(string text, ref int i, ref int line, char open, char close)
        {
            var sb = new StringBuilder();
            int depth = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\n') line++;
                if (c == '"' || c == '\'')
                {
                    int start = i;
                    SkipString(text, ref i, ref line);
                    sb.Append(text, start, i - start);
                    continue;
                }
                if (c == open) depth++;
                if (c == close)
                {
                    depth--;
                    i++;
                    // Inner closing characters are kept, so nested tables survive intact in the
                    // returned text.
                    if (depth == 0) break;
                    sb.Append(c);
                    continue;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Skips whitespace and line comments together, so a comment between a call name and its
        /// '(' or arguments is passed over.
        /// </summary>
        private static void SkipWs(string text, ref int i, ref int line)
        {
            while (i < text.Length)
            {
                if (text[i] == '\n') { line++; i++; continue; }
                if (char.IsWhiteSpace(text[i])) { i++; continue; }
                if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                    continue;
                }
                break;
            }
        }

        private static string ReadWord(string text, ref int i)
        {
            int start = i;
            // The first character is taken unconditionally; callers check IsIdentStart before
            // calling.
            i++;
            while (i < text.Length && IsIdent(text[i])) i++;
            return text.Substring(start, i - start);
        }

        /// <summary>
        /// char.IsLetter accepts any Unicode letter, so identifiers are not limited to ASCII.
        /// </summary>
        private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
        private static bool IsIdent(char c) => char.IsLetterOrDigit(c) || c == '_';

        private static string Leaf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "logic.lua";
            // Backslashes are turned into '/' so the leaf is found the same way on every platform.
            // "scripts\\gauge.lua" gives gauge.lua, and a name ending in a separator falls back to
            // logic.lua.
            string p = Path.GetFileName(name.Replace('\\', '/'));
            return string.IsNullOrWhiteSpace(p) ? "logic.lua" : p;
        }

        /// <summary>
        /// Returns the element count inside a trailing bracket pair, or 0 when there is none or it
        /// does not parse as an integer. "FLOAT[8]" gives 8; "FLOAT" and "FLOAT[x]" give 0.
        /// </summary>
        public static int ArrayCount(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return 0;
            string t = type.Trim();
            int br = t.IndexOf('[');
            if (br < 0 || !t.EndsWith(']')) return 0;
            // The substring is exactly the text between the first '[' and the final ']', parsed
            // with the invariant culture.
            return int.TryParse(t.Substring(br + 1, t.Length - 1 - (br + 1)), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        /// <summary>
        /// One entry on the scan's block stack. Branched is mutable so that an elseif can reset it
        /// in place.
        /// </summary>
        private sealed class Frame
        {
            public string Kind;
            public bool Branched;
            public Frame(string kind, bool branched) { Kind = kind; Branched = branched; }
        }
    }

    /// <summary>Translate → MSFS, executed: the export rewrite makes xpl_dataref_subscribe /
    /// xpl_dataref_write / xpl_command dispatch to their MSFS peers.</summary>
    public static class MsfsXPlaneBridge
    {
        /// <summary>{Host, Watch + Local} per armed watch — what Release() has to dismantle.</summary>
        private static readonly object HoldsGate = new();
        /// <summary>
        /// Every access goes through HoldsGate, since Keep and Release can run on different
        /// threads.
        /// </summary>
        private static readonly List<Hold> Holds = new();

        /// <summary>
        /// Keeps the exact delegate instance handed to Live.Sim, so Release can give that same
        /// object back to Unwatch or UnwatchLocal.
        /// </summary>
        private sealed class Hold
        {
            public LuaInstrumentHost Host;
            public Action<object> Watch;
            public Action<double> Local;
        }

        /// <summary>
        /// Returns true once a composite or row watch is armed for the dataref. False means nothing
        /// was armed, either because there is no host, X-Plane owns the bus, or no mapping exists.
        /// </summary>
        public static bool Follow(SimBus bus, string dataref, string xplaneType, Action<object> deliver, LuaInstrumentHost host)
        {
            // Checked once at arm time; each delivery below checks ownership again.
            if (host == null || MsfsXPlaneMap.XPlaneOwns(bus)) return false;

            // A COMPOSITE first: deviation-from-course lies in NO SimVar.
            if (MsfsNavDeviation.TryQuery(dataref, out var nav) && host.AllowXpl(dataref)
                && MsfsXPlaneMap.TryRead(dataref, out var navMap))
            {
                // Composite watches are not recorded in Holds. They are released through
                // MsfsNavDeviation.Release and MsfsGpsDeviation.Release with the same host.
                MsfsNavDeviation.Arm(navMap, nav, xplaneType, host, v => { if (host.TranslateToMsfs && !MsfsXPlaneMap.XPlaneOwns(bus) && v != null) deliver(v); });
                return true;
            }
            if (MsfsGpsDeviation.TryQuery(dataref, out var gps) && host.AllowXpl(dataref)
                && MsfsXPlaneMap.TryRead(dataref, out var gpsMap))
            {
                MsfsGpsDeviation.Arm(gpsMap, gps, xplaneType, host, v => { if (host.TranslateToMsfs && !MsfsXPlaneMap.XPlaneOwns(bus) && v != null) deliver(v); });
                return true;
            }

            // ROWS next — there are no defaults: no row, no wire.
            if (!host.TryToMsfs(dataref, out var row)) return false;

            // Checks both the host's TranslateToMsfs switch and bus ownership on every value, so
            // turning translation off or handing the bus to X-Plane silences delivery without
            // unwatching. Null values are dropped.
            void Deliver(object v)
            {
                if (host.TranslateToMsfs && !MsfsXPlaneMap.XPlaneOwns(bus) && v != null) deliver(v);
            }

            // Local variables arrive as doubles and are boxed into the X-Plane type by BoxXPlane
            // before delivery.
            if (SimConnectLink.IsLocal(row.Other))
            {
                Action<double> local = raw => Deliver(MsfsRows.BoxXPlane(row, raw, xplaneType));
                Live.Sim.WatchLocal(row.Other, local);
                Keep(host, null, local);
            }
            else if (SimConnectLink.IsStringUnit(row.Unit))
            {
                // String units pass text straight through. A non-string value becomes an empty
                // string rather than being dropped.
                Action<object> watch = v =>
                {
                    string s = v as string ?? "";
                    // MSFS hands over the ADDRESS; the browser shows the ident.
                    if (row.Other.Equals("GPS WP NEXT ID", StringComparison.OrdinalIgnoreCase))
                        s = MsfsRoute.ShownWaypoint(s);
                    Deliver(s);
                };
                Live.Sim.Watch(row.Other, row.Unit, watch);
                Keep(host, watch);
            }
            else
            {
                // Numeric rows accept any IConvertible except strings and convert with the
                // invariant culture. A bool true, for example, arrives as 1.0.
                Action<object> watch = v =>
                {
                    if (v is IConvertible nv && v is not string)
                        Deliver(MsfsRows.BoxXPlane(row, Convert.ToDouble(nv, CultureInfo.InvariantCulture), xplaneType));
                };
                // A blank unit falls back to "Number".
                Live.Sim.Watch(row.Other, string.IsNullOrWhiteSpace(row.Unit) ? "Number" : row.Unit, watch);
                Keep(host, watch);
            }
            return true;
        }

        /// <summary>
        /// Only one of watch or local is set per hold.
        /// </summary>
        private static void Keep(LuaInstrumentHost host, Action<object> watch = null, Action<double> local = null)
        {
            lock (HoldsGate) Holds.Add(new Hold { Host = host, Watch = watch, Local = local });
        }

        /// <summary>Drop every MSFS watch this logic armed on the bridge, composites included.</summary>
        public static void Release(LuaInstrumentHost host)
        {
            // Reference equality is used, so only holds armed with this exact host object are
            // removed.
            if (host == null) return;
            List<Hold> mine;
            lock (HoldsGate)
            {
                // The matching holds are copied and removed together under the lock, so a second
                // Release for the same host finds none of them left.
                mine = Holds.Where(h => ReferenceEquals(h.Host, host)).ToList();
                Holds.RemoveAll(h => ReferenceEquals(h.Host, host));
            }
            // Away from the gate.
            foreach (var hold in mine)
            {
                if (hold.Watch != null) Live.Sim.Unwatch(hold.Watch);
                if (hold.Local != null) Live.Sim.UnwatchLocal(hold.Local);
            }
            // Composite watches are kept by their own classes, so they are released here even when
            // Holds had none for this host.
            MsfsGpsDeviation.Release(host);
            MsfsNavDeviation.Release(host);
        }

        /// <summary>
        /// Returns false for unmapped rows and for null, string or non-convertible values.
        /// Otherwise true once the write is dispatched; it reports nothing about whether the sim
        /// applied it.
        /// </summary>
        public static bool WriteRow(MsfsRows.Resolved row, object value)
        {
            if (row.Unmapped || string.IsNullOrWhiteSpace(row.Other)) return false;
            // Strings are rejected even though they are IConvertible, so "5" is not written.
            if (value is not IConvertible cv || value is string) return false;
            double raw = MsfsRows.ApplyToMsfs(row, Convert.ToDouble(cv, CultureInfo.InvariantCulture));
            // A row with a write event always sends the converted value as event data and skips
            // the variable-set paths.
            if (row.WriteEvent is { Length: > 0 } ev) { Live.Sim.Transmit(ev, VELTEVIKApi.MsfsKeyEvent.Data(raw)); return true; }
            // Local variables are written in the cockpit's own namespace.
            if (SimConnectLink.IsLocal(row.Other)) Live.Sim.SetLocal(row.Other, raw);
            else if (SimConnectLink.IsHtml(row.Other)) Live.Sim.Html(row.Other, raw);
            else Live.Sim.Set(row.Other, string.IsNullOrWhiteSpace(row.Unit) ? "Number" : row.Unit, raw);
            // A blank unit defaults to "Number", matching the numeric watch path in Follow.
            return true;
        }

        /// <summary>
        /// Fires the row's Other name as an HTML trigger with value 1, or as an event with data 0.
        /// </summary>
        public static bool CommandRow(MsfsRows.Resolved row)
        {
            if (row.Unmapped || string.IsNullOrWhiteSpace(row.Other)) return false;
            if (SimConnectLink.IsHtml(row.Other)) Live.Sim.Html(row.Other, 1);
            else Live.Sim.Transmit(row.Other, 0);
            return true;
        }

        /// <summary>
        /// The bus guard is the only difference from the two-argument overload.
        /// </summary>
        public static bool TryWrite(SimBus bus, string dataref, object value)
        {
            if (MsfsXPlaneMap.XPlaneOwns(bus)) return false;
            return TryWrite(dataref, value);
        }

        public static bool TryWrite(string dataref, object value)
        {
            // Needs a mapping for the dataref that is flagged Writable; read-only mappings return
            // false.
            if (!MsfsXPlaneMap.TryRead(dataref, out var m) || !m.Writable) return false;
            if (value is not IConvertible cv || value is string) return false;

            // The X-Plane value is converted to MSFS terms by ToMsfs before any dispatch path. As
            // in WriteRow, a write event takes priority.
            double raw = MsfsXPlaneMap.ToMsfs(m, Convert.ToDouble(cv, CultureInfo.InvariantCulture));
            if (m.WriteEvent is { Length: > 0 } ev)
            {
                Live.Sim.Transmit(ev, VELTEVIKApi.MsfsKeyEvent.Data(raw));
                return true;
            }
            if (m.NeedsAddon)
                Live.Sim.SetLocal(m.SimVar, raw);
            else
                Live.Sim.Set(m.SimVar, m.Unit, raw);
            // Unlike WriteRow, the mapping's unit is passed as it stands, with no "Number"
            // fallback.
            return true;
        }

        /// <summary>
        /// Returns false without dispatching when X-Plane owns the bus; otherwise defers to the
        /// one-argument overload.
        /// </summary>
        public static bool TryCommand(SimBus bus, string command)
        {
            if (MsfsXPlaneMap.XPlaneOwns(bus)) return false;
            return TryCommand(command);
        }

        public static bool TryCommand(string command)
        {
            if (!MsfsXPlaneMap.TryCommand(command, out var c)) return false;
            // Commands that need the add-on go out as an HTML trigger with value 1; all others are
            // sent as an event with data 0.
            if (c.NeedsAddon) Live.Sim.Html(c.Event, 1);
            else Live.Sim.Transmit(c.Event, 0);
            return true;
        }
    }
}
