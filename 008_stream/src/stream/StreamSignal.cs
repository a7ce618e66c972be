using System.Text.Json;

namespace Veltevik.Stream;

/// <summary>
/// One line of VELTEVIK-STREAM/1 signaling: a JSON object with a string type field t and
/// optional sdp, candidate and mid fields.
/// </summary>
public static class StreamSignal
{
  /// <summary>A signaling line of the given type with the fields it needs. A null field is
  /// left out.</summary>
  public static string Line(string type, string? sdp = null, string? candidate = null, string? mid = null)
  {
    var obj = new Dictionary<string, string> { ["t"] = type };
    if (sdp is not null) obj["sdp"] = sdp;
    if (candidate is not null) obj["candidate"] = candidate;
    if (mid is not null) obj["mid"] = mid;
    return JsonSerializer.Serialize(obj);
  }

  /// <summary>
  /// Reads a signaling line. Missing string fields come back empty; mid falls back to the
  /// name field. Returns false with an error when the line is not JSON, has no string t,
  /// or names an unknown type.
  /// </summary>
  public static bool TryParse(string line,
    out string type, out string sdp, out string candidate, out string mid,
    out string? error)
  {
    mid = candidate = sdp = type = "";
    error = null;
    try
    {
      using var document = JsonDocument.Parse(line);
      var root = document.RootElement;
      if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("t", out var hw) || hw.ValueKind != JsonValueKind.String)
      {
        error = "Signaling needs a string field t.";
        return false;
      }
      type = hw.GetString() ?? "";
      sdp = Text(document.RootElement, "sdp");
      candidate = Text(document.RootElement, "candidate");
      mid = Text(document.RootElement, "mid");
      if (mid.Length == 0) mid = Text(document.RootElement, "name");
      switch (type)
      {
        case "decoder" or "key":
          break;
        case "offer" or "answer" or "candidate":
          break;
        default:
          error = "Unknown signaling t '" + type + "'.";
          return false;
      }
      return true;
    }
    catch (JsonException ex)
    {
      error = "Signaling is not JSON: " + ex.Message;
      return false;
    }
  }

  private static string Text(JsonElement el, string name)
  {
    if (!el.TryGetProperty(name, out var hw) || hw.ValueKind != JsonValueKind.String) return "";
    return hw.GetString() ?? "";
  }
}
