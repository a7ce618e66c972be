namespace InstrumentStudio.Core.FlightPlans;

/// <summary>
/// Telling a flight sim that a plan was saved, as one decision with no window in it.
/// </summary>
public static class MsfsPlanApply
{
    /// <summary>
    /// What happens after the .pln is written. MSFS 2020 is not driven at all: the file waits
    /// for the World Map Load/Save page. MSFS 2024 gets the route over SimConnect
    /// (Live.Sim.SendRoute), and once that send succeeds the EFB is told which fixes to expect.
    /// </summary>
    public static void Apply(Action<Action> onSim, Action<string> log, GarminFpl plan, string path,
        string product, MsfsFlow.Where where, int? camera)
    {
        var atSend = MsfsFlow.AtSend(where, camera);
        log("MSFS send state: " + MsfsFlow.Describe(atSend, camera) + (string.IsNullOrWhiteSpace(product) ? "." : " Product " + product + "."));

        if (!(product?.Contains("2024", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            log("Flight Plan Bridge does not load the G1000 on MSFS 2020. The .pln was saved at " + path + ". Load it from the World Map Load/Save page. FlightPlanLoad and the legacy GPS list were not called.");
            return;
        }

        if (!Live.Sim.IsOpen)
        {
            log("MSFS 2024 is not connected, so the EFB was not told about " + path + ".");
            return;
        }

        var json = MsfsRouteMessage.ToJson(plan);
        var idents = plan.Points.Where(p => p.HasPosition).Select(p => p.Ident).ToList();
        onSim(() =>
        {
            var result = Live.Sim.SendRoute(json);
            log(result switch
            {
                null => "MSFS 2024 is not connected, so VELTEVIK_ROUTE_LOAD was not sent.",
                0 => "Sent VELTEVIK_ROUTE_LOAD for " + path + " (" + json + "). Waiting for "
                     + "VELTEVIK_ROUTE_ACK from the EFB app.",
                var hr => "VELTEVIK_ROUTE_LOAD failed, code 0x" + ((uint)hr).ToString("X8") + ". The EFB app may be missing, or this SimConnect.dll has no Comm Bus.",
            });
            if (result == 0)
            {
                Live.Sim.ExpectEfb(idents);
            }
        });
    }
}
