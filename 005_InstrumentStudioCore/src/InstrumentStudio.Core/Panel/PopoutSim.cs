namespace InstrumentStudio.Core.Panel;

/// <summary>The sims whose cockpit screens can be popped out into their own windows.</summary>
public enum PopoutSim
{
    Msfs,
    XPlane
}
