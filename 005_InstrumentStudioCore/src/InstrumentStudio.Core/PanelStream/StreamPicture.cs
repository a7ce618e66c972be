using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>What the encoder spends on a budget, held as data so the budget lives in one inspectable place
/// instead of in the redraw timer.</summary>
public static class StreamPicture
{
    public const int RateControlQuality = 3;
    public const int RateControlCbr = 0;

    /// <summary>The quality setting used while rate control is quality.</summary>
    public const int Quality = 90;
    public const int SteadyQp = 18;
    public const int MinQp = 18;
    public const int MaxQp = 18;
    public const int CbrMinQp = 8;
    public const int CbrMaxQp = 51;

    /// <summary>MediaCodec content type: a panel is instruments and a fixed background, not a video.</summary>
    public const int ContentFixedCamera = 1;

    /// <summary>The fallback GOP in seconds, at whatever cadence is set. The hard refresh has to be finite so a
    /// lost frame cannot live forever.</summary>
    public const int GopSeconds = 30;

    public static int GopFrames(int framesPerSecond) => Math.Max(1, framesPerSecond) * GopSeconds;

    /// <summary>The floor keeps a fast survey from choking.</summary>
    public const int FloorBitrate = 6_000_000;

    /// <summary>A requested bitrate held between the floor and the 12 Mbit/s cap of one device.</summary>
    public static int CapBitrate(int requested) => Math.Clamp(requested, FloorBitrate, 12_000_000);

    /// <summary>Picture decisions that depend only on the measured state of the stream. Returns the encoder
    /// picture (min, max, rate) and whether the bitrate must reach the live encoder, which it must whenever
    /// rate control is not quality.</summary>
    public static (int minimum, int maximum, int rate, bool sendBitrate) Program(StreamRateGuard guard)
    {
        var picture = guard.Picture();
        return (picture.minQp, picture.maxQp, picture.rateControl, picture.rateControl != RateControlQuality);
    }

    /// <summary>True when measured output is over 1.2x its estimate. A nonpositive estimate declares no
    /// budget, so a measurement with no promise is never a reading.</summary>
    public static bool OverBudget(long measuredBitsPerSecond, int estimate)
        => estimate > 0 && measuredBitsPerSecond > estimate * 6L / 5L;

    public static string Describe(int framesPerSecond, int maxBitrate, string rate)
        => "encoder rc=" + rate + " quality=" + Quality + " qp=" + MinQp + "-" + MaxQp
           + " gop=" + GopFrames(framesPerSecond) + " max=" + maxBitrate + " chroma=nv12 content=fixed-camera";
}

/// <summary>Switches rate control between pinned-QP quality and CBR. Quality holds while the measured rate
/// stays within its estimate; a rate over budget for <see cref="OverSeconds"/> seconds hands authority to
/// CBR, and a rate well under budget for <see cref="UnderSeconds"/> seconds hands it back.</summary>
public sealed class StreamRateGuard
{
    public const int OverSeconds = 3;

    /// <summary>How long the measured rate must stay under eighty percent of the estimate before quality is
    /// returned. Longer than the over-budget wait so the mode does not flicker.</summary>
    public const int UnderSeconds = 5;

    /// <summary>The authority. Quality by default, so a static panel converges pixel-perfect. Only a sustained
    /// over-budget reading hands it to CBR.</summary>
    public string Mode { get; private set; } = "quality";
    public bool QpPinned => Mode == "quality";

    /// <summary>The picture the setting now selects. Quality pins both bounds at the floor.</summary>
    public (int minQp, int maxQp, int rateControl) Picture()
        => Mode == "cbr"
            ? (StreamPicture.CbrMinQp, StreamPicture.CbrMaxQp, StreamPicture.RateControlCbr)
            : (StreamPicture.MinQp, StreamPicture.MaxQp, StreamPicture.RateControlQuality);

    /// <summary>Feed one second of the measured wire rate. Leaving quality takes three seconds in a row
    /// over budget; returning takes five seconds in a row below eighty percent; anything between resets the
    /// count.</summary>
    public void Observe(long measuredBitsPerSecond, int estimate)
    {
        if (Mode == "quality")
        {
            _under = 0;
            if (StreamPicture.OverBudget(measuredBitsPerSecond, estimate)) _over++;
            else _over = 0;
            if (_over >= OverSeconds)
            {
                Mode = "cbr";
                _over = 0;
            }
            return;
        }

        _over = 0;
        if (estimate > 0 && measuredBitsPerSecond < estimate * 8L / 10L) _under++;
        else _under = 0;
        if (_under >= UnderSeconds)
        {
            Mode = "quality";
            _under = 0;
        }
    }

    private int _over, _under;
}

/// <summary>The one sentence a headless stream keeps up to date. Peer states mirror the native enum order,
/// and nothing is claimed until there is an answer.</summary>
public static class StreamStatus
{
    public const int PeerNew = 0;
    public const int PeerConnecting = 1;
    public const int PeerConnected = 2;
    public const int PeerDisconnected = 3;
    public const int PeerFailed = 4;
    public const int PeerClosed = 5;

    public static string Line(int peerState, long sent, string encoderError, bool running, string lastError)
    {
        if (lastError is { Length: > 0 } && !running) return "The picture did not start. " + lastError;
        if (peerState is PeerDisconnected or PeerFailed or PeerClosed)
            return sent > 0 ? "The device disconnected." : "The device disconnected before the picture started.";
        if (!string.IsNullOrEmpty(encoderError) && peerState == PeerConnected)
            return PairingCopy.ConnectedNotEncoded(encoderError);
        if (peerState == PeerConnected && sent > 0) return "Sending.";
        if (peerState == PeerConnected) return "The device is connected. Starting the picture.";
        if (peerState >= PeerNew) return "Waiting for the device to connect.";
        return running ? "Waiting for the device." : "Not started.";
    }
}

/// <summary>The one log line about a touch: where it landed, what it hit, and whether it was taken.</summary>
public static class StreamTouch
{
    public static string Line(StreamCommand command, string hit, bool took)
    {
        string name = string.IsNullOrWhiteSpace(hit) ? "none" : hit.Trim();
        return "input " + command.Kind
            + " x=" + Math.Round(command.X).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " y=" + Math.Round(command.Y).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " down=" + (command.Down ? "true" : "false")
            + " hit=" + name
            + " took=" + (took ? "true" : "false");
    }

}
