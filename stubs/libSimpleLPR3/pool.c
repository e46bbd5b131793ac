/* Stand-in for the native SimpleLPR engine: the processor pool. Its own plain code runs n worker
 * threads (pthreads), each with its own Tesseract instance, over a queue of requests; the analysis
 * itself is the processor's (processor.c). */
#include "slpr.h"

#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <tesseract/capi.h>
#include <time.h>
#include <unistd.h>

enum { K_FILE, K_ENCODED, K_BUFFER, K_FRAME };

/* A launched request; once analysed it is the result that pollNextResult hands out. */
typedef struct Request {
    Obj o;
    struct Request *next;
    int kind, channels, hasRoi;
    int32_t stream;
    uint32_t id, size, step, w, h;
    double ts;
    wchar_t *path;
    const uint8_t *data;
    float wt[3];
    VideoFrame *frame;
    SIMPLELPR_Rect roi;
    Candidates *cands;
    ErrorInfo *err;
} Request;

typedef struct Pool {
    Obj o;
    Engine *eng;
    pthread_mutex_t mu;
    pthread_cond_t work, room, finished;
    Settings s;
    uint32_t n, busy;
    int stop;
    pthread_t *threads;
    TessBaseAPI **apis;
    Request **running;
    Request *queued, *done; /* oldest first */
} Pool;

static void request_destroy(Obj *o)
{
    Request *r = (Request *)o;
    free(r->path);
    obj_unref(r->frame);
    obj_unref(r->cands);
    obj_unref(r->err);
}

static void append(Request **list, Request *r)
{
    while (*list)
        list = &(*list)->next;
    r->next = NULL;
    *list = r;
}

static void analyze_request(TessBaseAPI *api, const Settings *s, Request *r)
{
    Gray g = {0};
    int ok = r->kind == K_FILE      ? gray_from_file(NULL, &g, r->path)
             : r->kind == K_ENCODED ? gray_from_encoded(NULL, &g, r->data, r->size)
             : r->kind == K_BUFFER  ? gray_from_buffer(NULL, &g, r->data, r->step, r->w, r->h, r->channels, r->wt[0], r->wt[1], r->wt[2])
                                    : gray_from_frame(NULL, &g, r->frame);
    if (ok)
        r->cands = analyze_gray(NULL, api, s, &g, r->hasRoi ? &r->roi : NULL);
    if (!r->cands)
        r->err = take_thread_error();
    gray_free(&g);
}

typedef struct { Pool *pool; uint32_t index; } WorkerArg;

static void *worker(void *arg)
{
    Pool *p = ((WorkerArg *)arg)->pool;
    uint32_t i = ((WorkerArg *)arg)->index;
    free(arg);
    pthread_mutex_lock(&p->mu);
    for (;;) {
        while (!p->stop && !p->queued)
            pthread_cond_wait(&p->work, &p->mu);
        if (p->stop)
            break;
        Request *r = p->running[i] = p->queued;
        p->queued = r->next;
        Settings s = p->s;
        pthread_mutex_unlock(&p->mu);
        analyze_request(p->apis[i], &s, r);
        pthread_mutex_lock(&p->mu);
        p->running[i] = NULL;
        append(&p->done, r);
        p->busy--;
        pthread_cond_signal(&p->room);
        pthread_cond_broadcast(&p->finished);
    }
    pthread_mutex_unlock(&p->mu);
    return NULL;
}

static void free_list(Request *r)
{
    while (r) {
        Request *next = r->next;
        obj_unref(r);
        r = next;
    }
}

static void pool_destroy(Obj *o)
{
    Pool *p = (Pool *)o;
    pthread_mutex_lock(&p->mu);
    p->stop = 1;
    pthread_cond_broadcast(&p->work);
    pthread_mutex_unlock(&p->mu);
    for (uint32_t i = 0; i < p->n; i++) {
        if (p->threads[i])
            pthread_join(p->threads[i], NULL);
        ocr_free(p->apis[i]);
    }
    free_list(p->queued);
    free_list(p->done);
    free(p->threads);
    free(p->apis);
    free(p->running);
    pthread_cond_destroy(&p->work);
    pthread_cond_destroy(&p->room);
    pthread_cond_destroy(&p->finished);
    pthread_mutex_destroy(&p->mu);
    obj_unref(p->eng);
}

