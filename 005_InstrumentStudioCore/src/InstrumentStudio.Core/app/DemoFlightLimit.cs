using System;

namespace InstrumentStudio.Core.App;

/// <summary>
/// Demo Flight: a sealed instrument that has never been bought may run for 15 minutes.
/// After that the instrument falls back to the basic watermarked preview output.
/// </summary>
public static class DemoFlightLimit
{
    /// <summary>How long the instrument runs before it expires.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromMinutes(15);

    /// <summary>What the instrument's output slot says once the clock reads out.</summary>
    public const string EndedNotice = "Demo Flight is over (15 minutes). Buy this instrument to keep it, or enter your order code.";

    /// <summary>One line for the My Instruments note, beside the watermark one.</summary>
    public const string LicenseNote = "Demo Flight, a live try of a sealed instrument you have not purchased, lasts 15 minutes on every tier, then shows the watermarked preview.";
}
