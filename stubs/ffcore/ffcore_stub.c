/*
 * ffcore stand-in: NOT the real player core. It decodes and renders nothing real.
 *
 * The real ffcore (an FFmpeg-based decoder/renderer) is not in the repository and can't be had, so this
 * small library exports the same C functions that Zalbelor.Net.Player.Native.FFCoreNative declares, with
 * the struct layouts of Player/Native/FFCoreApi.cs, and behaves like a core playing a plain test clip:
 *
 *  - open: reads the URL once (plain-socket HTTP GET of the first 64 KB; http:// only, or a local path /
 *    file://) to know it is there. A 403 answer calls the refresh-URL callback and retries once with the
 *    URL it returns. While playing, it reads again after each seek and every 10 s of media time; a 403
 *    there does the same, and a failed read stalls playback (buffered 0, starved) until a retry succeeds.
 *  - streams: one video stream 640x360 at 25 fps (scaled down to fit set_raw_output's max size) and one
 *    audio stream, 48 kHz stereo, silent. 1 audio track, 0 subtitle tracks, 0 chapters.
 *  - duration: the `duration` query parameter of the URL (seconds); else, for an HLS playlist, the sum of
 *    its #EXTINF values; else 60 s.
 *  - video: a worker pthread renders BGRA frames (pix_fmt 28, whatever set_raw_output asks) of a moving
 *    checkerboard with a white bar, frame number in pixel (0,0) (B,G,R = low..high bytes), up to 0.25 s
 *    ahead of the media clock. Brightness from set_color_eq shifts the pattern; the other EQ values and
 *    set_tonemap are only stored.
 *  - audio: no sound device. audio_clock_sec is the output clock (CLOCK_MONOTONIC, advancing while the
 *    output runs and is not paused); media time advances at `rate` times it, and each rate change made
 *    while the output runs is reported by audio_out_take_rate_switches. Seek sets both clocks to the
 *    target. read_audio_pcm returns silence; volume and the equalizer are stored (silence stays silent), and
 *    each equalizer call is logged.
 *  - external subtitles (ffext_*): create returns NULL, so the program uses its own text path.
 *  - GPU output: unsupported (set_gpu_output -1, gpu_output_active 0).
 * The refresh callback runs on the caller's or the worker's thread without the session lock held; removing
 * it waits for a running call to return.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <netdb.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

enum { FF_OK = 0, FF_EOF = 1, FF_AGAIN = 2, FF_ERR = -1 };
enum { NSLOT = 8, NQ = 3, PIX_BGRA = 28, SRC_W = 640, SRC_H = 360, RATE_HZ = 48000, CHANNELS = 2 };
#define FPS 25.0
#define LEAD 0.25
#define READ_EVERY 10.0
#define READ_LEN 65536

typedef struct { const char *user_agent, *cookie, *referer; double start_at; int readahead; const char *cache_path;
    int is_iso, prefer_sacd; int64_t cache_cap_bytes, probesize, analyzeduration, rw_timeout; int force_sw_decode, _pad_fsw;
    int64_t adapter_luid; int cache_readonly, http_persistent; } FFOpenOptions;
typedef struct { uint8_t *plane[4]; int stride[4]; int w, h, pix_fmt; } FFRawFrame;
typedef struct { int num_pivots; float pivots[9]; int method[8]; float poly[24]; int mmr_order[8]; float mmr_const[8];
    float mmr_coef[7 * 24]; float lo, hi; } FFReshapeCurve;
typedef struct { int mode, trc; float sig_scale, src_peak_pq, src_min_pq, l2_slope, l2_offset, l2_power;
    float nonlinear[9], nl_offset[3], lms2rgb[9]; FFReshapeCurve curve[3]; } FFVideoColor;
typedef struct { double start_sec, end_sec; int is_bitmap; char text[2048]; } FFSubtitleEvent;
typedef struct { double pts_sec; uint64_t shared_handle, acquire_key, release_key; int w, h, slot; uint32_t pool_gen;
    int handle_is_nt; uint32_t frame_id; } FFGpuFrame;
typedef struct { uint8_t luid[8]; int use_nt_handle, max_w, max_h, _pad; } FFGpuOutConfig;
_Static_assert(sizeof(FFOpenOptions) == 112, "FFOpenOptions");
_Static_assert(sizeof(FFRawFrame) == 64, "FFRawFrame");
_Static_assert(sizeof(FFReshapeCurve) == 912, "FFReshapeCurve");
_Static_assert(sizeof(FFVideoColor) == 2852, "FFVideoColor");
_Static_assert(sizeof(FFSubtitleEvent) == 2072, "FFSubtitleEvent");
_Static_assert(sizeof(FFGpuFrame) == 56, "FFGpuFrame");
_Static_assert(sizeof(FFGpuOutConfig) == 24, "FFGpuOutConfig");

typedef const char *(*refresh_fn)(void *userdata, const char *reason);

typedef struct {
    pthread_mutex_t mu, cb_mu;
    pthread_cond_t cv;
    pthread_t thr;
    int thr_on, stop;
    char *url, *ua, *cookie, *referer, err[256];
    refresh_fn cb;
    void *cb_ud;
    int opened, detached, net403, reopening, net_fail, need_read;
    volatile int abort_io;
    int64_t bytes, content_len;
    double duration, next_read_at, retry_at;
    /* clocks: media0/raw0 at mono0; they advance while running && !paused && !net_fail */
    double mono0, media0, raw0;
    float rate, volume, preamp, gains[10];
    int running, paused, eq_on, bright, contrast, sat, hue, gamma, tonemap;
    double sw_clock[16];
    float sw_rate[16];
    int nsw;
    double drop_until, present_floor, pcm_pos;
    int out_w, out_h, audio_track, sub_track;
    uint8_t *slot[NSLOT];
    int next_slot, qhead, qcount, q_slot[NQ];
    double q_pts[NQ], next_pts;
} ff_t;

