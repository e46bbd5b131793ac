/* Stand-in for the native SimpleLPR engine: the processor. Images are decoded by Leptonica,
 * binarised with Leptonica's Otsu threshold and split into connected components by Leptonica;
 * the stand-in's own plain code chains character-sized components into rows that look like a
 * plate and fits the text to its country layouts. Characters are read by Tesseract. */
#include "slpr.h"

#include <leptonica/allheaders.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <tesseract/capi.h>

/* ---- candidates and matches ---- */

static void match_destroy(Obj *o)
{
    CountryMatch *m = (CountryMatch *)o;
    free(m->text);
    free(m->elems);
}

static void candidate_destroy(Obj *o)
{
    Candidate *c = (Candidate *)o;
    for (uint32_t i = 0; i < c->n; i++)
        obj_unref(c->matches[i]);
    free(c->matches);
}

static void candidates_destroy(Obj *o)
{
    Candidates *c = (Candidates *)o;
    for (uint32_t i = 0; i < c->n; i++)
        obj_unref(c->items[i]);
    free(c->items);
}

EXPORT uint32_t SIMPLELPR_Candidates_numCandidates_get(Candidates *c) { return c->n; }
EXPORT Candidate *SIMPLELPR_Candidates_candidate_get(Candidates *c, uint32_t id)
{
    return id < c->n ? obj_ref(c->items[id]) : NULL;
}

EXPORT int32_t SIMPLELPR_Candidate_brightBackground_get(Candidate *c) { return c->bright; }
EXPORT void SIMPLELPR_Candidate_boundingBox_get(Candidate *c, SIMPLELPR_Rect *bb) { *bb = c->bbox; }
EXPORT float SIMPLELPR_Candidate_plateRegionDetectionConfidence_get(Candidate *c) { return c->conf; }
EXPORT void SIMPLELPR_Candidate_plateRegionVertices_get(Candidate *c, SIMPLELPR_Quad *q) { *q = c->quad; }
EXPORT uint32_t SIMPLELPR_Candidate_numCountryMatches_get(Candidate *c) { return c->n; }
EXPORT CountryMatch *SIMPLELPR_Candidate_countryMatch_get(Candidate *c, uint32_t id)
{
    return id < c->n ? obj_ref(c->matches[id]) : NULL;
}

EXPORT const wchar_t *SIMPLELPR_CountryMatch_text_get(CountryMatch *m) { return m->text; }
EXPORT const wchar_t *SIMPLELPR_CountryMatch_country_get(CountryMatch *m) { return g_countries[m->country].name; }
EXPORT const wchar_t *SIMPLELPR_CountryMatch_countryISO_get(CountryMatch *m) { return g_countries[m->country].iso; }
EXPORT float SIMPLELPR_CountryMatch_confidence_get(CountryMatch *m) { return m->conf; }
EXPORT void SIMPLELPR_CountryMatch_boundingBox_get(CountryMatch *m, SIMPLELPR_Rect *bb) { *bb = m->bbox; }
EXPORT uint32_t SIMPLELPR_CountryMatch_numElements_get(CountryMatch *m) { return m->n; }
EXPORT int32_t SIMPLELPR_CountryMatch_element_get(CountryMatch *m, uint32_t id, SIMPLELPR_Element *e)
{
    if (id >= m->n)
        return fail(NULL, ERR_ARGUMENT, "Element %u is out of range (the match has %u)", id, m->n);
    *e = m->elems[id];
    return 1;
}

/* ---- grey input ---- */

void gray_free(Gray *g)
{
    if (g->own)
        free((void *)g->px);
    memset(g, 0, sizeof *g);
}

