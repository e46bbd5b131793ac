/* Stand-in for the native SimpleLPR engine: video frames and video sources. Decoding and scaling
 * are handed to FFmpeg's libraries (libavformat, libavcodec, libswscale); JPEG files are written
 * by Leptonica. */
#include "slpr.h"

#include <leptonica/allheaders.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libswscale/swscale.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>

__attribute__((constructor)) static void quiet_ffmpeg(void) { av_log_set_level(AV_LOG_QUIET); }

/* ---- frames ---- */

static void frame_destroy(Obj *o) { free(((VideoFrame *)o)->data); }

VideoFrame *frame_new(int fmt, uint32_t w, uint32_t h, uint32_t seq, double ts)
{
    VideoFrame *f = obj_new(sizeof *f, frame_destroy);
    f->fmt = fmt, f->w = w, f->h = h, f->seq = seq, f->ts = ts;
    f->step = (w * (fmt == FMT_BGR24 ? 3 : 1) + 3) & ~3u;
    f->data = calloc((size_t)f->step * h, 1);
    return f;
}

int gray_from_frame(Engine *e, Gray *g, const VideoFrame *f)
{
    if (!f)
        return fail(e, ERR_ARGUMENT, "The video frame is NULL");
    return gray_from_buffer(e, g, f->data, f->step, f->w, f->h, f->fmt == FMT_BGR24 ? 3 : 1, 0.114f, 0.587f, 0.299f);
}

EXPORT uint32_t SIMPLELPR_VideoFrame_sequenceNumber_get(VideoFrame *f) { return f->seq; }
EXPORT double SIMPLELPR_VideoFrame_timestamp_get(VideoFrame *f) { return f->ts; }
EXPORT int32_t SIMPLELPR_VideoFrame_format_get(VideoFrame *f) { return f->fmt; }
EXPORT uint32_t SIMPLELPR_VideoFrame_width_get(VideoFrame *f) { return f->w; }
EXPORT uint32_t SIMPLELPR_VideoFrame_height_get(VideoFrame *f) { return f->h; }
EXPORT uint32_t SIMPLELPR_VideoFrame_widthStep_get(VideoFrame *f) { return f->step; }
EXPORT uint8_t *SIMPLELPR_VideoFrame_data_get(VideoFrame *f) { return f->data; }

EXPORT void SIMPLELPR_VideoFrame_saveAsJPEG(VideoFrame *f, const wchar_t *path, int32_t quality)
{
    PIX *pix = pixCreate((int)f->w, (int)f->h, f->fmt == FMT_BGR24 ? 32 : 8);
    l_uint32 *data = pixGetData(pix);
    int wpl = pixGetWpl(pix);
    for (uint32_t y = 0; y < f->h; y++) {
        const uint8_t *row = f->data + (size_t)y * f->step;
        for (uint32_t x = 0; x < f->w; x++) {
            if (f->fmt == FMT_BGR24) {
                l_uint32 px;
                composeRGBPixel(row[x * 3 + 2], row[x * 3 + 1], row[x * 3], &px);
                data[y * wpl + x] = px;
            } else {
                SET_DATA_BYTE(data + y * wpl, x, row[x]);
            }
        }
    }
    char *p = wcs_to_utf8(path ? path : L"");
    if (pixWriteJpeg(p, pix, quality, 0) != 0)
        fail(NULL, ERR_IO, "Unable to write the JPEG file '%s'", p);
    free(p);
    pixDestroy(&pix);
}

/* ---- sources ---- */

typedef struct VideoSource {
    Obj o;
    Engine *eng;
    char *uri;
    int fmt, capW, capH, state, stream, draining;
    uint32_t seq;
    AVFormatContext *fc;
    AVCodecContext *cc;
    struct SwsContext *sws;
    AVPacket *pkt;
    AVFrame *frm;
} VideoSource;

static void source_close(VideoSource *v)
{
    sws_freeContext(v->sws);
    v->sws = NULL;
    avcodec_free_context(&v->cc);
    avformat_close_input(&v->fc);
    av_packet_free(&v->pkt);
    av_frame_free(&v->frm);
    v->draining = 0;
}

static int source_open(VideoSource *v)
{
    const AVCodec *codec = NULL;
    source_close(v);
    v->state = VS_ERROR;
    if (avformat_open_input(&v->fc, v->uri, NULL, NULL) < 0 || avformat_find_stream_info(v->fc, NULL) < 0 ||
        (v->stream = av_find_best_stream(v->fc, AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0)) < 0)
        return 0;
    v->cc = avcodec_alloc_context3(codec);
    if (avcodec_parameters_to_context(v->cc, v->fc->streams[v->stream]->codecpar) < 0 || avcodec_open2(v->cc, codec, NULL) < 0)
        return 0;
    v->pkt = av_packet_alloc();
    v->frm = av_frame_alloc();
    v->state = VS_OPEN;
    return 1;
}