static char *g_log_path;
static pthread_mutex_t g_log_mu = PTHREAD_MUTEX_INITIALIZER;

static void flog(const char *fmt, ...)
{
    pthread_mutex_lock(&g_log_mu);
    FILE *f = g_log_path ? fopen(g_log_path, "a") : NULL;
    if (f) {
        va_list ap;
        va_start(ap, fmt);
        fputs("[ffcore-standin] ", f);
        vfprintf(f, fmt, ap);
        fputc('\n', f);
        va_end(ap);
        fclose(f);
    }
    pthread_mutex_unlock(&g_log_mu);
}

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void set_str(char **dst, const char *src)
{
    free(*dst);
    *dst = src && *src ? strdup(src) : NULL;
}

/* ---- clocks (call with mu held) ---- */
static double elapsed(ff_t *s)
{
    if (!s->opened || !s->running || s->paused || s->net_fail) return 0;
    double e = now_s() - s->mono0, left = (s->duration - s->media0) / s->rate;
    if (left < 0) left = 0;
    return e < left ? e : left;
}
static double media_now(ff_t *s) { return s->media0 + elapsed(s) * s->rate; }
static double raw_now(ff_t *s) { return s->raw0 + elapsed(s); }
static void fold(ff_t *s)
{
    double e = elapsed(s);
    s->media0 += e * s->rate;
    s->raw0 += e;
    s->mono0 = now_s();
}
static double grid(double t) { return floor(t * FPS + 1e-6) / FPS; }