int gray_from_buffer(Engine *e, Gray *g, const uint8_t *data, uint32_t step, uint32_t w, uint32_t h, int channels,
                     float w0, float w1, float w2)
{
    if (!data)
        return fail(e, ERR_ARGUMENT, "The image buffer is NULL");
    if (!w || !h || step < w * (uint32_t)channels)
        return fail(e, ERR_ARGUMENT, "Invalid image size %ux%u with a row step of %u bytes", w, h, step);
    g->w = (int)w, g->h = (int)h;
    if (channels == 1) {
        /* Grey rows are read where they are. */
        g->px = data, g->step = (int)step, g->own = 0;
        return 1;
    }
    uint8_t *px = malloc((size_t)w * h);
    for (uint32_t y = 0; y < h; y++) {
        const uint8_t *row = data + (size_t)y * step;
        for (uint32_t x = 0; x < w; x++) {
            const uint8_t *p = row + (size_t)x * channels;
            float v = w0 * p[0] + w1 * p[1] + w2 * p[2];
            px[(size_t)y * w + x] = (uint8_t)(v < 0 ? 0 : v > 255 ? 255 : lrintf(v));
        }
    }
    g->px = px, g->step = (int)w, g->own = 1;
    return 1;
}

static int gray_from_pix(Gray *g, PIX *pix)
{
    PIX *p8 = pixConvertTo8(pix, 0);
    pixDestroy(&pix);
    if (!p8)
        return 0;
    int w = pixGetWidth(p8), h = pixGetHeight(p8), wpl = pixGetWpl(p8);
    l_uint32 *data = pixGetData(p8);
    uint8_t *px = malloc((size_t)w * h);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            px[(size_t)y * w + x] = (uint8_t)GET_DATA_BYTE(data + y * wpl, x);
    g->px = px, g->w = w, g->h = h, g->step = w, g->own = 1;
    pixDestroy(&p8);
    return 1;
}

int gray_from_encoded(Engine *e, Gray *g, const uint8_t *data, uint32_t size)
{
    if (!data || !size)
        return fail(e, ERR_ARGUMENT, "The encoded image is empty");
    if (!gray_from_pix(g, pixReadMem(data, size)))
        return fail(e, ERR_DECODE, "The encoded image (%u bytes) could not be decoded", size);
    return 1;
}

int gray_from_file(Engine *e, Gray *g, const wchar_t *path)
{
    char *p = wcs_to_utf8(path ? path : L"");
    FILE *f = fopen(p, "rb");
    int ok = 0;
    if (!f)
        fail(e, ERR_IO, "Unable to read the image file '%s'", p);
    else if (!(ok = gray_from_pix(g, pixReadStream(f, 0))))
        fail(e, ERR_DECODE, "The image file '%s' could not be decoded", p);
    if (f)
        fclose(f);
    free(p);
    return ok;
}

/* ---- OCR ---- */

TessBaseAPI *ocr_new(Engine *e)
{
    TessBaseAPI *api = TessBaseAPICreate();
    if (TessBaseAPIInit3(api, NULL, "eng") != 0) {
        TessBaseAPIDelete(api);
        fail(e, ERR_INTERNAL, "Tesseract could not load its English data (tesseract-ocr-eng)");
        return NULL;
    }
    TessBaseAPISetPageSegMode(api, PSM_SINGLE_WORD);
    TessBaseAPISetVariable(api, "tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");
    TessBaseAPISetVariable(api, "debug_file", "/dev/null");
    return api;
}

void ocr_free(TessBaseAPI *api)
{
    if (api) {
        TessBaseAPIEnd(api);
        TessBaseAPIDelete(api);
    }
}

void settings_init(Settings *s, Engine *e)
{
    memset(s, 0, sizeof *s);
    s->regionDetection = 1;
    pthread_mutex_lock(&e->mu);
    memcpy(s->w.pending, e->weights.inForce, sizeof s->w.pending);
    memcpy(s->w.inForce, e->weights.inForce, sizeof s->w.inForce);
    pthread_mutex_unlock(&e->mu);
}

/* ---- finding rows of characters ---- */

typedef struct { int x, y, w, h; } Box;