static void source_destroy(Obj *o)
{
    VideoSource *v = (VideoSource *)o;
    source_close(v);
    free(v->uri);
    obj_unref(v->eng);
}

static void network_init(void) { avformat_network_init(); }

EXPORT VideoSource *SIMPLELPR_openVideoSource(Engine *e, const wchar_t *uri, int32_t format, int32_t maxW, int32_t maxH)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, network_init);
    VideoSource *v = obj_new(sizeof *v, source_destroy);
    v->eng = obj_ref(e);
    v->uri = wcs_to_utf8(uri ? uri : L"");
    v->fmt = format == FMT_BGR24 ? FMT_BGR24 : FMT_GRAY8;
    v->capW = maxW, v->capH = maxH;
    if (!source_open(v)) {
        fail(e, ERR_IO, "Unable to open the video source '%s'", v->uri);
        obj_unref(v);
        return NULL;
    }
    return v;
}

EXPORT int32_t SIMPLELPR_VideoSource_isLiveSource_get(VideoSource *v)
{
    const char *scheme = strstr(v->uri, "://");
    return scheme && strncmp(v->uri, "file:", 5) != 0;
}

EXPORT int32_t SIMPLELPR_VideoSource_state_get(VideoSource *v) { return v->state; }

EXPORT int32_t SIMPLELPR_VideoSource_reconnect(VideoSource *v)
{
    if (!source_open(v))
        return fail(v->eng, ERR_IO, "Unable to reopen the video source '%s'", v->uri);
    return 1;
}

/* Converts the decoded frame to the asked format, scaled down to fit the caps. */
static VideoFrame *convert(VideoSource *v)
{
    AVFrame *s = v->frm;
    double scale = 1.0;
    if (v->capW > 0 && s->width > v->capW)
        scale = (double)v->capW / s->width;
    if (v->capH > 0 && s->height * scale > v->capH)
        scale = (double)v->capH / s->height;
    int w = (int)lround(s->width * scale), h = (int)lround(s->height * scale);
    w = w < 1 ? 1 : w, h = h < 1 ? 1 : h;
    int64_t pts = s->best_effort_timestamp == AV_NOPTS_VALUE ? s->pts : s->best_effort_timestamp;
    double ts = pts == AV_NOPTS_VALUE ? 0 : pts * av_q2d(v->fc->streams[v->stream]->time_base);
    VideoFrame *f = frame_new(v->fmt, (uint32_t)w, (uint32_t)h, v->seq, ts);
    v->sws = sws_getCachedContext(v->sws, s->width, s->height, s->format, w, h,
                                  v->fmt == FMT_BGR24 ? AV_PIX_FMT_BGR24 : AV_PIX_FMT_GRAY8, SWS_BILINEAR, NULL, NULL, NULL);
    uint8_t *dst[4] = {f->data};
    int stride[4] = {(int)f->step};
    if (!v->sws || sws_scale(v->sws, (const uint8_t *const *)s->data, s->linesize, 0, s->height, dst, stride) <= 0) {
        obj_unref(f);
        v->state = VS_ERROR;
        return NULL;
    }
    v->seq++;
    return f;
}

/* Returns the next frame, or NULL with no error once the input is exhausted or fails: the
 * caller reads the state. */
EXPORT VideoFrame *SIMPLELPR_VideoSource_nextFrame_get(VideoSource *v)
{
    while (v->state == VS_OPEN) {
        int r = avcodec_receive_frame(v->cc, v->frm);
        if (r == 0) {
            VideoFrame *f = convert(v);
            av_frame_unref(v->frm);
            return f;
        }
        if (r == AVERROR_EOF || (r == AVERROR(EAGAIN) && v->draining)) {
            v->state = VS_EOF;
            break;
        }
        if (r != AVERROR(EAGAIN)) {
            v->state = VS_IO_ERROR;
            break;
        }
        r = av_read_frame(v->fc, v->pkt);
        if (r == AVERROR_EOF) {
            avcodec_send_packet(v->cc, NULL);
            v->draining = 1;
        } else if (r < 0) {
            v->state = VS_IO_ERROR;
        } else {
            if (v->pkt->stream_index == v->stream)
                avcodec_send_packet(v->cc, v->pkt);
            av_packet_unref(v->pkt);
        }
    }
    return NULL;
}
