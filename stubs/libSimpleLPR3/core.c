/* Stand-in for the native SimpleLPR engine (libSimpleLPR3.so) that the managed wrapper in
 * src/detail/Shimmy.cs loads and binds export by export. The real engine cannot be had here.
 * This file holds the object model, errors, the engine itself, its country table and weights,
 * its version and the product key, which is always refused. The other files hand work on to
 * Debian's packages: Tesseract reads characters and Leptonica reads and writes images
 * (processor.c), FFmpeg's libraries decode video (video.c); the pool (pool.c) and the tracker
 * (tracker.c) are plain code of the stand-in's own. No GPU is used or offered. */
#include "slpr.h"

#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The stand-in's own plate table: ISO3 code, name and layouts (L letter, D digit, A either). */
const Country g_countries[NCOUNTRIES] = {
    {L"USA", L"United States", {"AAAAA", "AAAAAA", "AAAAAAA"}},
    {L"GBR", L"United Kingdom", {"LLDDLLL"}},
    {L"ESP", L"Spain", {"DDDDLLL"}},
    {L"FRA", L"France", {"LLDDDLL"}},
};

void *obj_new(size_t size, void (*destroy)(Obj *))
{
    Obj *o = calloc(1, size);
    if (!o)
        return NULL;
    atomic_init(&o->refs, 1);
    o->destroy = destroy;
    return o;
}

void *obj_ref(void *o)
{
    if (o)
        atomic_fetch_add(&((Obj *)o)->refs, 1);
    return o;
}

void obj_unref(void *o)
{
    if (o && atomic_fetch_sub(&((Obj *)o)->refs, 1) == 1) {
        if (((Obj *)o)->destroy)
            ((Obj *)o)->destroy(o);
        free(o);
    }
}

EXPORT void SIMPLELPR_ReferenceCounted_addRef(void *h) { obj_ref(h); }
EXPORT void SIMPLELPR_ReferenceCounted_release(void *h) { obj_unref(h); }

/* ---- strings ---- */

char *wcs_to_utf8(const wchar_t *ws)
{
    size_t n = wcslen(ws);
    char *s = malloc(n * 4 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = (uint32_t)ws[i];
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return s;
}

wchar_t *utf8_to_wcs(const char *s)
{
    size_t n = strlen(s);
    wchar_t *ws = malloc((n + 1) * sizeof(wchar_t)), *p = ws;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- && (*u & 0xC0) == 0x80)
            c = (c << 6) | (*u++ & 0x3F);
        *p++ = (wchar_t)c;
    }
    *p = 0;
    return ws;
}

/* ---- errors ---- */

static _Thread_local ErrorInfo *t_lastError;

static void error_destroy(Obj *o) { free(((ErrorInfo *)o)->desc); }

int fail(Engine *eng, uint32_t code, const char *fmt, ...)
{
    char buf[2048];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    ErrorInfo *ei = obj_new(sizeof *ei, error_destroy);
    ei->code = code;
    ei->desc = utf8_to_wcs(buf);
    obj_unref(t_lastError);
    t_lastError = obj_ref(ei);
    if (eng) {
        pthread_mutex_lock(&eng->mu);
        obj_unref(eng->lastError);
        eng->lastError = obj_ref(ei);
        pthread_mutex_unlock(&eng->mu);
    }
    obj_unref(ei);
    return 0;
}

ErrorInfo *take_thread_error(void)
{
    ErrorInfo *ei = t_lastError;
    t_lastError = NULL;
    return ei;
}

EXPORT uint32_t SIMPLELPR_ErrorInfo_errorCode_get(ErrorInfo *ei) { return ei->code; }
EXPORT const wchar_t *SIMPLELPR_ErrorInfo_description_get(ErrorInfo *ei) { return ei->desc; }

EXPORT ErrorInfo *SIMPLELPR_lastGlobalError_get(uint32_t bClear)
{
    ErrorInfo *ei = obj_ref(t_lastError);
    if (bClear) {
        obj_unref(t_lastError);
        t_lastError = NULL;
    }
    return ei;
}

EXPORT ErrorInfo *SIMPLELPR_lastError_get(Engine *eng, uint32_t bClear)
{
    pthread_mutex_lock(&eng->mu);
    ErrorInfo *ei = obj_ref(eng->lastError);
    if (bClear) {
        obj_unref(eng->lastError);
        eng->lastError = NULL;
    }
    pthread_mutex_unlock(&eng->mu);
    return ei;
}

/* ---- countries and weights ---- */

int weights_find(const wchar_t *code)
{
    for (int i = 0; i < NCOUNTRIES; i++)
        if (code && wcscmp(code, g_countries[i].iso) == 0)
            return i;
    return -1;
}

static int bad_id(Engine *e, uint32_t id)
{
    return fail(e, ERR_ARGUMENT, "Country id %u is out of range (0..%d)", id, NCOUNTRIES - 1);
}

