/* Stand-in for the native SimpleLPR engine: the plate candidate tracker, the stand-in's own plain
 * code. Candidates are grouped into tracks by the text of their first match; a track is published
 * after its trigger window and minimum count and closed after its idle time. */
#include "slpr.h"

#include <stdlib.h>
#include <string.h>

typedef struct Track {
    Obj o;
    struct Track *next;
    wchar_t *text;
    uint32_t firstId, newestId, repId, count;
    double firstTs, newestTs, repTs;
    float repConf;
    int published;
    Candidate *rep;
    VideoFrame *thumb;
} Track;

typedef struct Tracker {
    Obj o;
    Engine *eng;
    pthread_mutex_t mu;
    SIMPLELPR_PlateCandidateTracker_Setup_Parms parms;
    Track *open;
} Tracker;

typedef struct TrackerResult {
    Obj o;
    uint32_t nNew, nClosed;
    Track **newTracks, **closedTracks;
} TrackerResult;

/* Pixels that come with a frame's candidates. */
typedef struct { int fmt; const uint8_t *data; uint32_t step, w, h; } Pixels;

static void track_destroy(Obj *o)
{
    Track *t = (Track *)o;
    free(t->text);
    obj_unref(t->rep);
    obj_unref(t->thumb);
}

static void result_destroy(Obj *o)
{
    TrackerResult *r = (TrackerResult *)o;
    for (uint32_t i = 0; i < r->nNew; i++)
        obj_unref(r->newTracks[i]);
    for (uint32_t i = 0; i < r->nClosed; i++)
        obj_unref(r->closedTracks[i]);
    free(r->newTracks);
    free(r->closedTracks);
}

static void tracker_destroy(Obj *o)
{
    Tracker *t = (Tracker *)o;
    while (t->open) {
        Track *next = t->open->next;
        obj_unref(t->open);
        t->open = next;
    }
    pthread_mutex_destroy(&t->mu);
    obj_unref(t->eng);
}

EXPORT Tracker *SIMPLELPR_createPlateCandidateTracker(Engine *e, const SIMPLELPR_PlateCandidateTracker_Setup_Parms *parms)
{
    Tracker *t = obj_new(sizeof *t, tracker_destroy);
    t->eng = obj_ref(e);
    t->parms = *parms;
    pthread_mutex_init(&t->mu, NULL);
    return t;
}

/* The candidate's box cut from the pixels and scaled to the thumbnail size, in their format. */
static VideoFrame *thumbnail(const Tracker *t, const Pixels *px, const Candidate *c, uint32_t id, double ts)
{
    int tw = t->parms.thumbnailWidth, th = t->parms.thumbnailHeight, bpp = px->fmt == FMT_BGR24 ? 3 : 1;
    int x0 = c->bbox.left < 0 ? 0 : c->bbox.left, y0 = c->bbox.top < 0 ? 0 : c->bbox.top;
    int x1 = c->bbox.left + c->bbox.width, y1 = c->bbox.top + c->bbox.height;
    x1 = x1 > (int)px->w ? (int)px->w : x1, y1 = y1 > (int)px->h ? (int)px->h : y1;
    if (tw <= 0 || th <= 0 || x1 <= x0 || y1 <= y0)
        return NULL;
    VideoFrame *f = frame_new(px->fmt, (uint32_t)tw, (uint32_t)th, id, ts);
    for (int y = 0; y < th; y++) {
        const uint8_t *src = px->data + (size_t)(y0 + y * (y1 - y0) / th) * px->step;
        for (int x = 0; x < tw; x++)
            memcpy(f->data + (size_t)y * f->step + x * bpp, src + (size_t)(x0 + x * (x1 - x0) / tw) * bpp, bpp);
    }
    return f;
}

static void add(Track ***list, uint32_t *n, Track *t)
{
    *list = realloc(*list, sizeof(Track *) * (*n + 1));
    (*list)[(*n)++] = obj_ref(t);
}

/* Closes the tracks idle at ts (with flush, every open track): a closing track never published is
 * published now if it was seen often enough, and dropped otherwise. */
static void close_idle(Tracker *t, TrackerResult *r, double ts, int flush)
{
    Track **link = &t->open;
    while (*link) {
        Track *k = *link;
        if (!flush && ts - k->newestTs < t->parms.fMaxIdleTimeInSec) {
            link = &k->next;
            continue;
        }
        if (!k->published && k->count >= t->parms.cMinTriggerFrameCount) {
            k->published = 1;
            add(&r->newTracks, &r->nNew, k);
        }
        if (k->published)
            add(&r->closedTracks, &r->nClosed, k);
        *link = k->next;
        obj_unref(k);
    }
}