/* ---- HTTP (plain socket, http:// only) or local file ---- */
static int http_get(const char *url, const char *ua, const char *cookie, const char *ref, int64_t off,
                    volatile int *abort_io, int64_t *total, int64_t *got, char *body, int cap)
{
    *got = 0;
    if (strncmp(url, "file://", 7) == 0 || url[0] == '/') {
        struct stat st;
        if (stat(url[0] == '/' ? url : url + 7, &st) != 0) return 404;
        *total = st.st_size;
        if (body) body[0] = 0;
        return 200;
    }
    if (strncmp(url, "http://", 7) != 0) return -2;
    char host[256], port[16] = "80";
    const char *h = url + 7, *path = strchr(h, '/');
    size_t hl = path ? (size_t)(path - h) : strlen(h);
    if (hl >= sizeof host) return -1;
    memcpy(host, h, hl);
    host[hl] = 0;
    char *colon = strrchr(host, ':');
    if (colon) { snprintf(port, sizeof port, "%s", colon + 1); *colon = 0; }
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *ai;
    if (getaddrinfo(host, port, &hints, &ai) != 0) return -1;
    int fd = socket(ai->ai_family, ai->ai_socktype, 0);
    struct timeval tv = { 5, 0 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
    int rc = fd < 0 || connect(fd, ai->ai_addr, ai->ai_addrlen) != 0 ? -1 : 0;
    freeaddrinfo(ai);
    if (rc) { if (fd >= 0) close(fd); return -1; }
    char req[8192];
    int n = snprintf(req, sizeof req, "GET %s HTTP/1.1\r\nHost: %.*s\r\nRange: bytes=%lld-%lld\r\nConnection: close\r\n"
                     "%s%s%s%s%s%s%s%s%s\r\n", path ? path : "/", (int)hl, h, (long long)off, (long long)off + READ_LEN - 1,
                     ua ? "User-Agent: " : "", ua ? ua : "", ua ? "\r\n" : "", cookie ? "Cookie: " : "", cookie ? cookie : "",
                     cookie ? "\r\n" : "", ref ? "Referer: " : "", ref ? ref : "", ref ? "\r\n" : "");
    if (n <= 0 || n >= (int)sizeof req || send(fd, req, n, MSG_NOSIGNAL) != n) { close(fd); return -1; }
    static const int HDR = 16384;
    char *buf = malloc(HDR + READ_LEN + 1);
    int len = 0, hdr_end = -1;
    while (len < HDR + READ_LEN && !*abort_io) {
        ssize_t r = recv(fd, buf + len, HDR + READ_LEN - len, 0);
        if (r <= 0) break;
        len += r;
        buf[len] = 0;
        if (hdr_end < 0) { char *e = strstr(buf, "\r\n\r\n"); if (e) hdr_end = (int)(e - buf) + 4; else if (len >= HDR) break; }
        if (hdr_end >= 0 && len - hdr_end >= READ_LEN) break;
    }
    close(fd);
    *got = hdr_end > 0 ? len - hdr_end : 0;
    buf[len] = 0;
    int status = -1;
    if (*abort_io) status = -3;
    else if (hdr_end > 0 && sscanf(buf, "HTTP/%*s %d", &status) == 1) {
        char *cr = strcasestr(buf, "\r\nContent-Range:"), *cl = strcasestr(buf, "\r\nContent-Length:");
        char *slash = cr && cr < buf + hdr_end ? strchr(cr, '/') : NULL;
        if (slash) *total = strtoll(slash + 1, NULL, 10);
        else if (cl && cl < buf + hdr_end && status == 200) *total = strtoll(cl + 17, NULL, 10);
        if (body) { int bl = len - hdr_end < cap - 1 ? len - hdr_end : cap - 1; memcpy(body, buf + hdr_end, bl); body[bl] = 0; }
    }
    free(buf);
    return status;
}

static char *call_refresh(ff_t *s, const char *reason)
{
    char *fresh = NULL;
    pthread_mutex_lock(&s->cb_mu);
    if (s->cb) {
        const char *u = s->cb(s->cb_ud, reason);
        if (u && *u) fresh = strdup(u);
    }
    pthread_mutex_unlock(&s->cb_mu);
    flog("refresh (%s) -> %s", reason, fresh ? fresh : "(none)");
    return fresh;
}

/* One read at the current media position; a 403 asks for a fresh URL once. Call without mu held. */
static int fetch(ff_t *s, char *body, int cap)
{
    for (int attempt = 0; attempt < 2; attempt++) {
        pthread_mutex_lock(&s->mu);
        char *url = s->url ? strdup(s->url) : NULL, *ua = s->ua ? strdup(s->ua) : NULL;
        char *ck = s->cookie ? strdup(s->cookie) : NULL, *rf = s->referer ? strdup(s->referer) : NULL;
        double m = media_now(s);
        int64_t off = s->content_len > 0 && s->duration > 0 ? (int64_t)(s->content_len * (m / s->duration)) : 0, total = 0, got = 0;
        pthread_mutex_unlock(&s->mu);
        int st = url ? http_get(url, ua, ck, rf, off, &s->abort_io, &total, &got, body, cap) : -1;
        flog("GET %s @%lld -> %d", url ? url : "(null)", (long long)off, st);
        free(url); free(ua); free(ck); free(rf);
        pthread_mutex_lock(&s->mu);
        if (total > 0) s->content_len = total;
        if ((st >= 200 && st < 400) || st == 416) {
            if (st < 300) s->bytes += got;
            s->net403 = s->reopening = 0;
            s->err[0] = 0;
            pthread_mutex_unlock(&s->mu);
            return 0;
        }
        if (st == 403) s->net403 = 1;
        snprintf(s->err, sizeof s->err, st == -2 ? "unsupported URL scheme (stand-in reads http:// only)"
                 : st == -3 ? "aborted" : st < 0 ? "connect/read failed" : "HTTP %d", st);
        if (st != 403 || attempt > 0) { s->reopening = 0; pthread_mutex_unlock(&s->mu); return -1; }
        s->reopening = 1;
        pthread_mutex_unlock(&s->mu);
        char *fresh = call_refresh(s, "http 403");
        if (!fresh) { pthread_mutex_lock(&s->mu); s->reopening = 0; pthread_mutex_unlock(&s->mu); return -1; }
        pthread_mutex_lock(&s->mu);
        free(s->url);
        s->url = fresh;
        pthread_mutex_unlock(&s->mu);
    }
    return -1;
}

static void render(ff_t *s, uint8_t *p, double pts)
{
    int w = s->out_w, h = s->out_h, shift = (int)(pts * 40), bar = (int)(pts * w / 4) % w;
    long idx = lround(pts * FPS);
    for (int y = 0; y < h; y++) {
        uint8_t *row = p + (size_t)y * w * 4;
        for (int x = 0; x < w; x++) {
            int v = (((x + shift) / 40 + y / 40) & 1 ? 150 : 70) + s->bright;
            v = v < 0 ? 0 : v > 255 ? 255 : v;
            int white = x >= bar && x < bar + 8;
            row[x * 4 + 0] = white ? 255 : (uint8_t)v;
            row[x * 4 + 1] = white ? 255 : (uint8_t)(v * 3 / 4);
            row[x * 4 + 2] = white ? 255 : (uint8_t)(v / 2);
            row[x * 4 + 3] = 255;
        }
    }
    p[0] = idx & 0xff; p[1] = (idx >> 8) & 0xff; p[2] = (idx >> 16) & 0xff;
}

static void *worker(void *arg)
{
    ff_t *s = arg;
    pthread_mutex_lock(&s->mu);
    while (!s->stop) {
        double m = media_now(s);
        int want = !s->detached && (s->need_read || (!s->net_fail && m >= s->next_read_at) || (s->net_fail && now_s() >= s->retry_at));
        if (want) {
            s->need_read = 0;
            pthread_mutex_unlock(&s->mu);
            int rc = fetch(s, NULL, 0);
            pthread_mutex_lock(&s->mu);
            fold(s);
            s->net_fail = rc != 0;
            s->retry_at = now_s() + 2;
            s->next_read_at = media_now(s) + READ_EVERY;
            continue;
        }
        if (s->next_pts < m - 1.0) s->next_pts = grid(m);
        while (!s->net_fail && s->qcount < NQ && s->next_pts < s->duration && s->next_pts <= m + LEAD) {
            int k = s->next_slot, q = (s->qhead + s->qcount) % NQ;
            s->next_slot = (k + 1) % NSLOT;
            render(s, s->slot[k], s->next_pts);
            s->q_slot[q] = k;
            s->q_pts[q] = s->next_pts;
            s->qcount++;
            s->next_pts = grid(s->next_pts + 1.0 / FPS + 1e-9);
        }
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += 5000000;
        if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&s->cv, &s->mu, &ts);
    }
    pthread_mutex_unlock(&s->mu);
    return NULL;
}

