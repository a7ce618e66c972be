/*
 * datachannel stand-in: a stand-in for libdatachannel that refuses every peer connection.
 *
 * libdatachannel (the WebRTC library 008_stream/src/native/stream/LibDataChannel.cs binds to as
 * "datachannel") is served by no package registry this build can use, so this small library takes its
 * place. It exports every function LibDataChannel.cs imports, with libdatachannel's C signatures, and
 * implements none of WebRTC:
 *   - rtcInitLogger, rtcPreload and rtcCleanup do nothing, so WebRtcPeer's static constructor and
 *     WebRtcPeer.FinishProcess (run at every exit of the program) load it and complete without error;
 *   - rtcCreatePeerConnection returns RTC_ERR_FAILURE (-2) and writes once to stderr why, so a stream
 *     fails cleanly ("libdatachannel could not create a peer connection (-2).");
 *   - every other function names an id that cannot exist (no peer connection, track or data channel is
 *     ever made), so it returns RTC_ERR_INVALID (-1), as libdatachannel does for an unknown id;
 *     rtcSetUserPointer returns nothing and does nothing.
 * Error codes are libdatachannel's own (rtc/rtc.h): RTC_ERR_SUCCESS 0, RTC_ERR_INVALID -1,
 * RTC_ERR_FAILURE -2, RTC_ERR_NOT_AVAIL -3, RTC_ERR_TOO_SMALL -4.
 *
 * Built by datachannel.targets into runtimes/linux-<arch>/native/datachannel.so under the output
 * folder, the first place LibDataChannel's resolver looks on Linux. Replace that file with a real
 * libdatachannel build to stream for real.
 */

#include <stdint.h>
#include <stdio.h>

#define RTC_EXPORT __attribute__((visibility("default")))

#define RTC_ERR_SUCCESS 0
#define RTC_ERR_INVALID -1
#define RTC_ERR_FAILURE -2
#define RTC_ERR_NOT_AVAIL -3
#define RTC_ERR_TOO_SMALL -4

/* The structures are only passed through by pointer and never read. */
typedef struct rtcConfiguration rtcConfiguration;
typedef struct rtcTrackInit rtcTrackInit;
typedef struct rtcPacketizerInit rtcPacketizerInit;
typedef void (*rtcCallback)(void);

static int g_told;

static void tell_once(void)
{
    if (__atomic_exchange_n(&g_told, 1, __ATOMIC_RELAXED))
        return;
    fputs("datachannel stand-in: this build carries a stand-in for libdatachannel that refuses every "
          "WebRTC peer connection (RTC_ERR_FAILURE); put a real libdatachannel in its place to stream.\n",
          stderr);
}

/* Common */
RTC_EXPORT void rtcInitLogger(int level, rtcCallback cb) { (void)level; (void)cb; }
RTC_EXPORT void rtcPreload(void) {}
RTC_EXPORT void rtcCleanup(void) {}
RTC_EXPORT void rtcSetUserPointer(int id, void *ptr) { (void)id; (void)ptr; }

/* Peer connections: every one is refused. */
RTC_EXPORT int rtcCreatePeerConnection(const rtcConfiguration *config)
{
    (void)config;
    tell_once();
    return RTC_ERR_FAILURE;
}
RTC_EXPORT int rtcClosePeerConnection(int pc) { (void)pc; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcDeletePeerConnection(int pc) { (void)pc; return RTC_ERR_INVALID; }

RTC_EXPORT int rtcSetLocalDescriptionCallback(int pc, rtcCallback cb) { (void)pc; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetLocalCandidateCallback(int pc, rtcCallback cb) { (void)pc; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetStateChangeCallback(int pc, rtcCallback cb) { (void)pc; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetGatheringStateChangeCallback(int pc, rtcCallback cb) { (void)pc; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetDataChannelCallback(int pc, rtcCallback cb) { (void)pc; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetTrackCallback(int pc, rtcCallback cb) { (void)pc; (void)cb; return RTC_ERR_INVALID; }

RTC_EXPORT int rtcSetLocalDescription(int pc, const char *type) { (void)pc; (void)type; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetRemoteDescription(int pc, const char *sdp, const char *type)
{
    (void)pc; (void)sdp; (void)type;
    return RTC_ERR_INVALID;
}
RTC_EXPORT int rtcAddRemoteCandidate(int pc, const char *cand, const char *mid)
{
    (void)pc; (void)cand; (void)mid;
    return RTC_ERR_INVALID;
}
RTC_EXPORT int rtcGetLocalDescription(int pc, char *buffer, int size)
{
    (void)pc; (void)buffer; (void)size;
    return RTC_ERR_INVALID;
}

/* Tracks and media handlers */
RTC_EXPORT int rtcAddTrackEx(int pc, const rtcTrackInit *init) { (void)pc; (void)init; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetH264Packetizer(int tr, const rtcPacketizerInit *init) { (void)tr; (void)init; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcChainRtcpReceivingSession(int tr) { (void)tr; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcChainRtcpSrReporter(int tr) { (void)tr; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcChainRtcpNackResponder(int tr, unsigned int maxStoredPacketsCount)
{
    (void)tr; (void)maxStoredPacketsCount;
    return RTC_ERR_INVALID;
}
RTC_EXPORT int rtcChainPliHandler(int tr, rtcCallback cb) { (void)tr; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcChainRembHandler(int tr, rtcCallback cb) { (void)tr; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetTrackRtpTimestamp(int id, uint32_t timestamp) { (void)id; (void)timestamp; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcRequestKeyframe(int tr) { (void)tr; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcRequestBitrate(int tr, unsigned int bitrate) { (void)tr; (void)bitrate; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcDeleteTrack(int tr) { (void)tr; return RTC_ERR_INVALID; }

/* Data channels and messages */
RTC_EXPORT int rtcCreateDataChannel(int pc, const char *label) { (void)pc; (void)label; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetMessageCallback(int id, rtcCallback cb) { (void)id; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSetOpenCallback(int id, rtcCallback cb) { (void)id; (void)cb; return RTC_ERR_INVALID; }
RTC_EXPORT int rtcSendMessage(int id, const char *data, int size)
{
    (void)id; (void)data; (void)size;
    return RTC_ERR_INVALID;
}