static int by_x(const void *a, const void *b) { return ((const Box *)a)->x - ((const Box *)b)->x; }

/* Character-sized components of a binary image, sorted left to right. */
static Box *char_boxes(PIX *bin, int *count)
{
    BOXA *boxa = pixConnCompBB(bin, 8);
    int n = boxaGetCount(boxa), k = 0, H = pixGetHeight(bin);
    Box *out = malloc(sizeof(Box) * (n ? n : 1));
    for (int i = 0; i < n; i++) {
        Box b;
        boxaGetBoxGeometry(boxa, i, &b.x, &b.y, &b.w, &b.h);
        if (b.h >= 10 && b.h <= H * 0.8 && b.w * 10 >= b.h && b.w <= b.h * 2.5) /* two characters may touch */
            out[k++] = b;
    }
    boxaDestroy(&boxa);
    qsort(out, k, sizeof(Box), by_x);
    *count = k;
    return out;
}

typedef struct { Box box; int bright; } Row;

/* Chains components of like height on one row with small gaps; rows of three or more count. */
static int find_rows(const Box *b, int n, int bright, Row *rows, int nrows, int max)
{
    char *used = calloc(n ? n : 1, 1);
    for (int i = 0; i < n && nrows < max; i++) {
        if (used[i])
            continue;
        int members[32], m = 1, last = i;
        members[0] = i;
        for (int j = i + 1; j < n && m < 32; j++) {
            const Box *a = &b[last], *c = &b[j];
            int gap = c->x - (a->x + a->w);
            if (!used[j] && abs(c->h - b[i].h) * 4 <= b[i].h && abs((c->y + c->h / 2) - (a->y + a->h / 2)) * 4 <= b[i].h &&
                gap >= -b[i].h / 10 && gap <= b[i].h)
                members[m++] = last = j;
        }
        if (m < 3)
            continue;
        Box r = b[i];
        int x1 = r.x + r.w, y1 = r.y + r.h;
        for (int k = 0; k < m; k++) {
            const Box *c = &b[members[k]];
            used[members[k]] = 1;
            r.x = c->x < r.x ? c->x : r.x;
            r.y = c->y < r.y ? c->y : r.y;
            x1 = c->x + c->w > x1 ? c->x + c->w : x1;
            y1 = c->y + c->h > y1 ? c->y + c->h : y1;
        }
        r.w = x1 - r.x, r.h = y1 - r.y;
        rows[nrows++] = (Row){r, bright};
    }
    free(used);
    return nrows;
}

/* ---- reading a row ---- */

/* Look-alike pairs, by position: a layout reads the letter where it wants a digit, or the reverse. */
static const char LOOKALIKE_LETTERS[] = "OIZSB", LOOKALIKE_DIGITS[] = "01258";

/* Whether text fits layout; out gets the text as that layout reads it, look-alikes turned. */
static int fits(const char *text, int n, const char *layout, char *out)
{
    if ((int)strlen(layout) != n)
        return 0;
    for (int i = 0; i < n; i++) {
        int digit = text[i] >= '0' && text[i] <= '9';
        const char *from = layout[i] == 'L' && digit ? LOOKALIKE_DIGITS : layout[i] == 'D' && !digit ? LOOKALIKE_LETTERS : NULL;
        const char *at = from ? strchr(from, text[i]) : NULL;
        if (from && !at)
            return 0;
        out[i] = at ? (from == LOOKALIKE_DIGITS ? LOOKALIKE_LETTERS : LOOKALIKE_DIGITS)[at - from] : text[i];
    }
    return 1;
}