/* ---- lifecycle ---- */
const char *ffcore_version(void) { return "ffcore-standin 1.0 (renders a test pattern)"; }
const char *ffcore_last_error(ff_t *s) { return s && s->err[0] ? s->err : NULL; }

ff_t *ffcore_create(void)
{
    ff_t *s = calloc(1, sizeof *s);
    pthread_mutex_init(&s->mu, NULL);
    pthread_mutex_init(&s->cb_mu, NULL);
    pthread_cond_init(&s->cv, NULL);
    s->rate = 1.0f;
    s->volume = 1.0f;
    s->sub_track = -1;
    s->out_w = SRC_W;
    s->out_h = SRC_H;
    for (int i = 0; i < NSLOT; i++) s->slot[i] = calloc((size_t)SRC_W * SRC_H, 4); /* output never exceeds the source size */
    return s;
}

void ffcore_close(ff_t *s)
{
    pthread_mutex_lock(&s->mu);
    s->stop = 1;
    int on = s->thr_on;
    s->thr_on = 0;
    pthread_cond_signal(&s->cv);
    pthread_mutex_unlock(&s->mu);
    if (on) pthread_join(s->thr, NULL);
    pthread_mutex_lock(&s->mu);
    s->stop = s->opened = s->running = s->paused = s->net_fail = s->net403 = s->reopening = s->qcount = s->nsw = 0;
    pthread_mutex_unlock(&s->mu);
}

