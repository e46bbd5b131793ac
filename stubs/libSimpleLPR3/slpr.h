/* Stand-in for the native SimpleLPR engine (libSimpleLPR3.so) that src/detail/Shimmy.cs loads.
 * Internal declarations shared by the stand-in's source files: the object model, errors,
 * the country table and the structs whose layout the wrapper's [StructLayout] structs match. */
#ifndef SLPR_H
#define SLPR_H

#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <wchar.h>

#define EXPORT __attribute__((visibility("default")))

/* Layouts matching Shimmy.cs (Pack=8). */
typedef struct { int32_t cudaDeviceId; uint32_t enableImageProcessingWithGPU, enableClassificationWithGPU,
                 maxConcurrentImageProcessingOps, guard; } SIMPLELPR_Engine_Setup_Parms;
typedef struct { int32_t x, y; } SIMPLELPR_Point;
typedef struct { SIMPLELPR_Point vertices[4]; } SIMPLELPR_Quad;
typedef struct { int32_t left, top, width, height; } SIMPLELPR_Rect;
/* The wrapper reads glyph as a one-byte (ANSI) char after the rectangle. */
typedef struct { float fConfidence; SIMPLELPR_Rect boundingBox; char glyph; } SIMPLELPR_Element;
typedef struct { uint32_t A, B, C, D; } SIMPLELPR_VersionNumber;
typedef struct { float fTriggerWindowInSec, fMaxIdleTimeInSec; uint32_t cMinTriggerFrameCount;
                 int32_t thumbnailWidth, thumbnailHeight; } SIMPLELPR_PlateCandidateTracker_Setup_Parms;
enum { FMT_GRAY8 = 0, FMT_BGR24 = 1 };
enum { VS_INIT = 0, VS_OPEN, VS_EOF, VS_IO_ERROR, VS_ERROR };

/* Every handle starts with this header; it is freed at its last release. */
typedef struct Obj { atomic_int refs; void (*destroy)(struct Obj *); } Obj;
void *obj_new(size_t size, void (*destroy)(Obj *));
void *obj_ref(void *o);
void obj_unref(void *o);

/* Error codes. */
enum { ERR_ARGUMENT = 1, ERR_NOT_FOUND = 2, ERR_IO = 3, ERR_DECODE = 4, ERR_LICENSE = 5, ERR_DEVICE = 6, ERR_INTERNAL = 7 };

typedef struct ErrorInfo { Obj o; uint32_t code; wchar_t *desc; } ErrorInfo;

#define NCOUNTRIES 4
typedef struct { const wchar_t *iso, *name; const char *layouts[3]; } Country;
extern const Country g_countries[NCOUNTRIES];

/* Pending and in-force country weights, as held by the engine, a processor and a pool. */
typedef struct { float pending[NCOUNTRIES], inForce[NCOUNTRIES]; } Weights;

typedef struct Engine {
    Obj o;
    pthread_mutex_t mu;
    ErrorInfo *lastError;
    Weights weights;
} Engine;

/* Records a new error as the calling thread's last error and, when eng is not NULL, as the
 * engine's last error. Returns 0 so that callers can write `return fail(...)`. */
int fail(Engine *eng, uint32_t code, const char *fmt, ...) __attribute__((format(printf, 3, 4)));
ErrorInfo *take_thread_error(void);

/* wchar_t (UTF-32) to a malloc'ed UTF-8 string, and back. */
char *wcs_to_utf8(const wchar_t *ws);
wchar_t *utf8_to_wcs(const char *s);

int weights_find(const wchar_t *code);
int weights_get_id(Engine *e, Weights *w, pthread_mutex_t *mu, uint32_t id, float *out);
int weights_set_id(Engine *e, Weights *w, pthread_mutex_t *mu, uint32_t id, float v);
int weights_get_code(Engine *e, Weights *w, pthread_mutex_t *mu, const wchar_t *code, float *out);
int weights_set_code(Engine *e, Weights *w, pthread_mutex_t *mu, const wchar_t *code, float v);
int weights_realize(Weights *w, pthread_mutex_t *mu);
int country_code(Engine *e, uint32_t id, const wchar_t **out);

/* ---- analysis (processor.c) ---- */

typedef struct { float contrast; int regionDetection, crop; Weights w; } Settings;
typedef struct CountryMatch { Obj o; wchar_t *text; int country; float conf; SIMPLELPR_Rect bbox;
                              uint32_t n; SIMPLELPR_Element *elems; } CountryMatch;
