using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// One row of an instrument's dataref table (datarefs.json), or one override a panel places on an
/// instance: the sim variable behind a name the script uses, and how its value is converted.
/// </summary>
public sealed class DatarefBinding
{
    /// <summary>The <c>EX.sim</c> key the host fills with the converted value; empty when it fills none.</summary>
    public string? Value { get; set; }
    /// <summary>The sim variable: an X-Plane dataref (it contains '/') or an MSFS name.</summary>
    public string Dataref { get; set; } = "";
    /// <summary>The name the instrument's script uses for it.</summary>
    public string Script { get; set; } = "";
    /// <summary>FLOAT, INT, DOUBLE or STRING.</summary>
    public string Type { get; set; } = "FLOAT";
    /// <summary>How many values the dataref holds (1 = single value).</summary>
    public int Count { get; set; } = 1;
    /// <summary>0 = the whole value; 1, 2, ... = that element of an array dataref.</summary>
    public int Index { get; set; }
    /// <summary>An id of <see cref="DatarefTable.Conversions"/>.</summary>
    public string Conversion { get; set; } = "none";
    /// <summary>The sim an override applies to: a sim code, or "*" or empty for every sim.</summary>
    public string? Sim { get; set; }
    /// <summary>read, write or action.</summary>
    public string Kind { get; set; } = "read";
    /// <summary>Where a write or action goes when it is not <see cref="Dataref"/>.</summary>
    public string? Target { get; set; }
    public double? Scale { get; set; }
    public double? Offset { get; set; }

    [JsonIgnore]
    public bool IsRead => string.IsNullOrWhiteSpace(Kind) || Kind.Trim().Equals("read", StringComparison.OrdinalIgnoreCase);

    /// <summary>The script name this row answers to: <see cref="Script"/>, else the dataref itself.</summary>
    [JsonIgnore]
    public string Match => string.IsNullOrWhiteSpace(Script) ? Dataref : Script;

    /// <summary>The type asked of the sim: an array of <see cref="Count"/> values is "TYPE[n]".</summary>
    [JsonIgnore]
    public string WireType
    {
        get
        {
            var type = string.IsNullOrWhiteSpace(Type) ? "FLOAT" : Type.Trim();
            return Count > 1 && !type.Contains('[') ? $"{type}[{Count}]" : type;
        }
    }

    /// <summary>True when the host delivers this read into <c>EX.sim</c> itself, rather than leaving
    /// the conversion to the script.</summary>
    [JsonIgnore]
    public bool HostOwns => IsRead && !string.IsNullOrWhiteSpace(Value)
                            && !string.Equals(Conversion, "script", StringComparison.OrdinalIgnoreCase);

    /// <summary>The value to send for a write or action: scaled, then offset.</summary>
    public double ApplyWrite(double value) => value * (Scale ?? 1d) + (Offset ?? 0d);
}
