namespace InstrumentStudio.Core;

/// <summary>Everything a simulator or hardware sent in, in the order it came, for
/// the Panels tab -> Input line log. A debugging aid: the line number is where
/// messages are going wrong, and a daily driver left running must stay small.</summary>
///
/// <para>Oldest lines fall off once the capacity is reached. Plain text, so it can be
/// selected and copied.</para>
public sealed class InputLineLog
{
    private readonly Queue<string> _lines = new();

    public InputLineLog(int capacity = 500)
    {
        Capacity = Math.Max(1, capacity);
    }

    public int Capacity { get; }
    public int Count => _lines.Count;
    public IReadOnlyCollection<string> Lines => _lines;

    public static string Format(DateTime time, string controller, string link, string line)
        => $"{time:HH:mm:ss.fff}  {(string.IsNullOrWhiteSpace(controller) ? "(unnamed controller)" : controller)} [{link}]  {line}";

    /// <summary>Adds a line, drops the oldest past the capacity, and returns the formatted text.</summary>
    public string Add(DateTime time, string controller, string link, string line)
    {
        var text = Format(time, controller, link, line);
        _lines.Enqueue(text);
        while (_lines.Count > Capacity) _lines.Dequeue();
        return text;
    }

    public void Clear() => _lines.Clear();

    /// <summary>Every line, newest last, as one block of text for the clipboard.</summary>
    public string ClipboardText()
        => string.Join(Environment.NewLine, _lines) + (_lines.Count > 0 ? Environment.NewLine : "");

    /// <summary>The whole log as one string, newest last.</summary>
    public string Text()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var line in _lines) sb.Append(line).Append('\n');
        return sb.ToString();
    }
}
