/*
 * Holds the metadata recorded beside a firmware backup image, as a mutable class whose string
 * properties start empty rather than null.
 */
using System.IO.Compression;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text.Json;

namespace InstrumentStudio.Core.Hardware;

/// <summary>Metadata written beside every firmware backup image.</summary>
public sealed class FirmwareBackupInfo
{
    public string Controller { get; set; } = "";
    public string Port { get; set; } = "";
    public string Chip { get; set; } = "";
    public string Mac { get; set; } = "";
    public long FlashSize { get; set; }
    public string FlashSizeHex { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Date { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// Unlike the other strings, this starts as the esptool read command unless a caller sets
    /// another value.
    /// </summary>
    public string Tool { get; set; } = "esptool read_flash";
}