EXPORT Pool *SIMPLELPR_createProcessorPool(Engine *e, uint32_t n)
{
    if (n == 0) {
        long cpus = sysconf(_SC_NPROCESSORS_ONLN);
        n = cpus > 0 ? (uint32_t)cpus : 1;
    }
    Pool *p = obj_new(sizeof *p, pool_destroy);
    p->eng = obj_ref(e);
    p->n = n;
    pthread_mutex_init(&p->mu, NULL);
    pthread_cond_init(&p->work, NULL);
    pthread_cond_init(&p->room, NULL);
    pthread_cond_init(&p->finished, NULL);
    settings_init(&p->s, e);
    p->threads = calloc(n, sizeof(pthread_t));
    p->apis = calloc(n, sizeof(TessBaseAPI *));
    p->running = calloc(n, sizeof(Request *));
    for (uint32_t i = 0; i < n; i++) {
        WorkerArg *arg = malloc(sizeof *arg);
        *arg = (WorkerArg){p, i};
        if (!(p->apis[i] = ocr_new(e)) || pthread_create(&p->threads[i], NULL, worker, arg) != 0) {
            free(arg);
            if (p->apis[i])
                fail(e, ERR_INTERNAL, "Unable to start worker thread %u of the pool", i);
            obj_unref(p);
            return NULL;
        }
    }
    return p;
}

SETTINGS_EXPORTS(ProcessorPool, Pool)

static void deadline_in(struct timespec *t, int32_t ms)
{
    clock_gettime(CLOCK_REALTIME, t);
    t->tv_sec += ms / 1000;
    t->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (t->tv_nsec >= 1000000000L)
        t->tv_sec++, t->tv_nsec -= 1000000000L;
}

/* Waits on cv until ready() holds or the timeout passes; TIMEOUT_INFINITE is -1. Called locked. */
static int wait_until(Pool *p, pthread_cond_t *cv, int32_t ms, int (*ready)(Pool *, void *), void *arg)
{
    struct timespec deadline;
    if (ms > 0)
        deadline_in(&deadline, ms);
    while (!ready(p, arg)) {
        if (ms == 0 || (ms > 0 && pthread_cond_timedwait(cv, &p->mu, &deadline) == ETIMEDOUT))
            return ready(p, arg);
        if (ms < 0)
            pthread_cond_wait(cv, &p->mu);
    }
    return 1;
}

static int has_room(Pool *p, void *arg) { (void)arg; return p->busy < p->n; }

static int32_t launch(Pool *p, Request *r, int32_t stream, uint32_t id, double ts, int32_t timeout)
{
    r->stream = stream, r->id = id, r->ts = ts;
    pthread_mutex_lock(&p->mu);
    int ok = wait_until(p, &p->room, timeout, has_room, NULL);
    if (ok) {
        append(&p->queued, r);
        p->busy++;
        pthread_cond_signal(&p->work);
    }
    pthread_mutex_unlock(&p->mu);
    if (!ok)
        obj_unref(r);
    return ok;
}

static Request *request_new(int kind)
{
    Request *r = obj_new(sizeof *r, request_destroy);
    r->kind = kind;
    return r;
}

EXPORT int32_t SIMPLELPR_ProcessorPool_launchAnalyzeFile(Pool *p, int32_t stream, uint32_t id, double ts, int32_t timeout,
                                                        const wchar_t *path)
{
    Request *r = request_new(K_FILE);
    r->path = wcsdup(path ? path : L"");
    return launch(p, r, stream, id, ts, timeout);
}

EXPORT int32_t SIMPLELPR_ProcessorPool_launchAnalyzeEncImage(Pool *p, int32_t stream, uint32_t id, double ts, int32_t timeout,
                                                            const uint8_t *data, uint32_t size)
{
    Request *r = request_new(K_ENCODED);
    r->data = data, r->size = size;
    return launch(p, r, stream, id, ts, timeout);
}

