using System;
using System.Text;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Hardware;

/// Turns esptool's raw output into log lines: carriage returns, newlines and backspaces end a
/// line, other control characters are dropped, progress is logged once per ten percent, and a
/// line equal to the one before is not repeated.
public sealed class EsptoolOutput
{
    private readonly Action<string> _log;
    private readonly StringBuilder _cur = new();
    private int _lastPct = -1;
    private string _lastLine = "";

    public EsptoolOutput(Action<string> log) => _log = log;

    public void Feed(string s) => Feed(s.ToCharArray(), s.Length);

    public void Feed(char[] buf, int n)
    {
        for (var i = 0; i < n; i++)
        {
            var c = buf[i];
            if (c is '\r' or '\n' or '\b') Flush();
            else if (!char.IsControl(c) || c == '\t') _cur.Append(c);
        }
    }

    /// The percentage in "(42 %)", or -1 when the line has none.
    public static int Percent(string s)
    {
        var m = Regex.Match(s, @"\((\d{1,3})\s*%\)");
        return m.Success ? int.Parse(m.Groups[1].Value) : -1;
    }

    public void Flush()
    {
        var line = _cur.ToString().Trim();
        _cur.Clear();
        if (line.Length == 0) return;
        var pct = Percent(line);
        if (pct >= 0)
        {
            if (_lastPct >= 0 && ((pct / 10 == _lastPct / 10 && pct != 100) || pct == _lastPct)) return;
            _lastPct = pct;
        }
        if (line == _lastLine) return;
        _lastLine = line;
        _log(line);
    }
}
