namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// Explains a error opening a .veltevik in words a person can do something with.
/// </summary>
public static class OpenErrors
{
    /// <summary>
    /// A protected package with no record of a purchase here. SealedPackage raises the missing license
    /// as InvalidDataException with this text; a reflection call wraps the thrower's exception in a
    /// TargetInvocationException, so the check looks one step in either way.
    /// </summary>
    public const string MissingOnThisComputer = "No purchase for ";

    public static string Describe(string path, Exception ex)
    {
        var file = Path.GetFileName(path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
        var inner = ex is System.Reflection.TargetInvocationException t ? (t.InnerException ?? ex) : ex;
        var reason = inner switch
        {
            FileNotFoundException => "The file is not an instrument package, or it no longer exists.",
            InvalidDataException d when d.Message.StartsWith(MissingOnThisComputer, StringComparison.Ordinal) =>
                "This pack is packaged and protected, and no purchase for it was found on this computer." +
                "\n\nChoose Activate with code… and type the code from your purchase (it looks like VELTEVIK-XXXX-XXXX-XXXX). Choose Enter order code… if you already have a .sislic file for this pack. Choose Buy in store if you still need to buy it.",
            InvalidDataException d when d.Message.Contains("signature is not valid", StringComparison.Ordinal) =>
                "The file was signed by a different key than this Studio trusts (a different publisher key or test " +
                "trust root). A file from a test kit only opens in a Studio started by that kit's Start-Test " +
                "script.\n\n" + d.Message,
            System.Security.Cryptography.CryptographicException =>
                "The packaged and protected pack could not be decrypted with this purchase. It may be damaged, " +
                "or it was packaged and protected with a different publisher key.",
            InvalidDataException d => d.Message,
            _ => string.IsNullOrWhiteSpace(inner.Message) ? inner.GetType().Name : inner.Message,
        };
        // Trust is unconfigured or can't be read — say so too, because that reason is not what was
        // wrong with the file.
        return "Could not open " + file + ".\n\n" + reason + (TrustRoot.Status is { } why ? "\n\n" + why : "");
    }

    /// <summary>Unwraps TargetInvocationException then tests exactly the message SealedPackage
    /// sets for a pack with no purchase here. Everything else is a different failure.</summary>
    public static bool IsNoLicense(Exception ex)
    {
        var inner = ex is System.Reflection.TargetInvocationException t ? (t.InnerException ?? ex) : ex;
        return inner is InvalidDataException d && d.Message.StartsWith(MissingOnThisComputer, StringComparison.Ordinal);
    }

    /// <summary>header.packageId of a sealed .veltevik; null if the file is not one or cannot be read.</summary>
    public static string? PackageIdOf(string path)
    {
        try
        {
            return File.Exists(path) && SealedPackage.IsSealed(path) ? SealedPackage.Read(path).Header.packageId : null;
        }
        catch { return null; }
    }
}