/* Reads crop, scaled by scale, as one word; keeps A-Z and 0-9 with their boxes in image coordinates. */
static int ocr_line(TessBaseAPI *api, PIX *crop, float scale, int ox, int oy, char *text, SIMPLELPR_Element *elems, float *lineConf)
{
    PIX *scaled = pixScale(crop, scale, scale);
    int n = 0;
    TessBaseAPISetImage2(api, scaled);
    TessBaseAPISetSourceResolution(api, 300);
    TessResultIterator *it = TessBaseAPIRecognize(api, NULL) == 0 ? TessBaseAPIGetIterator(api) : NULL;
    if (it) {
        *lineConf = TessResultIteratorConfidence(it, RIL_TEXTLINE) / 100.0f;
        do {
            char *sym = TessResultIteratorGetUTF8Text(it, RIL_SYMBOL);
            int l, t, r, b;
            if (sym && sym[0] && !sym[1] && n < 63 &&
                TessPageIteratorBoundingBox(TessResultIteratorGetPageIterator(it), RIL_SYMBOL, &l, &t, &r, &b)) {
                char ch = sym[0] >= 'a' && sym[0] <= 'z' ? (char)(sym[0] - 32) : sym[0];
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) {
                    float conf = TessResultIteratorConfidence(it, RIL_SYMBOL) / 100.0f;
                    elems[n] = (SIMPLELPR_Element){conf < 0 ? 0 : conf > 1 ? 1 : conf,
                        {ox + (int)(l / scale), oy + (int)(t / scale), (int)((r - l) / scale), (int)((b - t) / scale)}, ch};
                    text[n++] = ch;
                }
            }
            TessDeleteText(sym);
        } while (TessResultIteratorNext(it, RIL_SYMBOL));
        TessResultIteratorDelete(it);
    }
    TessBaseAPIClear(api);
    pixDestroy(&scaled);
    return n;
}

/* One match for each enabled country one of whose layouts the text fits, read through that layout,
 * highest weight first. */
static void add_matches(Candidate *c, const Settings *s, const char *text, int n, const SIMPLELPR_Element *elems)
{
    float sum = 0;
    for (int i = 0; i < n; i++)
        sum += elems[i].fConfidence;
    c->matches = malloc(sizeof(CountryMatch *) * NCOUNTRIES);
    for (int k = 0; k < NCOUNTRIES; k++) {
        char read[64];
        int fit = 0;
        for (int L = 0; L < 3 && g_countries[k].layouts[L] && !fit; L++)
            fit = fits(text, n, g_countries[k].layouts[L], read);
        if (!fit || s->w.inForce[k] <= 0)
            continue;
        CountryMatch *mt = obj_new(sizeof *mt, match_destroy);
        mt->elems = malloc(sizeof(SIMPLELPR_Element) * n);
        memcpy(mt->elems, elems, sizeof(SIMPLELPR_Element) * n);
        mt->text = malloc(sizeof(wchar_t) * (n + 1));
        for (int i = 0; i < n; i++)
            mt->text[i] = (wchar_t)(mt->elems[i].glyph = read[i]);
        mt->text[n] = 0;
        mt->country = k;
        mt->conf = sum / n;
        mt->bbox = c->bbox;
        mt->n = (uint32_t)n;
        /* Ties keep table order. */
        uint32_t at = c->n;
        while (at > 0 && s->w.inForce[c->matches[at - 1]->country] < s->w.inForce[k])
            at--;
        memmove(c->matches + at + 1, c->matches + at, sizeof(CountryMatch *) * (c->n - at));
        c->matches[at] = mt;
        c->n++;
    }
}

