/* Stand-in for the native SimpleLPR engine: video frames and video sources. Decoding and scaling
 * are handed to FFmpeg's libraries (libavformat, libavcodec, libswscale); JPEG files are written
 * by Leptonica. */
#include "slpr.h"

#include <leptonica/allheaders.h>
#include <stdlib.h>
#include <string.h>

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