static TrackerResult *process(Tracker *t, uint32_t id, double ts, Candidates *cands, const Pixels *px)
{
    TrackerResult *r = obj_new(sizeof *r, result_destroy);
    pthread_mutex_lock(&t->mu);
    close_idle(t, r, ts, 0);
    for (uint32_t i = 0; cands && i < cands->n; i++) {
        Candidate *c = cands->items[i];
        if (!c->n)
            continue;
        const CountryMatch *m = c->matches[0];
        Track *k = t->open;
        while (k && wcscmp(k->text, m->text) != 0)
            k = k->next;
        if (!k) {
            k = obj_new(sizeof *k, track_destroy);
            k->text = wcsdup(m->text);
            k->firstId = id, k->firstTs = ts;
            k->next = t->open;
            t->open = k;
        }
        k->newestId = id, k->newestTs = ts;
        if (k->count++ == 0 || m->conf > k->repConf) {
            k->repId = id, k->repTs = ts, k->repConf = m->conf;
            obj_unref(k->rep);
            k->rep = obj_ref(c);
            obj_unref(k->thumb);
            k->thumb = px ? thumbnail(t, px, c, id, ts) : NULL;
        }
    }
    for (Track *k = t->open; k; k = k->next)
        if (!k->published && k->count >= t->parms.cMinTriggerFrameCount && ts - k->firstTs >= t->parms.fTriggerWindowInSec) {
            k->published = 1;
            add(&r->newTracks, &r->nNew, k);
        }
    pthread_mutex_unlock(&t->mu);
    return r;
}

EXPORT TrackerResult *SIMPLELPR_PlateCandidateTracker_processFrameCandidates(Tracker *t, uint32_t id, double ts, Candidates *c)
{
    return process(t, id, ts, c, NULL);
}

EXPORT TrackerResult *SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithFrame(Tracker *t, Candidates *c, VideoFrame *f)
{
    Pixels px = {f->fmt, f->data, f->step, f->w, f->h};
    return process(t, f->seq, f->ts, c, &px);
}

EXPORT TrackerResult *SIMPLELPR_PlateCandidateTracker_processFrameCandidatesWithBuffer(Tracker *t, uint32_t id, double ts, Candidates *c,
                                                                                      int32_t fmt, const uint8_t *data, uint32_t step,
                                                                                      uint32_t w, uint32_t h)
{
    if (fmt != FMT_GRAY8 && fmt != FMT_BGR24) {
        fail(t->eng, ERR_ARGUMENT, "Unsupported frame format %d", fmt);
        return NULL;
    }
    Pixels px = {fmt, data, step, w, h};
    return process(t, id, ts, c, &px);
}

EXPORT TrackerResult *SIMPLELPR_PlateCandidateTracker_flush(Tracker *t)
{
    TrackerResult *r = obj_new(sizeof *r, result_destroy);
    pthread_mutex_lock(&t->mu);
    close_idle(t, r, 0, 1);
    pthread_mutex_unlock(&t->mu);
    return r;
}

static Track *track_at(Track **list, uint32_t n, uint32_t id)
{
    if (id >= n) {
        fail(NULL, ERR_ARGUMENT, "Track %u is out of range (the result has %u)", id, n);
        return NULL;
    }
    return obj_ref(list[id]);
}

EXPORT uint32_t SIMPLELPR_PlateCandidateTrackerResult_numNewTracks_get(TrackerResult *r) { return r->nNew; }
EXPORT uint32_t SIMPLELPR_PlateCandidateTrackerResult_numClosedTracks_get(TrackerResult *r) { return r->nClosed; }
EXPORT Track *SIMPLELPR_PlateCandidateTrackerResult_newTrack_get(TrackerResult *r, uint32_t id) { return track_at(r->newTracks, r->nNew, id); }
EXPORT Track *SIMPLELPR_PlateCandidateTrackerResult_closedTrack_get(TrackerResult *r, uint32_t id) { return track_at(r->closedTracks, r->nClosed, id); }

EXPORT uint32_t SIMPLELPR_TrackedPlateCandidate_firstDetectionFrameId_get(Track *k) { return k->firstId; }
EXPORT double SIMPLELPR_TrackedPlateCandidate_firstDetectionTimestamp_get(Track *k) { return k->firstTs; }
EXPORT uint32_t SIMPLELPR_TrackedPlateCandidate_newestDetectionFrameId_get(Track *k) { return k->newestId; }
EXPORT double SIMPLELPR_TrackedPlateCandidate_newestDetectionTimestamp_get(Track *k) { return k->newestTs; }
EXPORT uint32_t SIMPLELPR_TrackedPlateCandidate_representativeFrameId_get(Track *k) { return k->repId; }
EXPORT double SIMPLELPR_TrackedPlateCandidate_representativeTimestamp_get(Track *k) { return k->repTs; }
EXPORT Candidate *SIMPLELPR_TrackedPlateCandidate_representativeCandidate_get(Track *k) { return obj_ref(k->rep); }
EXPORT VideoFrame *SIMPLELPR_TrackedPlateCandidate_representativeThumbnail_get(Track *k) { return obj_ref(k->thumb); }
