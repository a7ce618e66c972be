namespace InstrumentStudio.Core;

/// <summary>What is remembered about one sim.</summary>
public sealed class SimBinding
{
    /// <summary>The last place this sim was seen.</summary>
    public SimEndpoint? Endpoint { get; set; }

    public bool AutoConnect { get; set; }

    /// <summary>True when a sighting is this sim: the same id, or the same address and
    /// port and protocol.</summary>
    public bool Matches(SimEndpoint seen)
    {
        if (Endpoint is null) return false;

        if (!string.IsNullOrWhiteSpace(Endpoint.Id)
            && string.Equals(Endpoint.Id, seen.Id, StringComparison.OrdinalIgnoreCase))
            return true;

        return string.Equals(Endpoint.Host, seen.Host, StringComparison.OrdinalIgnoreCase)
            && Endpoint.Port == seen.Port
            && Endpoint.Protocol == seen.Protocol;
    }
}
