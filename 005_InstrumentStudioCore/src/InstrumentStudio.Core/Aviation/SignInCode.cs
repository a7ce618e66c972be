/*
 * Checks a typed sign-in code and returns the message for its first problem, or null when the code
 * is exactly eight digits.
 */
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Aviation;

/// <summary>Person-facing checks on a typed sign-in code before it is
/// sent.</summary>
public static partial class SignInCode
{
    public const string Empty = "Type the 8-digit code from the email CydeMex sent you.";
    public const string Email = "That is an email address, not a sign-in code. Open the email from CydeMex and type the 8 digits.";
    public const string Format = "That sign-in code is not 8 digits. Open the email from CydeMex and type the 8-digit code.";

    public static string? Error(string? raw)
    {
        // Null counts as empty, and surrounding whitespace is dropped, so " 12345678 " passes.
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return Empty;
        // This runs before the format check so that a pasted email address gets its own message.
        if (s.Contains('@')) return Email;
        if (!EightDigits().IsMatch(s)) return Format;
        return null;
    }

    /// <summary>
    /// Without RegexOptions.ECMAScript, \d also accepts non-ASCII decimal digits.
    /// </summary>
    [GeneratedRegex(@"^\d{8}$")]
    private static partial Regex EightDigits();
}