static Candidate *read_row(TessBaseAPI *api, const Settings *s, const Gray *g, const Row *row, int ox, int oy)
{
    int m = row->box.h / 4 + 2;
    int x0 = row->box.x - m, y0 = row->box.y - m, x1 = row->box.x + row->box.w + m, y1 = row->box.y + row->box.h + m;
    x0 = x0 < 0 ? 0 : x0, y0 = y0 < 0 ? 0 : y0, x1 = x1 > g->w ? g->w : x1, y1 = y1 > g->h ? g->h : y1;
    int cw = x1 - x0, ch = y1 - y0;
    PIX *crop = pixCreate(cw, ch, 8);
    l_uint32 *data = pixGetData(crop);
    int wpl = pixGetWpl(crop);
    for (int y = 0; y < ch; y++)
        for (int x = 0; x < cw; x++) {
            uint8_t v = g->px[(size_t)(y0 + y) * g->step + x0 + x];
            SET_DATA_BYTE(data + y * wpl, x, row->bright ? v : 255 - v);
        }
    char text[64];
    SIMPLELPR_Element elems[64];
    float lineConf = 0;
    int n = 0;
    /* Tesseract reads best with rows some 40 pixels high, but misses some rows at one size that it
     * reads at another: a row read as nothing is read again larger. */
    float scale = 40.0f / row->box.h;
    scale = scale < 0.5f ? 0.5f : scale > 4.0f ? 4.0f : scale;
    for (int attempt = 0; attempt < 3 && n == 0; attempt++, scale *= 1.5f)
        n = ocr_line(api, crop, scale, ox + x0, oy + y0, text, elems, &lineConf);
    pixDestroy(&crop);
    if (n == 0)
        return NULL;
    Candidate *c = obj_new(sizeof *c, candidate_destroy);
    c->bright = row->bright;
    c->bbox = (SIMPLELPR_Rect){ox + row->box.x, oy + row->box.y, row->box.w, row->box.h};
    if (s->regionDetection) {
        c->conf = lineConf < 0 ? 0 : lineConf > 1 ? 1 : lineConf;
        c->quad = (SIMPLELPR_Quad){{{ox + x0, oy + y0}, {ox + x1 - 1, oy + y0}, {ox + x1 - 1, oy + y1 - 1}, {ox + x0, oy + y1 - 1}}};
    }
    add_matches(c, s, text, n, elems);
    return c;
}

static int inside(const Box *inner, const Box *outer)
{
    int cx = inner->x + inner->w / 2, cy = inner->y + inner->h / 2;
    return cx >= outer->x && cx < outer->x + outer->w && cy >= outer->y && cy < outer->y + outer->h && outer->h > inner->h;
}

Candidates *analyze_gray(Engine *e, TessBaseAPI *api, const Settings *s, const Gray *full, const SIMPLELPR_Rect *roi)
{
    Gray g = *full;
    int ox = 0, oy = 0;
    if (roi) {
        if (roi->left < 0 || roi->top < 0 || roi->width <= 0 || roi->height <= 0 ||
            roi->left + roi->width > full->w || roi->top + roi->height > full->h) {
            fail(e, ERR_ARGUMENT, "The region of interest (%d,%d %dx%d) does not lie inside the %dx%d image",
                 roi->left, roi->top, roi->width, roi->height, full->w, full->h);
            return NULL;
        }
        ox = roi->left, oy = roi->top;
        g.px = full->px + (size_t)oy * full->step + ox, g.w = roi->width, g.h = roi->height;
    }
    Candidates *out = obj_new(sizeof *out, candidates_destroy);
    if (g.w < 16 || g.h < 16)
        return out;
    PIX *pix = pixCreate(g.w, g.h, 8), *dark = NULL;
    l_uint32 *data = pixGetData(pix);
    int wpl = pixGetWpl(pix);
    for (int y = 0; y < g.h; y++)
        for (int x = 0; x < g.w; x++)
            SET_DATA_BYTE(data + y * wpl, x, g.px[(size_t)y * g.step + x]);
    pixOtsuAdaptiveThreshold(pix, g.w, g.h, 0, 0, 0.1f, NULL, &dark);
    pixDestroy(&pix);
    Row rows[64];
    int nrows = 0;
    for (int bright = 1; bright >= 0 && dark; bright--) {
        PIX *bin = bright ? pixClone(dark) : pixInvert(NULL, dark);
        int n;
        Box *boxes = char_boxes(bin, &n);
        nrows = find_rows(boxes, n, bright, rows, nrows, 64);
        free(boxes);
        pixDestroy(&bin);
    }
    pixDestroy(&dark);
    out->items = malloc(sizeof(Candidate *) * (nrows ? nrows : 1));
    for (int i = 0; i < nrows; i++) {
        /* A row inside a taller row of the other polarity is made of holes or strokes of its characters. */
        int nested = 0;
        for (int j = 0; j < nrows; j++)
            nested |= rows[j].bright != rows[i].bright && inside(&rows[i].box, &rows[j].box);
        Candidate *c = nested ? NULL : read_row(api, s, &g, &rows[i], ox, oy);
        if (c)
            out->items[out->n++] = c;
    }
    return out;
}