void ffcore_destroy(ff_t *s)
{
    if (!s) return;
    ffcore_close(s);
    for (int i = 0; i < NSLOT; i++) free(s->slot[i]);
    free(s->url); free(s->ua); free(s->cookie); free(s->referer);
    pthread_mutex_destroy(&s->mu);
    pthread_mutex_destroy(&s->cb_mu);
    pthread_cond_destroy(&s->cv);
    free(s);
}

static double query_duration(const char *url)
{
    const char *q = strchr(url, '?');
    for (const char *p = q; p; p = strchr(p + 1, '&'))
        if (strncmp(p + 1, "duration=", 9) == 0) return strtod(p + 10, NULL);
    return 0;
}

int ffcore_open(ff_t *s, const char *url, const FFOpenOptions *o)
{
    ffcore_close(s);
    pthread_mutex_lock(&s->mu);
    set_str(&s->url, url);
    if (o) { set_str(&s->ua, o->user_agent); set_str(&s->cookie, o->cookie); set_str(&s->referer, o->referer); }
    s->err[0] = 0;
    s->content_len = 0;
    s->media0 = 0;
    pthread_mutex_unlock(&s->mu);
    if (s->abort_io) { snprintf(s->err, sizeof s->err, "aborted"); return -1; }
    char *body = malloc(READ_LEN + 1);
    if (fetch(s, body, READ_LEN + 1) != 0) { free(body); return -1; }
    pthread_mutex_lock(&s->mu);
    double d = query_duration(s->url);
    if (!(d > 0) && strncmp(body, "#EXTM3U", 7) == 0)
        for (char *p = strstr(body, "#EXTINF:"); p; p = strstr(p + 8, "#EXTINF:")) d += strtod(p + 8, NULL);
    free(body);
    s->duration = d > 0 ? d : 60.0;
    double start = o && o->start_at > 0 ? o->start_at : 0;
    s->media0 = s->raw0 = s->pcm_pos = start < s->duration ? start : s->duration;
    s->mono0 = now_s();
    s->rate = 1.0f;
    s->next_pts = grid(s->media0);
    s->next_read_at = s->media0 + READ_EVERY;
    s->opened = 1;
    s->detached = s->need_read = 0;
    s->drop_until = -1;
    s->thr_on = pthread_create(&s->thr, NULL, worker, s) == 0;
    pthread_mutex_unlock(&s->mu);
    flog("opened %s duration=%.3f", url, s->duration);
    return 0;
}

void ffcore_detach_io(ff_t *s) { pthread_mutex_lock(&s->mu); s->detached = 1; pthread_mutex_unlock(&s->mu); }
void ffcore_set_cookie(ff_t *s, const char *c) { pthread_mutex_lock(&s->mu); set_str(&s->cookie, c); pthread_mutex_unlock(&s->mu); }
void ffcore_set_refresh_url_callback(ff_t *s, refresh_fn fn, void *ud)
{
    pthread_mutex_lock(&s->cb_mu);
    s->cb = fn;
    s->cb_ud = ud;
    pthread_mutex_unlock(&s->cb_mu);
}
void ffcore_set_log_path(const char *path) { pthread_mutex_lock(&g_log_mu); set_str(&g_log_path, path); pthread_mutex_unlock(&g_log_mu); }
int ffcore_punch_file(const char *path, int64_t off, int64_t len)
{
    int fd = open(path, O_WRONLY);
    if (fd < 0) return -1;
    int rc = fallocate(fd, FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE, off, len);
    close(fd);
    return rc == 0 ? 0 : -1;
}
void ffcore_abort_inflight(ff_t *s) { s->abort_io = 1; }
void ffcore_clear_abort(ff_t *s) { s->abort_io = 0; }

