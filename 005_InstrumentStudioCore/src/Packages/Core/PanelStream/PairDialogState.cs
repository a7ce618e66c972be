namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// What the pairing dialog is doing right now.
///
/// The dialog has two halves: entering the six digits, and granting access.
/// Once the PC has timed out, Allow must not be offered, because pressing it
/// would grant nothing.
/// </summary>
public sealed class PairDialogState
{
    private int _timeout;

    /// <summary>The dialog's current phase.</summary>
    public string Phase { get; private set; } = "code";

    /// <summary>The Allow button — the thing that grants a device control of the PC.</summary>
    public bool AllowVisible { get; private set; }

    /// <summary>Whether the Allow button can be pressed.</summary>
    public bool AllowEnabled { get; private set; } = true;

    /// <summary>One line of what someone should read, and ONE only.</summary>
    public string Message { get; private set; } = "";

    /// <summary>The timeout arrives on a connection thread.</summary>
    public void NoteTimeout() => Interlocked.Exchange(ref _timeout, 1);

    /// <summary>(Re)fetches a code: fresh expiry, fresh tries.</summary>
    public void BeginCode()
    {
        Interlocked.Exchange(ref _timeout, 0);
        Phase = "code";
        AllowEnabled = true;
        AllowVisible = false;
        Message = "";
    }

    /// <summary>The device has the code and can enter it.</summary>
    public void BeginAttempt()
    {
        Interlocked.Exchange(ref _timeout, 0);
        Phase = "prompt";
        AllowEnabled = true;
        AllowVisible = true;
        Message = "The device entered the code.";
    }

    public void TimedOut()
    {
        Phase = "timeout";
        AllowEnabled = false;
        AllowVisible = false;
        Message = "Timed out. The PC did not allow the connection.";
    }

    public void Allowed()
    {
        Phase = "allowed";
        AllowVisible = false;
        AllowEnabled = false;
        Message = "Allowed. Starting the picture.";
    }

    /// <summary>
    /// One UI tick. Returns true when the dialog is done and should close.
    ///
    /// Kept out of the window so a test can make every move the dialog makes.
    /// </summary>
    public bool OnTick(bool pictureFlowing, string codeLine, string statusLine)
    {
        // Once a timeout, Allow must never be offered again.
        if (Volatile.Read(ref _timeout) == 1)
            TimedOut();

        if (pictureFlowing)
            return true;

        // ALLOWED is proved by frames, not by the device's say-so. If video
        // never flows, surface the stream's own status.
        if (Phase == "allowed")
        {
            if (IsTrouble(statusLine))
            {
                Phase = "code";
                AllowEnabled = true;
                AllowVisible = false;
                Message = statusLine;
            }
            return false;
        }

        // A PC timeout stays on one line: the reason and what to do next.
        if (Phase == "timeout")
        {
            string fresh = string.IsNullOrWhiteSpace(codeLine)
                ? "Choose New code."
                : codeLine.Trim();
            Message = "Timed out. The PC did not allow the connection.\n" + fresh;
            return false;
        }

        // The prompt and its caution stay put until the picture flows.
        if (Phase == "prompt")
            return false;

        // A refused code keeps its own wording.
        if (!AllowVisible && !string.IsNullOrEmpty(codeLine))
            Message = codeLine;

        // Only a settled refusal may replace it.
        if (!AllowVisible && IsTrouble(statusLine))
            Message = statusLine;

        return false;
    }

    /// <summary>
    /// A settled refusal or failure in the stream's status line.
    /// </summary>
    private static bool IsTrouble(string statusLine)
        => statusLine.Contains("did not", StringComparison.Ordinal)
        || statusLine.Contains("not being encoded", StringComparison.Ordinal)
        || statusLine.Contains("disconnected", StringComparison.Ordinal);
}
