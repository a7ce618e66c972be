namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// One named <c>hw_*_add</c> component of an instrument: its name, the function that
/// declared it and the signals its kind needs a pin for.
/// </summary>
public sealed record HwDeclaration(string Name, string Kind, IReadOnlyList<string> Signals)
{
    /// <summary>The kind as read: <c>hw_button_array_add</c> is "button array".</summary>
    public string KindText
    {
        get
        {
            string k = Kind;
            if (k.StartsWith("hw_", StringComparison.Ordinal)) k = k[3..];
            if (k.EndsWith("_add", StringComparison.Ordinal)) k = k[..^4];
            return k.Replace('_', ' ');
        }
    }
}