typedef struct Candidate { Obj o; int bright; SIMPLELPR_Rect bbox; float conf; SIMPLELPR_Quad quad;
                           uint32_t n; CountryMatch **matches; } Candidate;
typedef struct Candidates { Obj o; uint32_t n; Candidate **items; } Candidates;

/* A grey image; px is owned (and freed by gray_free) when own is set, else it views the caller's pixels. */
typedef struct { const uint8_t *px; int w, h, step, own; } Gray;

struct TessBaseAPI;
void settings_init(Settings *s, Engine *e);
int settings_set_contrast(Engine *e, Settings *s, float f);
struct TessBaseAPI *ocr_new(Engine *e);
void ocr_free(struct TessBaseAPI *api);
/* Input conversions; each fails with a recorded error (engine e, may be NULL) and returns 0. */
int gray_from_buffer(Engine *e, Gray *g, const uint8_t *data, uint32_t step, uint32_t w, uint32_t h, int channels,
                     float w0, float w1, float w2);
int gray_from_encoded(Engine *e, Gray *g, const uint8_t *data, uint32_t size);
int gray_from_file(Engine *e, Gray *g, const wchar_t *path);
void gray_free(Gray *g);
/* Finds and reads plates in g, or in its roi when roi is not NULL; boxes are in g's coordinates. */
Candidates *analyze_gray(Engine *e, struct TessBaseAPI *api, const Settings *s, const Gray *g, const SIMPLELPR_Rect *roi);

/* The settings and country-weight exports, alike for the processor (P = Processor) and the pool
 * (P = ProcessorPool); the type T holds the engine eng, a mutex mu and the Settings s. */
#define SETTINGS_EXPORTS(P, T) \
    EXPORT uint32_t SIMPLELPR_##P##_numSupportedCountries_get(T *p) { (void)p; return NCOUNTRIES; } \
    EXPORT int32_t SIMPLELPR_##P##_countryCode_get(T *p, uint32_t id, const wchar_t **c) { return country_code(p->eng, id, c); } \
    EXPORT int32_t SIMPLELPR_##P##_countryFromIdWeight_get(T *p, uint32_t id, float *w) { return weights_get_id(p->eng, &p->s.w, &p->mu, id, w); } \
    EXPORT int32_t SIMPLELPR_##P##_countryFromStringWeight_get(T *p, const wchar_t *c, float *w) { return weights_get_code(p->eng, &p->s.w, &p->mu, c, w); } \
    EXPORT int32_t SIMPLELPR_##P##_countryFromIdWeight_set(T *p, uint32_t id, float w) { return weights_set_id(p->eng, &p->s.w, &p->mu, id, w); } \
    EXPORT int32_t SIMPLELPR_##P##_countryFromStringWeight_set(T *p, const wchar_t *c, float w) { return weights_set_code(p->eng, &p->s.w, &p->mu, c, w); } \
    EXPORT int32_t SIMPLELPR_##P##_realizeCountryWeights(T *p) { return weights_realize(&p->s.w, &p->mu); } \
    EXPORT float SIMPLELPR_##P##_contrastSensitivityFactor_get(T *p) { return p->s.contrast; } \
    EXPORT int32_t SIMPLELPR_##P##_contrastSensitivityFactor_set(T *p, float f) { return settings_set_contrast(p->eng, &p->s, f); } \
    EXPORT int32_t SIMPLELPR_##P##_plateRegionDetectionEnabled_get(T *p) { return p->s.regionDetection; } \
    EXPORT void SIMPLELPR_##P##_plateRegionDetectionEnabled_set(T *p, int32_t b) { p->s.regionDetection = b != 0; } \
    EXPORT int32_t SIMPLELPR_##P##_cropToPlateRegionEnabled_get(T *p) { return p->s.crop; } \
    EXPORT void SIMPLELPR_##P##_cropToPlateRegionEnabled_set(T *p, int32_t b) { p->s.crop = b != 0; }

/* ---- video frames (video.c) ---- */

typedef struct VideoFrame { Obj o; uint32_t seq; double ts; int fmt; uint32_t w, h, step; uint8_t *data; } VideoFrame;
VideoFrame *frame_new(int fmt, uint32_t w, uint32_t h, uint32_t seq, double ts);
int gray_from_frame(Engine *e, Gray *g, const VideoFrame *f);

#endif