/* ---- info ---- */
#define LOCKED(type, expr) { pthread_mutex_lock(&s->mu); type v_ = (expr); pthread_mutex_unlock(&s->mu); return v_; }
double ffcore_duration_sec(ff_t *s) LOCKED(double, s->opened ? s->duration : 0)
int ffcore_has_video(ff_t *s) LOCKED(int, s->opened)
int ffcore_has_audio(ff_t *s) LOCKED(int, s->opened)
double ffcore_video_fps(ff_t *s) LOCKED(double, s->opened ? FPS : 0)
int ffcore_audio_sample_rate(ff_t *s) LOCKED(int, s->opened ? RATE_HZ : 0)
int ffcore_audio_channels(ff_t *s) LOCKED(int, s->opened ? CHANNELS : 0)
int ffcore_video_is_hw(ff_t *s) { (void)s; return 0; }
int ffcore_video_hw_available(ff_t *s) { (void)s; return 0; }
int64_t ffcore_bytes_received(ff_t *s) LOCKED(int64_t, s->bytes)
int ffcore_net_403_seen(ff_t *s) LOCKED(int, s->net403)
int ffcore_reopen_in_flight(ff_t *s) LOCKED(int, s->reopening)
int ffcore_cache_overlay_state(ff_t *s, int64_t *cached, int64_t *total) { (void)s; *cached = *total = 0; return 0; }

/* ---- video ---- */
int ffcore_copy_next_video_frame_raw(ff_t *s, FFRawFrame *f, double *pts, int *status, FFVideoColor *color)
{
    int rc;
    pthread_mutex_lock(&s->mu);
    while (s->qcount > 0 && s->q_pts[s->qhead] < s->drop_until) { s->qhead = (s->qhead + 1) % NQ; s->qcount--; }
    if (!s->opened) rc = FF_ERR;
    else if (s->qcount == 0) rc = s->next_pts >= s->duration ? FF_EOF : FF_AGAIN;
    else {
        memset(f, 0, sizeof *f);
        f->plane[0] = s->slot[s->q_slot[s->qhead]];
        f->stride[0] = s->out_w * 4;
        f->w = s->out_w;
        f->h = s->out_h;
        f->pix_fmt = PIX_BGRA;
        if (pts) *pts = s->q_pts[s->qhead];
        if (color) color->mode = 0;
        s->qhead = (s->qhead + 1) % NQ;
        s->qcount--;
        pthread_cond_signal(&s->cv);
        rc = FF_OK;
    }
    pthread_mutex_unlock(&s->mu);
    if (status) *status = rc;
    return rc;
}
int ffcore_set_raw_output(ff_t *s, int as_bgra, int max_w, int max_h)
{
    (void)as_bgra;
    int w = SRC_W, h = SRC_H;
    if (max_w > 0 && max_h > 0 && (w > max_w || h > max_h)) {
        double k = fmin((double)max_w / w, (double)max_h / h);
        w = ((int)(w * k) & ~1) > 0 ? (int)(w * k) & ~1 : 2;
        h = ((int)(h * k) & ~1) > 0 ? (int)(h * k) & ~1 : 2;
    }
    pthread_mutex_lock(&s->mu);
    if (w != s->out_w || h != s->out_h) { s->out_w = w; s->out_h = h; s->qcount = 0; s->next_pts = grid(media_now(s)); }
    pthread_mutex_unlock(&s->mu);
    return 0;
}
int ffcore_set_tonemap(ff_t *s, int on) LOCKED(int, (s->tonemap = on, 0))
int ffcore_set_color_eq(ff_t *s, int b, int c, int sa, int hu, int g)
    LOCKED(int, (s->bright = b, s->contrast = c, s->sat = sa, s->hue = hu, s->gamma = g, 0))
double ffcore_video_drop_until(ff_t *s) LOCKED(double, s->drop_until)
void ffcore_set_video_drop_until(ff_t *s, double t) { pthread_mutex_lock(&s->mu); s->drop_until = t; pthread_mutex_unlock(&s->mu); }
void ffcore_set_present_floor(ff_t *s, double t) { pthread_mutex_lock(&s->mu); s->present_floor = t; pthread_mutex_unlock(&s->mu); }
int ffcore_set_gpu_output(ff_t *s, const FFGpuOutConfig *c, int enable) { (void)s; (void)c; (void)enable; return -1; }
int ffcore_gpu_output_active(ff_t *s) { (void)s; return 0; }
int ffcore_gpu_claim_frame(ff_t *s, uint32_t gen, int slot, uint32_t id) { (void)s; (void)gen; (void)slot; (void)id; return -1; }
int ffcore_copy_next_video_frame_gpu(ff_t *s, FFGpuFrame *f, double *pts, int *st) { (void)s; (void)f; (void)pts; if (st) *st = FF_ERR; return FF_ERR; }

