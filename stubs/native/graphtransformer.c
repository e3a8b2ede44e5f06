/* Stand-in for the scan converter library libAlsaren_GraphTransformer_Native.so. A plain
 * nearest-neighbour converter: beams map linearly to x, samples to y, and each 8-bit sample goes
 * through the stream's colour table (32-bit pixels). Parameter ids are RecordParams values. */
#include <stdlib.h>
#include <string.h>

#define P_GRID_OUT_SIZE 284     /* RecordParams.Grid_Out_Size: output width (X), height (Y) */
#define P_RAW_GRID_SIZE 457     /* RecordParams.RawInput_GridSize: samples (X), beams (Y) */
#define P_VECTOR_INCREMENT 682  /* RecordParams.VectorIncrement: bytes per beam, default samples */
#define MAX_PARAMS 64

typedef struct { double x, y, z, dim; } Vec;
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { int id; char mode[16]; Vec v; void *ptr; } Param;

typedef struct
{
    Param params[MAX_PARAMS];
    int count;
    int accW, accH;
    unsigned char *accFirst, *acc;
    int *timeIndex;
} GT;

typedef struct
{
    const char *streamType;
    const unsigned char *stream;
    const unsigned int *colorTable;
} TP;

typedef struct
{
    const char *streamType;
    const int *vectorTbl;
    int vectorNum;
    const int *vectorIndexTbl;
    const int *vectorOffsetTbl;
    const unsigned int *colorTbl;
} TM;

typedef struct { const unsigned char *data; const unsigned int *ct; int samples, beams, inc, w, h; } Src;

static Param *find(GT *g, int id, const char *mode, int exact)
{
    Param *any = NULL;
    for (int i = 0; i < g->count; i++)
    {
        if (g->params[i].id != id) continue;
        if (strncmp(g->params[i].mode, mode ? mode : "", 15) == 0) return &g->params[i];
        if (!any) any = &g->params[i];
    }
    return exact ? NULL : any;
}

static Param *put(GT *g, int id, const char *mode)
{
    Param *p = find(g, id, mode, 1);
    if (!p && g->count < MAX_PARAMS)
    {
        p = &g->params[g->count++];
        memset(p, 0, sizeof(Param));
        p->id = id;
        strncpy(p->mode, mode ? mode : "", 15);
    }
    return p;
}

static unsigned int color(const unsigned int *ct, int v)
{
    return ct ? ct[v] : 0xFF000000u | (unsigned)v << 16 | (unsigned)v << 8 | (unsigned)v;
}

/* Looks up what drawing a stream needs; 0 if its grid, output size or data is missing. */
static int source(GT *g, const char *mode, const unsigned char *data, const unsigned int *ct, Src *s)
{
    Param *in = find(g, P_RAW_GRID_SIZE, mode, 0), *out = find(g, P_GRID_OUT_SIZE, mode, 0);
    Param *inc = find(g, P_VECTOR_INCREMENT, mode, 0);
    if (!in || !out) return 0;
    s->data = data;
    s->ct = ct;
    s->samples = (int)in->v.x;
    s->beams = (int)in->v.y;
    s->inc = inc ? (int)inc->v.x : s->samples;
    s->w = (int)out->v.x;
    s->h = (int)out->v.y;
    return s->samples > 0 && s->beams > 0 && s->w > 0 && s->h > 0;
}

static int sample(const Src *s, int x, int y)
{
    if (!s->data) return 0;
    return s->data[(long)(x * s->beams / s->w) * s->inc + y * s->samples / s->h];
}

/* how: 0 first stream only, 1 average of both, 2 second over first where non-zero,
 * 3 second only where non-zero (other pixels kept). */
