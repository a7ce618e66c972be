using System.Globalization;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>
/// MSFS reports what the sim is doing through flow events and its camera state.
/// This is where that reading becomes a decision, kept out of the window so it can be tested.
/// </summary>
public static class MsfsFlow
{
    /// <summary>The flow event, camera state and receive id numbers the sim reports.</summary>
    public const int None = 0;
    public const int BackToMainMenu = 9;
    public const int FlightStart = 14;
    public const int FlightEnd = 15;
    public const int CameraCockpit = 2;
    public const int CameraWorldMap = 10;
    public const int CameraWorldMapIdle = 30;
    public const int CameraWorldMapTransition = 33;
    public const int CameraHangar = 12;
    public const int RecvId = 39;
    public const int RecvIdDocs = 40;

    /// <summary>Where the simulator believes it is, from its own flow events.</summary>
    public enum Where
    {
        /// <summary>No flow event seen yet, for example right after the SimConnect handshake.</summary>
        Unknown,

        /// <summary>FLIGHT_START reached: a flight is loaded and running.</summary>
        InFlight,

        /// <summary>World Map, hangar or the menus: no flight is running.</summary>
        NotInFlight
    }

    /// <summary>
    /// What a flow event means for the flight. An unfamiliar number keeps the previous reading
    /// rather than guessing.
    /// </summary>
    public static Where Apply(Where current, int flowEvent)
    {
        if (flowEvent == FlightStart)
        {
            return Where.InFlight;
        }

        if (flowEvent == FlightEnd || flowEvent == BackToMainMenu)
        {
            return Where.NotInFlight;
        }

        return current;
    }

    /// <summary>The World Map camera states.</summary>
    public static bool IsWorldMap(int camera)
        => camera == CameraWorldMap || camera == CameraWorldMapIdle || camera == CameraWorldMapTransition;

    /// <summary>
    /// Camera states that are not a flight: the World Map, the hangar and the other
    /// pre-flight cameras.
    /// </summary>
    public static bool IsPreFlight(int camera)
        => camera is 11 or 12 or 32 or 35 || IsWorldMap(camera);

    /// <summary>Names an FLOW_EVENT_ID the way the SDK writes it, and keeps every other number intact.</summary>
    public static string Name(int flowEvent) => flowEvent switch
    {
        FlightStart => "FLIGHT_START",
        FlightEnd => "FLIGHT_END",
        BackToMainMenu => "BACK_TO_MAIN_MENU",
        _ => "flow " + flowEvent.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>One line for the log: where the sim is and why.</summary>
    public static string Describe(Where where, int? camera)
    {
        var cam = camera?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
        var state = where switch { Where.InFlight => "in flight", Where.NotInFlight => "not in flight", _ => "unknown" };
        if (camera is { } c && IsWorldMap(c))
        {
            return state + " (World Map, camera " + cam + ")";
        }

        if (camera is { } p && IsPreFlight(p))
        {
            return state + " (pre-flight, camera " + cam + ")";
        }

        return state + " (camera " + cam + ")";
    }

    /// <summary>
    /// Where the sim is at the moment of sending: a pre-flight camera means no flight is
    /// running, whatever the flow events said.
    /// </summary>
    public static Where AtSend(Where flow, int? camera)
        => camera is { } c && IsPreFlight(c) ? Where.NotInFlight : flow;
}