static int bad_code(Engine *e, const wchar_t *code)
{
    char *s = wcs_to_utf8(code ? code : L"");
    fail(e, ERR_ARGUMENT, "Unknown country code '%s'", s);
    free(s);
    return 0;
}

int weights_get_id(Engine *e, Weights *w, pthread_mutex_t *mu, uint32_t id, float *out)
{
    if (id >= NCOUNTRIES)
        return bad_id(e, id);
    pthread_mutex_lock(mu);
    *out = w->pending[id];
    pthread_mutex_unlock(mu);
    return 1;
}

int weights_set_id(Engine *e, Weights *w, pthread_mutex_t *mu, uint32_t id, float v)
{
    if (id >= NCOUNTRIES)
        return bad_id(e, id);
    pthread_mutex_lock(mu);
    w->pending[id] = v;
    pthread_mutex_unlock(mu);
    return 1;
}

int weights_get_code(Engine *e, Weights *w, pthread_mutex_t *mu, const wchar_t *code, float *out)
{
    int id = weights_find(code);
    return id < 0 ? bad_code(e, code) : weights_get_id(e, w, mu, (uint32_t)id, out);
}

int weights_set_code(Engine *e, Weights *w, pthread_mutex_t *mu, const wchar_t *code, float v)
{
    int id = weights_find(code);
    return id < 0 ? bad_code(e, code) : weights_set_id(e, w, mu, (uint32_t)id, v);
}

int weights_realize(Weights *w, pthread_mutex_t *mu)
{
    pthread_mutex_lock(mu);
    memcpy(w->inForce, w->pending, sizeof w->inForce);
    pthread_mutex_unlock(mu);
    return 1;
}

int country_code(Engine *e, uint32_t id, const wchar_t **out)
{
    if (id >= NCOUNTRIES)
        return bad_id(e, id);
    *out = g_countries[id].iso;
    return 1;
}

/* ---- engine ---- */

static void engine_destroy(Obj *o)
{
    Engine *e = (Engine *)o;
    obj_unref(e->lastError);
    pthread_mutex_destroy(&e->mu);
}

EXPORT Engine *SIMPLELPR_Setup(const SIMPLELPR_Engine_Setup_Parms *p)
{
    if (p->enableImageProcessingWithGPU || p->enableClassificationWithGPU) {
        fail(NULL, ERR_DEVICE, "GPU processing was requested (CUDA device %d) but no CUDA device is available",
             p->cudaDeviceId);
        return NULL;
    }
    Engine *e = obj_new(sizeof *e, engine_destroy);
    pthread_mutex_init(&e->mu, NULL);
    for (int i = 0; i < NCOUNTRIES; i++)
        e->weights.pending[i] = e->weights.inForce[i] = 1.0f;
    return e;
}

EXPORT uint32_t SIMPLELPR_numSupportedCountries_get(Engine *e) { (void)e; return NCOUNTRIES; }

EXPORT int32_t SIMPLELPR_countryCode_get(Engine *e, uint32_t id, const wchar_t **code)
{
    return country_code(e, id, code);
}

EXPORT int32_t SIMPLELPR_countryFromIdWeight_get(Engine *e, uint32_t id, float *w)
{
    return weights_get_id(e, &e->weights, &e->mu, id, w);
}

EXPORT int32_t SIMPLELPR_countryFromStringWeight_get(Engine *e, const wchar_t *code, float *w)
{
    return weights_get_code(e, &e->weights, &e->mu, code, w);
}

EXPORT int32_t SIMPLELPR_countryFromIdWeight_set(Engine *e, uint32_t id, float w)
{
    return weights_set_id(e, &e->weights, &e->mu, id, w);
}

EXPORT int32_t SIMPLELPR_countryFromStringWeight_set(Engine *e, const wchar_t *code, float w)
{
    return weights_set_code(e, &e->weights, &e->mu, code, w);
}

EXPORT int32_t SIMPLELPR_realizeCountryWeights(Engine *e) { return weights_realize(&e->weights, &e->mu); }

EXPORT int32_t SIMPLELPR_versionNumber_get(Engine *e, SIMPLELPR_VersionNumber *v)
{
    (void)e;
    v->A = SLPR_VERSION_A;
    v->B = SLPR_VERSION_B;
    v->C = SLPR_VERSION_C;
    v->D = SLPR_VERSION_D;
    return 1;
}

/* ---- product key: the stand-in has no licensing and accepts no key ---- */

EXPORT int32_t SIMPLELPR_productKeyFromBuffer_set(Engine *e, const void *key, uint32_t size)
{
    (void)key;
    return fail(e, ERR_LICENSE, "The product key is not valid (%u bytes)", size);
}

EXPORT int32_t SIMPLELPR_productKeyFromFile_set(Engine *e, const wchar_t *path)
{
    char *p = wcs_to_utf8(path);
    FILE *f = fopen(p, "rb");
    if (!f) {
        fail(e, ERR_IO, "Unable to read the product key file '%s'", p);
    } else {
        fclose(f);
        fail(e, ERR_LICENSE, "The product key in '%s' is not valid", p);
    }
    free(p);
    return 0;
}
