namespace InstrumentStudio.Core;

/// <summary>How Studio talks to a simulator it reaches at a host and port.</summary>
public enum SimProtocol
{
    /// <summary>X-Plane's own UDP dataref protocol (RREF/DREF), port 49000 by default.</summary>
    XPlaneUdp,
    /// <summary>The Studio plugin inside X-Plane, over TCP 4730.</summary>
    XPlanePlugin,
}
