using System;

namespace InstrumentStudio.Core.Samples
{
/// <summary>What the first-run screen chose: the instruments folder and which samples to install.</summary>
public sealed class FirstRunRecord
{
    public DateTime CompletedUtc { get; set; }
    public string InstrumentsFolder { get; set; } = "";
    public bool InstallSamples { get; set; } = true;
    public bool InstallPremium { get; set; } = true;
}
}
