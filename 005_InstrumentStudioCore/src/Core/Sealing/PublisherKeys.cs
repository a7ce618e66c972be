using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// The publisher's half of content protection (from 0.97.0).
///
/// A package's slots open under a content key DERIVED from the publisher's
/// key and the package id: the content key is per-package, so each buyer
/// receives exactly one.
///
/// The derivation is public — anyone holding the publisher key can compute
/// a package's content key offline.
/// </summary>
public static partial class PublisherKeys
{
    // lowercase letters, digits and dashes, starting with a letter or digit
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,31}$")]
    private static partial Regex IdRx();
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$")]
    private static partial Regex NameRx();

    public static string ValidateId(string? publisherId)
    {
        var id = (publisherId ?? "").Trim();
        if (!IdRx().IsMatch(id)) throw new ArgumentException(
            "A publisher id is 2 to 32 lowercase letters, digits or dashes.");
        return id;
    }

    public static bool IsValidPackName(string? name) => NameRx().IsMatch(name ?? "");

    /// <summary>A package is mine when its id reads MINE.NAME.</summary>
    public static bool Owns(string publisherId, string? packageId)
    {
        if (packageId is null || !packageId.StartsWith(publisherId + ".", StringComparison.Ordinal))
            return false;
        return IsValidPackName(packageId[(publisherId.Length + 1)..]);
    }

    public static string NewPackageId(string publisherId) =>
        $"{ValidateId(publisherId)}.{Guid.NewGuid():N}";

    /// <summary>A package id's suggested name, from a title.</summary>
    public static string Slug(string? text)
    {
        var s = Regex.Replace((text ?? "").ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        if (s.Length > 64) s = s[..64].TrimEnd('-');
        return s.Length == 0 ? "pack" : s;
    }

    /// <summary>
    /// A package's content key, derived from the publisher's key and the
    /// package id. Same inputs always give the same key, so either the
    /// publisher key or this key opens the package's slots.
    /// </summary>
    public static byte[] ContentKey(byte[] publisherKey, string packageId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, publisherKey, 32,
            Encoding.UTF8.GetBytes(packageId),
            Encoding.UTF8.GetBytes("sispkg.content.v2"));
}