/* ---- audio ---- */
int ffcore_read_audio_pcm(ff_t *s, float *buf, int max_frames, double *pts, int *status)
{
    int n = 0, rc;
    pthread_mutex_lock(&s->mu);
    if (!s->opened) rc = FF_ERR;
    else if (s->pcm_pos >= s->duration) rc = FF_EOF;
    else {
        n = (int)fmin(max_frames, ceil((s->duration - s->pcm_pos) * RATE_HZ));
        memset(buf, 0, sizeof(float) * (size_t)n * CHANNELS);
        if (pts) *pts = s->pcm_pos;
        s->pcm_pos += (double)n / RATE_HZ;
        rc = FF_OK;
    }
    pthread_mutex_unlock(&s->mu);
    if (status) *status = rc;
    return n;
}
int ffcore_audio_out_start(ff_t *s)
{
    pthread_mutex_lock(&s->mu);
    int rc = s->opened ? 0 : -1;
    if (s->opened && !s->running) { fold(s); s->running = 1; s->paused = 0; }
    pthread_mutex_unlock(&s->mu);
    return rc;
}
void ffcore_audio_out_stop(ff_t *s) { pthread_mutex_lock(&s->mu); fold(s); s->running = 0; s->nsw = 0; pthread_mutex_unlock(&s->mu); }
void ffcore_audio_out_pause(ff_t *s, int p) { pthread_mutex_lock(&s->mu); fold(s); s->paused = p != 0; pthread_mutex_unlock(&s->mu); }
void ffcore_audio_out_set_volume(ff_t *s, float v) { pthread_mutex_lock(&s->mu); s->volume = v; pthread_mutex_unlock(&s->mu); }
int ffcore_audio_out_running(ff_t *s) LOCKED(int, s->running)
int ffcore_audio_out_starved(ff_t *s) LOCKED(int, s->opened && (s->net_fail || media_now(s) >= s->duration))
double ffcore_audio_buffered_sec(ff_t *s) LOCKED(double, !s->opened || s->net_fail ? 0 : fmin(2.0, s->duration - media_now(s)))
double ffcore_audio_ring_sec(ff_t *s) { return ffcore_audio_buffered_sec(s); }
double ffcore_audio_clock_sec(ff_t *s) LOCKED(double, raw_now(s))
void ffcore_audio_clock_reset(ff_t *s, double base) { pthread_mutex_lock(&s->mu); fold(s); s->raw0 = base; s->nsw = 0; pthread_mutex_unlock(&s->mu); }
int ffcore_audio_out_take_rate_switches(ff_t *s, double *clocks, float *rates, int max)
{
    pthread_mutex_lock(&s->mu);
    int n = s->nsw < max ? s->nsw : max;
    memcpy(clocks, s->sw_clock, sizeof(double) * n);
    memcpy(rates, s->sw_rate, sizeof(float) * n);
    memmove(s->sw_clock, s->sw_clock + n, sizeof(double) * (s->nsw - n));
    memmove(s->sw_rate, s->sw_rate + n, sizeof(float) * (s->nsw - n));
    s->nsw -= n;
    pthread_mutex_unlock(&s->mu);
    return n;
}
int ffcore_audio_take_rate_switches(ff_t *s, uint64_t *at, float *rates, int max) { (void)s; (void)at; (void)rates; (void)max; return 0; }
int ffcore_set_rate(ff_t *s, float rate)
{
    if (!(rate > 0)) return -1;
    pthread_mutex_lock(&s->mu);
    fold(s);
    if (rate != s->rate && s->running && s->nsw < 16) { s->sw_clock[s->nsw] = s->raw0; s->sw_rate[s->nsw++] = rate; }
    s->rate = rate;
    pthread_mutex_unlock(&s->mu);
    return 0;
}
int ffcore_set_equalizer(ff_t *s, int on, float preamp, const float *gains)
{
    pthread_mutex_lock(&s->mu);
    s->eq_on = on;
    s->preamp = preamp;
    if (gains) memcpy(s->gains, gains, sizeof s->gains);
    float *g = s->gains;
    flog("equalizer on=%d preamp=%.1f gains=%.1f,%.1f,%.1f,%.1f,%.1f,%.1f,%.1f,%.1f,%.1f,%.1f", on, preamp,
         g[0], g[1], g[2], g[3], g[4], g[5], g[6], g[7], g[8], g[9]);
    pthread_mutex_unlock(&s->mu);
    return 0;
}

