/*
 * libsish264: Simulation Instruments Studio's own native wrapper over OpenH264 (Linux).
 *
 * The stream library (008_stream/src/Sim.Stream/OpenH264Encoder.cs, class Native) imports exactly
 * these six functions:
 *
 *   void*  veltevik_h264_open(int width, int height, int fps, int bitrate, int gop, int qp,
 *                             char* err, int errLen);
 *   void   veltevik_h264_close(void* encoder);
 *   int    veltevik_h264_set_bitrate(void* encoder, int bitrate);
 *   int    veltevik_h264_encode(void* encoder, const unsigned char* nv12, int nv12Len, int forceIdr,
 *                               unsigned char** nal, int* nalLen, int* keyframe, char* err, int errLen);
 *   void   veltevik_h264_free(void* p);
 *   const char* veltevik_h264_version(void);
 *
 * Semantics:
 *  - open: one single-layer, real-time, constrained-baseline (CAVLC) encoder with rate control in
 *    bitrate mode. fps is the input frame rate, bitrate the target in bits per second, gop the IDR
 *    period in frames (<= 0: only the first picture is an IDR), qp the lowest QP the rate control may
 *    use (0 or less: OpenH264's default). Returns NULL on failure and writes the reason, UTF-8 and
 *    NUL-terminated, into err (when err is not NULL and errLen > 0).
 *  - encode: takes one NV12 picture (a full Y plane then interleaved UV at half size, tightly packed,
 *    width*height*3/2 bytes), converts it to I420 (what OpenH264 takes) and encodes it. forceIdr != 0
 *    makes this picture an IDR. On success returns 0 and sets *nal to a malloc'd Annex B access unit
 *    (every NAL unit with its 00 00 00 01 start code; an IDR carries SPS and PPS in front), *nalLen to
 *    its size and *keyframe to 1 for an IDR, else 0. The caller gives *nal back with
 *    veltevik_h264_free. When OpenH264 skips the picture (no output), returns 0 with *nal = NULL and
 *    *nalLen = 0. On failure returns a negative number and writes the reason into err.
 *  - set_bitrate: changes the target bitrate; 0 on success, non-zero when OpenH264 refuses it.
 *  - close: frees the encoder; NULL is ignored.
 *  - version: a static, NUL-terminated string such as "OpenH264 2.3.1", read from the OpenH264
 *    library that is actually loaded.
 *
 * Every call on one encoder is serialised by a mutex of its own, so set_bitrate may come from another
 * thread than encode.
 *
 * Built by sish264.targets: cc -shared -fPIC -O2 -fvisibility=hidden sish264.c -o libsish264.so -lopenh264
 * (Debian: libopenh264-dev to build, libopenh264-7 to run).
 */

#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <wels/codec_api.h>
#include <wels/codec_app_def.h>
#include <wels/codec_def.h>

#define SISH264_EXPORT __attribute__((visibility("default")))

typedef struct sish264_encoder {
    ISVCEncoder *svc;
    pthread_mutex_t lock;
    int width;
    int height;
    int fps;
    int bitrate;
    long long frames;
    unsigned char *i420; /* width*height*3/2: Y, then U, then V */
} sish264_encoder;

static void put_error(char *err, int errLen, const char *format, ...)
{
    if (err == NULL || errLen <= 0)
        return;
    va_list args;
    va_start(args, format);
    vsnprintf(err, (size_t)errLen, format, args);
    va_end(args);
}

static void clear_error(char *err, int errLen)
{
    if (err != NULL && errLen > 0)
        err[0] = '\0';
}

/* The version text is filled once, from the OpenH264 library that is actually loaded. */
static char g_version[64];
static pthread_once_t g_version_once = PTHREAD_ONCE_INIT;

static void fill_version(void)
{
    OpenH264Version v;
    memset(&v, 0, sizeof v);
    WelsGetCodecVersionEx(&v);
    snprintf(g_version, sizeof g_version, "OpenH264 %u.%u.%u", v.uMajor, v.uMinor, v.uRevision);
}

SISH264_EXPORT const char *veltevik_h264_version(void)
{
    pthread_once(&g_version_once, fill_version);
    return g_version;
}

static void destroy(sish264_encoder *e)
{
    if (e == NULL)
        return;
    if (e->svc != NULL) {
        (*e->svc)->Uninitialize(e->svc);
        WelsDestroySVCEncoder(e->svc);
        e->svc = NULL;
    }
    free(e->i420);
    pthread_mutex_destroy(&e->lock);
    free(e);
}

