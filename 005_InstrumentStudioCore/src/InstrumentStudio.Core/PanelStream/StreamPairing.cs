using System.Security.Cryptography;
using System.Text;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>The first line each side speaks on the stream socket, and the check proving a host is allowed.
/// The host presents its pairing token and the device compares it, refusing on a mismatch. A direct USB link
/// has no way to anchor certificate trust, so possession of the paired token is the proof.</summary>
public static class StreamPairing
{
    public const string Protocol = "VELTEVIK-STREAM/1";
    public const int DefaultPort = 9740;

    public static string Hello(string token) => Protocol + " " + token;

    public static bool TryToken(string line, out string token)
    {
        token = "";
        if (line is null) return false;
        line = line.TrimEnd('\r');
        if (!line.StartsWith(Protocol + " ", StringComparison.Ordinal)) return false;
        token = line[(Protocol.Length + 1)..];
        return token.Length > 0 && token.IndexOf(' ') < 0;
    }

    /// <summary>A refusal line naming its reason.</summary>
    public static string Deny(string reason) => Protocol + " DENY " + reason;

    /// <summary>Compares the presented token to the expected one without timing leaking its value.</summary>
    public static bool TokenMatches(string expected, string presented)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(presented)) return false;
        byte[] a = Encoding.UTF8.GetBytes(expected);
        byte[] b = Encoding.UTF8.GetBytes(presented);
        if (a.Length != b.Length) return false;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}

/// <summary>Six-digit pairing code for a device with no keyboard and no browser: the host shows the digits,
/// the user types them. It expires and dies on use, and five wrong tries close it so it cannot be
/// brute-forced.</summary>
public sealed class PairCode
{
    public const int Length = 6;
    public const int MaxAttempts = 5;

    public PairCode(string code, DateTime expiresUtc)
    {
        Code = code;
        ExpiresUtc = expiresUtc;
    }

    public string Code { get; }
    public DateTime ExpiresUtc { get; }
    public bool Used { get; private set; }
    public int AttemptsLeft { get; private set; } = MaxAttempts;

    /// <summary>Fresh six-digit code, cryptographically random so it cannot be guessed from the clock or the
    /// host's other state.</summary>
    public static string CreateDigits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>Writes the outcome and returns true on an exact match. Already-used stops a replay; expiry and
    /// exhaustion close the code; each miss removes one try.</summary>
    public bool Matches(string presented, DateTime utc, out string error)
    {
        error = "";
        if (Used)
        {
            error = StreamPairing.TokenMatches(Code, presented.Trim())
                ? "That code was already used."
                : "The code does not match.";
            return false;
        }
        if (utc > ExpiresUtc)
        {
            error = "That code has expired.";
            return false;
        }
        if (AttemptsLeft <= 0)
        {
            error = "Too many attempts.";
            return false;
        }
        if (!StreamPairing.TokenMatches(Code, presented.Trim()))
        {
            AttemptsLeft--;
            error = AttemptsLeft <= 0 ? "Too many attempts." : "The code does not match.";
            return false;
        }
        return true;
    }

    /// <summary>Call only after the pairing exchange succeeds. A wrong first message must not burn the code.</summary>
    public void Consume() => Used = true;
}

/// <summary>The one classification every place a pairing code is typed uses, so each shows the same word
/// for the same failure.</summary>
public static class PairDeny
{
    public static string Word(string error)
    {
        if (error.Contains("expired", StringComparison.OrdinalIgnoreCase)) return "expired";
        if (error.Contains("already used", StringComparison.OrdinalIgnoreCase)) return "used";
        if (error.Contains("Too many", StringComparison.Ordinal)) return "attempts";
        return "mismatch";
    }

    public static string Line(string word) => StreamPairing.Deny(word);
}