/* ---- the processor ---- */

typedef struct Processor {
    Obj o;
    Engine *eng;
    pthread_mutex_t mu;
    Settings s;
    TessBaseAPI *api;
} Processor;

static void processor_destroy(Obj *o)
{
    Processor *p = (Processor *)o;
    ocr_free(p->api);
    pthread_mutex_destroy(&p->mu);
    obj_unref(p->eng);
}

EXPORT Processor *SIMPLELPR_createProcessor(Engine *e)
{
    TessBaseAPI *api = ocr_new(e);
    if (!api)
        return NULL;
    Processor *p = obj_new(sizeof *p, processor_destroy);
    p->eng = obj_ref(e);
    p->api = api;
    pthread_mutex_init(&p->mu, NULL);
    settings_init(&p->s, e);
    return p;
}

SETTINGS_EXPORTS(Processor, Processor)

int settings_set_contrast(Engine *e, Settings *s, float f)
{
    if (!(f >= 0.0f && f <= 1.0f))
        return fail(e, ERR_ARGUMENT, "The contrast sensitivity factor %g is outside 0..1", f);
    s->contrast = f;
    return 1;
}

/* Analyses g (or its roi), then frees it. */
static Candidates *run(Processor *p, Gray *g, int ok, const SIMPLELPR_Rect *roi)
{
    Candidates *c = NULL;
    if (ok) {
        pthread_mutex_lock(&p->mu);
        c = analyze_gray(p->eng, p->api, &p->s, g, roi);
        pthread_mutex_unlock(&p->mu);
    }
    gray_free(g);
    return c;
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeBuffer(Processor *p, const uint8_t *d, uint32_t step, uint32_t w, uint32_t h)
{
    Gray g = {0};
    return run(p, &g, gray_from_buffer(p->eng, &g, d, step, w, h, 1, 0, 0, 0), NULL);
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeBuffer_C3(Processor *p, const uint8_t *d, uint32_t step, uint32_t w, uint32_t h,
                                                        float w0, float w1, float w2)
{
    Gray g = {0};
    return run(p, &g, gray_from_buffer(p->eng, &g, d, step, w, h, 3, w0, w1, w2), NULL);
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeBuffer_C4(Processor *p, const uint8_t *d, uint32_t step, uint32_t w, uint32_t h,
                                                        float w0, float w1, float w2)
{
    Gray g = {0};
    return run(p, &g, gray_from_buffer(p->eng, &g, d, step, w, h, 4, w0, w1, w2), NULL);
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeEncImage(Processor *p, const uint8_t *d, uint32_t size)
{
    Gray g = {0};
    return run(p, &g, gray_from_encoded(p->eng, &g, d, size), NULL);
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeFile(Processor *p, const wchar_t *path)
{
    Gray g = {0};
    return run(p, &g, gray_from_file(p->eng, &g, path), NULL);
}

EXPORT Candidates *SIMPLELPR_Processor_analyzeVideoFrame(Processor *p, VideoFrame *f, const SIMPLELPR_Rect *roi)
{
    Gray g = {0};
    return run(p, &g, gray_from_frame(p->eng, &g, f), roi);
}
