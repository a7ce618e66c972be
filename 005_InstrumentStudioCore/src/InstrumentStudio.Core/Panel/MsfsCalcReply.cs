namespace InstrumentStudio.Core;

/// <summary>
/// Converts the gauge's calculator verdict into the reply the variables tool expects: status 1 with the value and text when the
/// simulator evaluated the expression, status 2 when it did not.
/// </summary>
public static class MsfsCalcReply
{
    public readonly record struct Reply(int Status, double Value, string Text);

    public static Reply FromGauge(bool executed, double number, string? text)
    {
        if (!executed) return new Reply(2, 0, "");                                       // MSFS never evaluated it
        return new Reply(1, number, text ?? "");
    }
}