static int draw(GT *g, const TP *a, const TP *b, int how, int pitch, unsigned char *dst, Rect r)
{
    Src sa, sb;
    if (!g || !dst || !source(g, a->streamType, a->stream, a->colorTable, &sa)) return 0;
    if (how && !source(g, b->streamType, b->stream, b->colorTable, &sb)) return 0;
    if (r.left < 0) r.left = 0;
    if (r.top < 0) r.top = 0;
    if (r.right > sa.w) r.right = sa.w;
    if (r.bottom > sa.h) r.bottom = sa.h;
    for (int y = r.top; y < r.bottom; y++)
    {
        unsigned int *row = (unsigned int *)(dst + (long)y * pitch);
        for (int x = r.left; x < r.right; x++)
        {
            int va = sample(&sa, x, y), vb = how ? sample(&sb, x, y) : 0;
            if (how == 1) row[x] = color(sa.ct, (va + vb) / 2);
            else if (how >= 2 && vb) row[x] = color(sb.ct, vb);
            else if (how != 3) row[x] = color(sa.ct, va);
        }
    }
    return 1;
}

/* Column c takes vectorOffsetTbl[c] values of vectorTbl from vectorIndexTbl[c], stretched to the
 * output height; 0 where the column has no line. */
static int tmValue(const TM *t, int c, int y, int h)
{
    if (!t->vectorTbl || !t->vectorIndexTbl || !t->vectorOffsetTbl) return -1;
    int start = t->vectorIndexTbl[c], n = t->vectorOffsetTbl[c];
    if (start < 0 || n <= 0 || start + n > t->vectorNum) return -1;
    return t->vectorTbl[start + (long)y * n / h] & 0xFF;
}

static int drawLines(GT *g, const TM *a, const TM *b, int pitch, unsigned char *dst, int width, unsigned int *preLine, int upDown)
{
    Param *out = find(g, P_GRID_OUT_SIZE, a->streamType, 0);
    int h = out ? (int)out->v.y : 0;
    if (!dst || h <= 0) return 0;
    for (int c = 0; c < width; c++)
    {
        for (int y = 0; y < h; y++)
        {
            int va = tmValue(a, c, y, h), vb = b ? tmValue(b, c, y, h) : -1;
            if (va < 0 && vb <= 0) continue;
            unsigned int px = vb > 0 ? color(b->colorTbl, vb) : color(a->colorTbl, va);
            ((unsigned int *)(dst + (long)(upDown ? h - 1 - y : y) * pitch))[c] = px;
            if (preLine && c == width - 1) preLine[y] = px;
        }
    }
    return 1;
}

void *PIA_CreateGraphTransformObj(void *imagePPHandle)
{
    return calloc(1, sizeof(GT));
}

void PIA_DeleteGraphTransformObj(GT *g)
{
    if (!g) return;
    free(g->accFirst);
    free(g->acc);
    free(g->timeIndex);
    free(g);
}

int PIA_SetParameterDPOINT(GT *g, int id, const char *mode, Vec v)
{
    Param *p = g ? put(g, id, mode) : NULL;
    if (p) p->v = v;
    return p != NULL;
}

int PIA_SetParameterIPOINT(GT *g, int id, const char *mode, Vec v)
{
    return PIA_SetParameterDPOINT(g, id, mode, v);
}

int PIA_SetParameterDouble(GT *g, int id, const char *mode, double d)
{
    Vec v = { d, 0, 0, 1 };
    return PIA_SetParameterDPOINT(g, id, mode, v);
}

int PIA_SetParameterArray(GT *g, int id, const char *mode, const double *a, int n)
{
    Vec v = { n > 0 ? a[0] : 0, n > 1 ? a[1] : 0, n > 2 ? a[2] : 0, n > 3 ? a[3] : n };
    return PIA_SetParameterDPOINT(g, id, mode, v);
}

int PIA_SetParameterPointer(GT *g, int id, const char *mode, void *ptr)
{
    Param *p = g ? put(g, id, mode) : NULL;
    if (p) p->ptr = ptr;
    return p != NULL;
}

/* No string parameter is used by the conversion; it is accepted. */
int PIA_SetParameterString(GT *g, int id, const char *mode, const char *s)
{
    return g != NULL;
}

