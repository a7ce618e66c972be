using System.Globalization;

namespace InstrumentStudio.Core;

// Calculator-string evaluator: tokens separated by spaces; numbers push; known operators
// pop two and push result; A:<var>,<unit> reads the bus; any other token pops two and
// pushes back the top one, dropping the value below.
public static class Rpn
{
    public static double Eval(string script, SimBus bus)
    {
        if (string.IsNullOrWhiteSpace(script)) return 0.0;
        var toks = Tokenize(script);
        var st = new Stack<double>();
        foreach (var t in toks)
        {
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture,
                                out var num)) { st.Push(num); continue; }
            if (t.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                var rest = t[2..];
                var comma = rest.LastIndexOf(',');
                var varName = comma < 0 ? rest.Trim() : rest[..comma].Trim();
                st.Push(bus.Read(varName));
                continue;
            }
            if (st.Count >= 2)
            {
                var b = st.Pop(); var a = st.Pop();
                st.Push(t switch
                {
                    "+" => a + b, "-" => a - b, "*" => a * b,
                    "/" => b != 0 ? a / b : 0.0,
                    _ => b,
                });
            }
        }
        return st.Count > 0 ? st.Pop() : 0.0;
    }

    // Whitespace split; parentheses are dropped, internal commas (A:Var,bool) stay intact.
    private static List<string> Tokenize(string script)
    {
        var result = new List<string>();
        int i = 0;
        while (i < script.Length)
        {
            if (char.IsWhiteSpace(script[i]) || script[i] is '(' or ')') { i++; continue; }
            var start = i;
            // Standalone +,-,*,/ operator if preceded by whitespace, unless '-' starts a number
            if ("*+-/".Contains(script[i]) && (i == 0 || char.IsWhiteSpace(script[i - 1]))
                && !(script[i] == '-' && i + 1 < script.Length
                     && (char.IsDigit(script[i + 1]) || script[i + 1] == '.')))
            {
                result.Add(script[i].ToString()); i++; continue;
            }
            while (i < script.Length
                && !char.IsWhiteSpace(script[i])
                && script[i] is not ('(' or ')')) i++;
            result.Add(script[start..i]);
        }
        return result;
    }
}