static int32_t launch_buffer(Pool *p, int32_t stream, uint32_t id, double ts, int32_t timeout, const uint8_t *data,
                             uint32_t step, uint32_t w, uint32_t h, int channels, float w0, float w1, float w2)
{
    Request *r = request_new(K_BUFFER);
    r->data = data, r->step = step, r->w = w, r->h = h, r->channels = channels;
    r->wt[0] = w0, r->wt[1] = w1, r->wt[2] = w2;
    return launch(p, r, stream, id, ts, timeout);
}

EXPORT int32_t SIMPLELPR_ProcessorPool_launchAnalyzeBuffer(Pool *p, int32_t stream, uint32_t id, double ts, int32_t timeout,
                                                          const uint8_t *data, uint32_t step, uint32_t w, uint32_t h)
{
    return launch_buffer(p, stream, id, ts, timeout, data, step, w, h, 1, 0, 0, 0);
}

EXPORT int32_t SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C3(Pool *p, int32_t stream, uint32_t id, double ts, int32_t timeout,
                                                             const uint8_t *data, uint32_t step, uint32_t w, uint32_t h,
                                                             float w0, float w1, float w2)
{
    return launch_buffer(p, stream, id, ts, timeout, data, step, w, h, 3, w0, w1, w2);
}

EXPORT int32_t SIMPLELPR_ProcessorPool_launchAnalyzeBuffer_C4(Pool *p, int32_t stream, uint32_t id, double ts, int32_t timeout,
                                                             const uint8_t *data, uint32_t step, uint32_t w, uint32_t h,
                                                             float w0, float w1, float w2)
{
    return launch_buffer(p, stream, id, ts, timeout, data, step, w, h, 4, w0, w1, w2);
}

EXPORT int32_t SIMPLELPR_ProcessorPool_launchAnalyzeVideoFrame(Pool *p, int32_t stream, uint32_t id, int32_t timeout,
                                                              VideoFrame *f, const SIMPLELPR_Rect *roi)
{
    Request *r = request_new(K_FRAME);
    r->frame = obj_ref(f);
    if (roi)
        r->roi = *roi, r->hasRoi = 1;
    return launch(p, r, stream, id, f ? f->ts : 0, timeout);
}

/* The link that points at the oldest finished request of the stream (-1: of any), or NULL. */
static Request **find_done(Pool *p, int32_t stream)
{
    for (Request **l = &p->done; *l; l = &(*l)->next)
        if (stream == -1 || (*l)->stream == stream)
            return l;
    return NULL;
}

static int has_result(Pool *p, void *stream) { return find_done(p, *(int32_t *)stream) != NULL; }

EXPORT Request *SIMPLELPR_ProcessorPool_pollNextResult(Pool *p, int32_t stream, int32_t timeout)
{
    Request *r = NULL;
    pthread_mutex_lock(&p->mu);
    if (wait_until(p, &p->finished, timeout, has_result, &stream)) {
        Request **l = find_done(p, stream);
        r = *l;
        *l = r->next;
    }
    pthread_mutex_unlock(&p->mu);
    return r;
}

EXPORT uint32_t SIMPLELPR_ProcessorPool_ongoingRequestCount_get(Pool *p, int32_t stream)
{
    uint32_t count = 0;
    pthread_mutex_lock(&p->mu);
    for (int pass = 0; pass < 2; pass++)
        for (Request *r = pass ? p->done : p->queued; r; r = r->next)
            count += stream == -1 || r->stream == stream;
    for (uint32_t i = 0; i < p->n; i++)
        count += p->running[i] && (stream == -1 || p->running[i]->stream == stream);
    pthread_mutex_unlock(&p->mu);
    return count;
}

EXPORT int32_t SIMPLELPR_ProcessorPoolResult_streamId_get(Request *r) { return r->stream; }
EXPORT uint32_t SIMPLELPR_ProcessorPoolResult_requestId_get(Request *r) { return r->id; }
EXPORT double SIMPLELPR_ProcessorPoolResult_timestamp_get(Request *r) { return r->ts; }
EXPORT ErrorInfo *SIMPLELPR_ProcessorPoolResult_errorInfo_get(Request *r) { return obj_ref(r->err); }
EXPORT Candidates *SIMPLELPR_ProcessorPoolResult_candidates_get(Request *r) { return obj_ref(r->cands); }