SISH264_EXPORT void *veltevik_h264_open(int width, int height, int fps, int bitrate, int gop, int qp,
                                        char *err, int errLen)
{
    clear_error(err, errLen);
    if (width <= 0 || height <= 0 || (width & 1) || (height & 1)) {
        put_error(err, errLen, "picture size %dx%d is not a positive even size", width, height);
        return NULL;
    }
    if (width > 4096 || height > 4096) {
        put_error(err, errLen, "picture size %dx%d is larger than 4096x4096", width, height);
        return NULL;
    }
    if (bitrate <= 0) {
        put_error(err, errLen, "bitrate %d is not positive", bitrate);
        return NULL;
    }
    if (fps <= 0)
        fps = 30;
    if (fps > 60)
        fps = 60;
    if (qp > 51)
        qp = 51;

    sish264_encoder *e = calloc(1, sizeof *e);
    if (e == NULL) {
        put_error(err, errLen, "out of memory");
        return NULL;
    }
    pthread_mutex_init(&e->lock, NULL);
    e->width = width;
    e->height = height;
    e->fps = fps;
    e->bitrate = bitrate;
    e->i420 = malloc((size_t)width * (size_t)height * 3 / 2);
    if (e->i420 == NULL) {
        put_error(err, errLen, "out of memory for a %dx%d picture", width, height);
        destroy(e);
        return NULL;
    }

    int rv = WelsCreateSVCEncoder(&e->svc);
    if (rv != 0 || e->svc == NULL) {
        e->svc = NULL;
        put_error(err, errLen, "WelsCreateSVCEncoder failed (%d)", rv);
        destroy(e);
        return NULL;
    }

    int trace = WELS_LOG_QUIET;
    (*e->svc)->SetOption(e->svc, ENCODER_OPTION_TRACE_LEVEL, &trace);

    SEncParamExt p;
    memset(&p, 0, sizeof p);
    rv = (*e->svc)->GetDefaultParams(e->svc, &p);
    if (rv != cmResultSuccess) {
        put_error(err, errLen, "OpenH264 GetDefaultParams failed (%d)", rv);
        destroy(e);
        return NULL;
    }
    p.iUsageType = CAMERA_VIDEO_REAL_TIME;
    p.iPicWidth = width;
    p.iPicHeight = height;
    p.iTargetBitrate = bitrate;
    p.iMaxBitrate = UNSPECIFIED_BIT_RATE;
    p.iRCMode = RC_BITRATE_MODE;
    p.fMaxFrameRate = (float)fps;
    p.iTemporalLayerNum = 1;
    p.iSpatialLayerNum = 1;
    p.uiIntraPeriod = gop > 0 ? (unsigned int)gop : 0;
    p.iNumRefFrame = 1;
    p.eSpsPpsIdStrategy = CONSTANT_ID;
    p.bPrefixNalAddingCtrl = false;
    p.bEnableSSEI = false;
    p.bSimulcastAVC = false;
    p.iPaddingFlag = 0;
    p.iEntropyCodingModeFlag = 0; /* CAVLC: constrained baseline, what WebRTC peers decode */
    p.bEnableFrameSkip = false;   /* every picture gives an access unit */
    if (qp > 0)
        p.iMinQp = qp;
    p.iMaxQp = 51;
    p.bEnableLongTermReference = false;
    p.iMultipleThreadIdc = 1;
    p.bEnableDenoise = false;
    p.bEnableBackgroundDetection = true;
    p.bEnableAdaptiveQuant = true;
    p.bEnableFrameCroppingFlag = true;
    p.bEnableSceneChangeDetect = true;

    SSpatialLayerConfig *layer = &p.sSpatialLayers[0];
    layer->iVideoWidth = width;
    layer->iVideoHeight = height;
    layer->fFrameRate = (float)fps;
    layer->iSpatialBitrate = bitrate;
    layer->iMaxSpatialBitrate = UNSPECIFIED_BIT_RATE;
    layer->uiProfileIdc = PRO_BASELINE;
    layer->sSliceArgument.uiSliceMode = SM_SINGLE_SLICE;
    layer->sSliceArgument.uiSliceNum = 1;

    rv = (*e->svc)->InitializeExt(e->svc, &p);
    if (rv != cmResultSuccess) {
        put_error(err, errLen, "OpenH264 InitializeExt failed (%d) for %dx%d at %d fps, %d bit/s, GOP %d",
                  rv, width, height, fps, bitrate, gop);
        destroy(e);
        return NULL;
    }

    int format = videoFormatI420;
    rv = (*e->svc)->SetOption(e->svc, ENCODER_OPTION_DATAFORMAT, &format);
    if (rv != cmResultSuccess) {
        put_error(err, errLen, "OpenH264 refused the I420 input format (%d)", rv);
        destroy(e);
        return NULL;
    }
    pthread_once(&g_version_once, fill_version);
    return e;
}

SISH264_EXPORT void veltevik_h264_close(void *encoder)
{
    destroy((sish264_encoder *)encoder);
}

SISH264_EXPORT int veltevik_h264_set_bitrate(void *encoder, int bitrate)
{
    sish264_encoder *e = (sish264_encoder *)encoder;
    if (e == NULL || bitrate <= 0)
        return -1;
    pthread_mutex_lock(&e->lock);
    SBitrateInfo info;
    memset(&info, 0, sizeof info);
    info.iLayer = SPATIAL_LAYER_ALL;
    info.iBitrate = bitrate;
    int rv = (*e->svc)->SetOption(e->svc, ENCODER_OPTION_BITRATE, &info);
    if (rv == cmResultSuccess)
        e->bitrate = bitrate;
    pthread_mutex_unlock(&e->lock);
    return rv == cmResultSuccess ? 0 : rv;
}