int PIA_GetParameterIPOINT(GT *g, int id, const char *mode, Vec *v)
{
    Param *p = g ? find(g, id, mode, 0) : NULL;
    if (p) *v = p->v;
    return p != NULL;
}

int PIA_GetParameterDouble(GT *g, int id, const char *mode, double *d)
{
    Param *p = g ? find(g, id, mode, 0) : NULL;
    if (p) *d = p->v.x;
    return p != NULL;
}

int PIA_Initialize(GT *g)
{
    return g && find(g, P_RAW_GRID_SIZE, "", 0) && find(g, P_GRID_OUT_SIZE, "", 0);
}

int PIA_Transform2DFrameOnly(GT *g, TP par, int pitch, unsigned char *dst, Rect r)
{
    return draw(g, &par, NULL, 0, pitch, dst, r);
}

int PIA_TransformPMVIFrameOnly(GT *g, TP par, int pitch, unsigned char *dst, Rect r)
{
    return draw(g, &par, NULL, 0, pitch, dst, r);
}

int PIA_TransformBFrameMix(GT *g, TP a, TP b, int pitch, unsigned char *dst, Rect r)
{
    return draw(g, &a, &b, 1, pitch, dst, r);
}

int PIA_TransformBPPIFrame(GT *g, TP a, TP b, int pitch, unsigned char *dst, Rect r)
{
    return draw(g, &a, &b, 2, pitch, dst, r);
}

int PIA_TransformColorFrameOnly(GT *g, TP a, TP b, int pitch, unsigned char *dst, Rect r)
{
    return draw(g, &a, &b, 3, pitch, dst, r);
}

int PIA_TransformTimeMotionLines(GT *g, TM par, int pitch, unsigned char *dst, int width, unsigned int *preLine, int upDown)
{
    return g && drawLines(g, &par, NULL, pitch, dst, width, preLine, upDown);
}

int PIA_TransformTimeMotionLinesMix(GT *g, TM a, TM b, int pitch, unsigned char *dst, int width, int upDown)
{
    return g && drawLines(g, &a, &b, pitch, dst, width, NULL, upDown);
}

/* PMVI: the first frame is kept; each later frame's per-pixel difference from it accumulates as
 * a maximum, and the time index (colorIndex) of the frame that set it is remembered. */
int PIA_SetAccFirst(GT *g, const unsigned char *stream, unsigned char *outAccFirst, int width, int height)
{
    if (!g || !stream || width <= 0 || height <= 0) return 0;
    size_t n = (size_t)width * height;
    g->accFirst = realloc(g->accFirst, n);
    g->acc = realloc(g->acc, n);
    g->timeIndex = realloc(g->timeIndex, n * sizeof(int));
    memcpy(g->accFirst, stream, n);
    memset(g->acc, 0, n);
    memset(g->timeIndex, 0, n * sizeof(int));
    g->accW = width;
    g->accH = height;
    if (outAccFirst) memcpy(outAccFirst, stream, n);
    return 1;
}

int PIA_GetAccdifference(GT *g, const unsigned char *stream, int colorIndex, unsigned char *outAcc)
{
    if (!g || !g->acc || !stream) return 0;
    for (long i = 0; i < (long)g->accW * g->accH; i++)
    {
        int d = abs(stream[i] - g->accFirst[i]);
        if (d > g->acc[i])
        {
            g->acc[i] = (unsigned char)d;
            g->timeIndex[i] = colorIndex;
        }
    }
    if (outAcc) memcpy(outAcc, g->acc, (size_t)g->accW * g->accH);
    return 1;
}

int PIA_GetPMVITimeIndex(GT *g, const unsigned char *stream, int x, int y, int *timeIndex)
{
    if (!g || !g->timeIndex || x < 0 || y < 0 || x >= g->accW || y >= g->accH) return 0;
    *timeIndex = g->timeIndex[y * g->accW + x];
    return 1;
}
