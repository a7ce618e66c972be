namespace InstrumentStudio.Core;

/// <summary>
/// The comm radio receive/transmit switches and the GPS failure, as the GNS 430 and 530 read them
/// on MSFS: L: variables, one set per unit. Both the MSFS link and the mock flight publish through here.
/// </summary>
public static class MsfsComAudio
{
    static readonly string[] Units = { "GNS430", "GNS530" };

    /// <summary>Writes the receive and transmit flags of COM <paramref name="n"/> to both units.</summary>
    public static void PublishCom(Action<string, object> set, int n, int rx, int tx)
    {
        foreach (var unit in Units)
        {
            set($"L:VELTEVIK_{unit}_COM{n}_RX", rx);
            set($"L:VELTEVIK_{unit}_COM{n}_TX", tx);
        }
    }

    /// <summary>Writes the GPS failure flag (1 failed, 0 working) to both units.</summary>
    public static void PublishGpsFail(Action<string, object> set, int fail)
    {
        foreach (var unit in Units)
            set($"L:VELTEVIK_{unit}_GPS_FAIL", fail);
    }

    /// <summary>
    /// Whether a seat is transmitting on radio <paramref name="radio"/> (0 COM1, 1 COM2), from the
    /// PILOT/COPILOT TRANSMITTING and TRANSMITTER TYPE simvars (type 0 COM1, 1 COM2, 2 COM3, 4 none).
    /// Null while neither seat has reported both.
    /// </summary>
    public static bool? RadioTransmitting(bool pilotTx, bool pilotTxSeen, bool pilotTypeSeen, double pilotType,
        bool copilotTx, bool copilotTxSeen, bool copilotTypeSeen, double copilotType, int radio)
    {
        bool? Seat(bool tx, bool txSeen, bool typeSeen, double type) =>
            txSeen && typeSeen ? tx && (int)Math.Round(type) == radio : null;
        var pilot = Seat(pilotTx, pilotTxSeen, pilotTypeSeen, pilotType);
        var copilot = Seat(copilotTx, copilotTxSeen, copilotTypeSeen, copilotType);
        if (pilot is null && copilot is null) return null;
        return pilot == true || copilot == true;
    }

    /// <summary>
    /// The receive and transmit flags to publish for one radio from what MSFS reports: nothing while
    /// the radio has no frequency or its COM STATUS is not 0 (working); transmit follows the seats
    /// when they are known, else the radio's own COM TRANSMIT.
    /// </summary>
    public static (int Rx, int Tx) FromPublished(bool receive, bool transmit, double frequencyHz, double? status, bool? transmitting)
    {
        bool working = frequencyHz > 0 && (status is null || status == 0);
        if (!working) return (0, 0);
        return (receive ? 1 : 0, (transmitting ?? transmit) ? 1 : 0);
    }
}