/* NV12 (Y, then interleaved U/V) into I420 (Y, then U, then V), both tightly packed. */
static void nv12_to_i420(const unsigned char *nv12, unsigned char *i420, int width, int height)
{
    const size_t luma = (size_t)width * (size_t)height;
    const size_t chroma = luma / 4;
    memcpy(i420, nv12, luma);
    const unsigned char *uv = nv12 + luma;
    unsigned char *u = i420 + luma;
    unsigned char *v = u + chroma;
    for (size_t i = 0; i < chroma; i++) {
        u[i] = uv[2 * i];
        v[i] = uv[2 * i + 1];
    }
}

SISH264_EXPORT int veltevik_h264_encode(void *encoder, const unsigned char *nv12, int nv12Len, int forceIdr,
                                        unsigned char **nal, int *nalLen, int *keyframe,
                                        char *err, int errLen)
{
    sish264_encoder *e = (sish264_encoder *)encoder;
    clear_error(err, errLen);
    if (nal != NULL)
        *nal = NULL;
    if (nalLen != NULL)
        *nalLen = 0;
    if (keyframe != NULL)
        *keyframe = 0;
    if (e == NULL || e->svc == NULL) {
        put_error(err, errLen, "the encoder is not open");
        return -1;
    }
    if (nv12 == NULL || nal == NULL || nalLen == NULL || keyframe == NULL) {
        put_error(err, errLen, "a required pointer is NULL");
        return -1;
    }
    const size_t need = (size_t)e->width * (size_t)e->height * 3 / 2;
    if (nv12Len < 0 || (size_t)nv12Len < need) {
        put_error(err, errLen, "NV12 picture is %d bytes; %dx%d needs %zu", nv12Len, e->width, e->height, need);
        return -2;
    }

    pthread_mutex_lock(&e->lock);
    nv12_to_i420(nv12, e->i420, e->width, e->height);

    SSourcePicture pic;
    memset(&pic, 0, sizeof pic);
    pic.iColorFormat = videoFormatI420;
    pic.iPicWidth = e->width;
    pic.iPicHeight = e->height;
    pic.iStride[0] = e->width;
    pic.iStride[1] = e->width / 2;
    pic.iStride[2] = e->width / 2;
    pic.pData[0] = e->i420;
    pic.pData[1] = e->i420 + (size_t)e->width * e->height;
    pic.pData[2] = pic.pData[1] + (size_t)e->width * e->height / 4;
    pic.uiTimeStamp = e->frames * 1000 / e->fps;
    e->frames++;

    if (forceIdr) {
        int frv = (*e->svc)->ForceIntraFrame(e->svc, true);
        if (frv != cmResultSuccess) {
            pthread_mutex_unlock(&e->lock);
            put_error(err, errLen, "OpenH264 ForceIntraFrame failed (%d)", frv);
            return -3;
        }
    }

    SFrameBSInfo info;
    memset(&info, 0, sizeof info);
    int rv = (*e->svc)->EncodeFrame(e->svc, &pic, &info);
    if (rv != cmResultSuccess) {
        pthread_mutex_unlock(&e->lock);
        put_error(err, errLen, "OpenH264 EncodeFrame failed (%d)", rv);
        return -4;
    }
    if (info.eFrameType == videoFrameTypeSkip || info.eFrameType == videoFrameTypeInvalid) {
        pthread_mutex_unlock(&e->lock);
        return 0; /* no picture this time */
    }

    size_t total = 0;
    for (int l = 0; l < info.iLayerNum; l++) {
        const SLayerBSInfo *layer = &info.sLayerInfo[l];
        for (int n = 0; n < layer->iNalCount; n++)
            total += (size_t)layer->pNalLengthInByte[n];
    }
    if (total == 0) {
        pthread_mutex_unlock(&e->lock);
        return 0;
    }
    if (total > INT32_MAX) {
        pthread_mutex_unlock(&e->lock);
        put_error(err, errLen, "encoded picture of %zu bytes is too large", total);
        return -5;
    }
    unsigned char *out = malloc(total);
    if (out == NULL) {
        pthread_mutex_unlock(&e->lock);
        put_error(err, errLen, "out of memory for %zu encoded bytes", total);
        return -6;
    }
    /* Each layer's NAL units lie back to back in pBsBuf, each behind its own start code. */
    size_t at = 0;
    for (int l = 0; l < info.iLayerNum; l++) {
        const SLayerBSInfo *layer = &info.sLayerInfo[l];
        size_t size = 0;
        for (int n = 0; n < layer->iNalCount; n++)
            size += (size_t)layer->pNalLengthInByte[n];
        memcpy(out + at, layer->pBsBuf, size);
        at += size;
    }
    *nal = out;
    *nalLen = (int)total;
    *keyframe = info.eFrameType == videoFrameTypeIDR ? 1 : 0;
    pthread_mutex_unlock(&e->lock);
    return 0;
}

SISH264_EXPORT void veltevik_h264_free(void *p)
{
    free(p);
}
