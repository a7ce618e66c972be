/*
 * Collects counters for one streaming session, which the pipeline's stages update through the Note
 * methods. Counts change through Interlocked, while the last timings, send code, peer state and
 * texts are plain writes. Snapshot copies the values into an immutable record. The record prints a
 * one-line summary and can explain why nothing has been sent yet. StreamDrop reads a peer state
 * and a sent count to describe a session that ended after frames went out.
 */
using System.Threading;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>Counters for one streaming session.</summary>
public sealed class StreamDiagnostics
{
    public long Rendered;
    public long Repeated;
    public long Converted;
    public long DroppedStale;
    public long Encoded;
    public long Sent;
    public long SendFailures;
    public int LastSendCode;
    /// <summary>
    /// -1 stands for no peer state reported yet. IdleNote treats any negative value as no peer.
    /// </summary>
    public int PeerState = -1;
    public long KeyframeRequests;
    public long InputApplied;
    public long InputReleased;
    public long AuthFailures;
    public long RemoteBitrate;
    public double LastRenderMs;
    public double LastConvertMs;
    public double LastEncodeMs;
    public double LastSendMs;
    public string EncoderName = "";
    public string EncoderError = "";
    public string ScriptError = "";
    public int ForceKeyframeHresult;

    /// <summary>
    /// Interlocked.Read keeps each 64-bit counter from being torn on 32-bit platforms. The snapshot
    /// as a whole is not taken atomically, so its fields can come from slightly different moments.
    /// </summary>
    public StreamDiagnosticSnapshot Snapshot() => new(
        Interlocked.Read(ref Rendered),
        Interlocked.Read(ref Repeated),
        Interlocked.Read(ref Converted),
        Interlocked.Read(ref DroppedStale),
        Interlocked.Read(ref Encoded),
        Interlocked.Read(ref Sent),
        Interlocked.Read(ref SendFailures),
        LastSendCode,
        PeerState,
        Interlocked.Read(ref KeyframeRequests),
        Interlocked.Read(ref InputApplied),
        Interlocked.Read(ref InputReleased),
        Interlocked.Read(ref AuthFailures),
        Interlocked.Read(ref RemoteBitrate),
        LastRenderMs,
        LastConvertMs,
        LastEncodeMs,
        LastSendMs,
        EncoderName,
        EncoderError,
        ForceKeyframeHresult);

    public void NoteRender(double ms) { Interlocked.Increment(ref Rendered); LastRenderMs = ms; }
    public void NoteRepeat() => Interlocked.Increment(ref Repeated);
    public void NoteConvert(double ms) { Interlocked.Increment(ref Converted); LastConvertMs = ms; }
    public void NoteDrop() => Interlocked.Increment(ref DroppedStale);
    public void NoteEncode(double ms) { Interlocked.Increment(ref Encoded); LastEncodeMs = ms; }
    /// <summary>
    /// A successful send resets LastSendCode to 0. A nonzero code therefore means the latest noted
    /// send outcome was a failure.
    /// </summary>
    public void NoteSend(double ms) { Interlocked.Increment(ref Sent); LastSendMs = ms; LastSendCode = 0; }
    public void NoteSendFailure(int code) { Interlocked.Increment(ref SendFailures); LastSendCode = code; }
    public void NotePeer(int state) => PeerState = state;
    public void NoteKeyframe() => Interlocked.Increment(ref KeyframeRequests);
    public void NoteInput() => Interlocked.Increment(ref InputApplied);
    public void NoteRelease() => Interlocked.Increment(ref InputReleased);
    public void NoteAuthFailure() => Interlocked.Increment(ref AuthFailures);
    /// <summary>
    /// Exchange stores the latest reported bitrate rather than adding it to the old one.
    /// </summary>
    public void NoteBitrate(long bits) => Interlocked.Exchange(ref RemoteBitrate, bits);
}

/// <summary>The same counters at one instant, safe to compare and to print.</summary>
public readonly record struct StreamDiagnosticSnapshot(
    long Rendered, long Repeated, long Converted, long DroppedStale,
    long Encoded, long Sent, long SendFailures, int LastSendCode, int PeerState,
    long KeyframeRequests, long InputApplied, long InputReleased, long AuthFailures,
    long RemoteBitrate, double LastRenderMs, double LastConvertMs, double LastEncodeMs,
    double LastSendMs, string EncoderName, string EncoderError, int ForceKeyframeHresult)
{
    /// <summary>
    /// The line leaves out the input, auth, bitrate and timing fields.
    /// </summary>
    public string Line() => "rendered=" + Rendered + " repeated=" + Repeated
        + " converted=" + Converted + " encoded=" + Encoded + " sent=" + Sent
        + " sendFailures=" + SendFailures + " sendCode=" + LastSendCode
        + " peer=" + PeerState + " keyframes=" + KeyframeRequests
        + " skipped=" + DroppedStale + " encoder=" + EncoderName + " error=" + EncoderError;

    /// <summary>Why Sent is still 0, when the counters can say.</summary>
    public string? IdleNote()
    {
        // There is no note once a peer state has been reported, anything has been encoded or sent,
        // or an encoder error exists.
        if (PeerState >= 0 || Encoded > 0 || Sent > 0 || EncoderError.Length > 0) return null;
        // With Rendered=5, Converted=0, PeerState=-1 and Encoded=0, the result is the waiting
        // note. If nothing has been rendered or converted yet, the pipeline has not started, so
        // the result is null.
        return Rendered < 1 && Converted < 1
            ? null
            : "encode is waiting because no peer is connected";
    }
}

/// <summary>Why a streamed session ended, read from its counters.</summary>
public static class StreamDrop
{
    /// <summary>
    /// Gives a message only when frames were sent and the peer state is anything but 2. For
    /// example, peerState=3 with sent=40 gives a message, while sent=0 gives null whatever the
    /// state.
    /// </summary>
    public static string? AfterPicture(int peerState, long sent)
    {
        return sent > 0 && peerState != 2
            ? "peer left after frames were sent (peer=" + peerState + " sent=" + sent
              + "). The cause is not known from these counters."
            : null;
    }
}