/* ---- tracks, chapters ---- */
static int put(char *buf, int size, const char *text) { if (buf && size > 0) snprintf(buf, size, "%s", text); return 0; }
int ffcore_audio_track_count(ff_t *s) LOCKED(int, s->opened ? 1 : 0)
int ffcore_audio_track_name(ff_t *s, int i, char *buf, int size) { (void)s; return i == 0 ? put(buf, size, "Audio 1") : FF_ERR; }
int ffcore_audio_track_meta(ff_t *s, int i, char *layout, int ls, int *ch, char *lang, int lgs, char *title, int ts)
{
    (void)s;
    if (i != 0) return FF_ERR;
    if (ch) *ch = CHANNELS;
    put(layout, ls, "stereo");
    put(lang, lgs, "und");
    return put(title, ts, "Audio 1");
}
int ffcore_audio_track_index(ff_t *s) LOCKED(int, s->opened ? s->audio_track : -1)
int ffcore_select_audio_track(ff_t *s, int i) LOCKED(int, i == 0 ? (s->audio_track = 0) : -1)
int ffcore_subtitle_track_count(ff_t *s) { (void)s; return 0; }
int ffcore_subtitle_track_name(ff_t *s, int i, char *buf, int size) { (void)s; (void)i; (void)buf; (void)size; return FF_ERR; }
int ffcore_subtitle_track_is_bitmap(ff_t *s, int i) { (void)s; (void)i; return 0; }
int ffcore_subtitle_track_index(ff_t *s) LOCKED(int, s->sub_track)
int ffcore_select_subtitle_track(ff_t *s, int i) LOCKED(int, i < 0 ? (s->sub_track = -1, 0) : -1)
int ffcore_chapter_count(ff_t *s) { (void)s; return 0; }
int ffcore_chapter_at(ff_t *s, int i, double *st, double *en, char *t, int ts) { (void)s; (void)i; (void)st; (void)en; (void)t; (void)ts; return FF_ERR; }

/* ---- seek ---- */
int ffcore_seek(ff_t *s, double t)
{
    pthread_mutex_lock(&s->mu);
    int rc = s->opened ? 0 : -1;
    if (s->opened) {
        t = t < 0 ? 0 : t > s->duration ? s->duration : t;
        fold(s);
        s->media0 = s->raw0 = s->pcm_pos = t;
        s->next_pts = grid(t);
        s->qcount = s->nsw = 0;
        s->need_read = 1;
        pthread_cond_signal(&s->cv);
    }
    pthread_mutex_unlock(&s->mu);
    return rc;
}
int ffcore_seek_precise(ff_t *s, double t) { return ffcore_seek(s, t); }
int ffcore_seek_precise_from(ff_t *s, double from, double until) { (void)from; return ffcore_seek(s, until); }
int ffcore_seek_thumb(ff_t *s, double t) { return ffcore_seek(s, t); }
int ffcore_seek_result_is_retryable(int rc) { return rc == FF_AGAIN; }

/* ---- subtitles: no embedded tracks; external renderers are absent (NULL) ---- */
int ffcore_copy_next_subtitle_raw(ff_t *s, FFSubtitleEvent *e, FFRawFrame *f, int *st) { (void)s; (void)e; (void)f; if (st) *st = FF_AGAIN; return FF_AGAIN; }
int ffcore_render_ass_at_raw(ff_t *s, double t, FFRawFrame *f, int *st) { (void)s; (void)t; (void)f; if (st) *st = FF_AGAIN; return FF_AGAIN; }
void *ffext_ass_create(const uint8_t *d, size_t n, int w, int h) { (void)d; (void)n; (void)w; (void)h; return NULL; }
int ffext_ass_render_raw(void *h, int64_t ms, FFRawFrame *f, int *has) { (void)h; (void)ms; (void)f; *has = 0; return 0; }
void ffext_ass_free(void *h) { (void)h; }
void *ffext_pgs_create(const uint8_t *d, size_t n) { (void)d; (void)n; return NULL; }
int ffext_pgs_render_raw(void *h, int64_t ms, FFRawFrame *f, int *has) { (void)h; (void)ms; (void)f; *has = 0; return 0; }
void ffext_pgs_free(void *h) { (void)h; }
void *ffext_vobsub_create(const uint8_t *sub, size_t n, const uint8_t *idx, size_t m) { (void)sub; (void)n; (void)idx; (void)m; return NULL; }
int ffext_vobsub_render_raw(void *h, int64_t ms, FFRawFrame *f, int *has) { (void)h; (void)ms; (void)f; *has = 0; return 0; }
void ffext_vobsub_free(void *h) { (void)h; }
