/*
 * STAND-IN for the native library p0core (a Remote Play client wrapped for Dratafen.Remote).
 * Neither that library nor a PlayStation can be had on the test machines, so this file gives the
 * 33 entry points that 002_DratafenRemote/src/Native.cs declares, with its signatures and struct
 * layouts, and nothing more:
 *  - real and small: API version 3, error strings, init and logging, a monotonic clock, the struct
 *    layout table, the idle controller state;
 *  - PSN helpers: the login, redirect and token addresses and the basic-auth value come from the
 *    environment (P0_PSN_LOGIN_URL, P0_PSN_REDIRECT_URL, P0_PSN_TOKEN_URL, P0_PSN_BASIC_AUTH; empty
 *    when unset); the token body is built from the code; the account id is the decimal user id as
 *    8 little-endian bytes; base64 is real;
 *  - the console side is plain, for there is no console: discovery reports an empty host list every
 *    ping interval, wake-up sends nothing, registration always fails (or is canceled), and a session
 *    reports Connected on start and a quit that is not an error on stop, and sends no video.
 * No packet is ever sent. Build: gcc -shared -fPIC -pthread -o libp0core.so p0core.c
 */
#include <ctype.h>
#include <stdarg.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define P0_OK 0
#define P0_ERR_INVALID_ARG 100
#define P0_ERR_BUF_TOO_SMALL 102
#define P0_ERR_NOT_RUNNING 103

#define LOG_ERROR 1
#define LOG_INFO 4

typedef struct { int8_t id; uint16_t x; uint16_t y; } P0Touch;

typedef struct {
    uint32_t buttons; uint8_t l2, r2;
    int16_t left_x, left_y, right_x, right_y;
    P0Touch touch0, touch1;
    float gyro_x, gyro_y, gyro_z, accel_x, accel_y, accel_z;
    uint8_t has_motion;
} P0ControllerState;

typedef struct {
    int32_t state; uint8_t ps5; uint16_t request_port;
    const char *addr, *name, *host_id, *host_type, *system_version, *running_app_titleid, *running_app_name;
} P0DiscoveredHost;

typedef struct {
    int32_t type; int32_t quit_reason; uint8_t quit_is_error; const char *quit_reason_str;
    uint8_t pin_incorrect, rumble_left, rumble_right; uint8_t led[3]; uint8_t player_index;
    const char *nickname; uint8_t trigger_type_left, trigger_type_right;
    uint8_t trigger_left[10], trigger_right[10]; uint8_t cant_display;
} P0Event;

typedef struct {
    uint8_t ps5; int32_t target; char server_nickname[33]; uint8_t server_mac[6];
    uint8_t rp_regist_key[16]; uint32_t rp_key_type; uint8_t rp_key[16];
} P0RegisteredHost;

typedef struct {
    int64_t recv_us; uint32_t index; int32_t frames_lost; uint8_t recovered; uint8_t is_header;
    int32_t codec; uint8_t selftest;
} P0VideoFrameInfo;

typedef struct {
    void (*on_event)(P0Event *, void *);
    uint8_t (*on_video)(uint8_t *, size_t, P0VideoFrameInfo *, void *);
    void (*on_audio_header)(int, int, int, void *);
    void (*on_audio)(uint8_t *, size_t, void *);
    void *user;
} P0SessionCallbacks;

typedef struct {
    const char *host; uint8_t ps5; uint8_t rp_regist_key[16]; uint8_t rp_key[16]; uint8_t psn_account_id[8];
    int32_t resolution, fps, bitrate_kbps, codec; uint8_t audio, video, dualsense;
} P0SessionConfig;

enum { EV_CONNECTED = 1, EV_LOGIN_PIN = 2, EV_QUIT = 3, EV_CANT_DISPLAY = 10, EV_SELFTEST = 11 };
enum { REGIST_FAILED = 1, REGIST_CANCELED = 2 };

/* ---- init, log, clock, errors ---------------------------------------------------------- */

static void (*g_log)(int, const char *, void *);
static void *g_log_user;
static uint32_t g_log_mask;

static void p0_logf(int level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void p0_logf(int level, const char *fmt, ...) {
    if (!g_log || !(g_log_mask & (uint32_t)level)) return;
    char line[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    g_log(level, line, g_log_user);
}

int p0_api_version(void) { return 3; }
const char *p0_chiaki_version(void) { return "stand-in p0core (no Remote Play)"; }

const char *p0_error_string(int err) {
    switch (err) {
    case P0_OK: return "ok";
    case P0_ERR_INVALID_ARG: return "invalid argument";
    case P0_ERR_BUF_TOO_SMALL: return "buffer too small";
    case P0_ERR_NOT_RUNNING: return "not running";
    default: return "unknown error";
    }
}

int p0_init(void (*log_cb)(int, const char *, void *), void *user, uint32_t level_mask) {
    g_log = log_cb; g_log_user = user; g_log_mask = level_mask;
    p0_logf(LOG_INFO, "p0core stand-in initialised (API 3, log mask %u)", level_mask);
    return P0_OK;
}

int64_t p0_now_us(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000 + t.tv_nsec / 1000;
}

int p0win_layout(int *out, int max) {
    const int v[] = {
        1,
        sizeof(P0DiscoveredHost), offsetof(P0DiscoveredHost, request_port), offsetof(P0DiscoveredHost, addr),
        offsetof(P0DiscoveredHost, running_app_name),
        sizeof(P0RegisteredHost), offsetof(P0RegisteredHost, server_nickname), offsetof(P0RegisteredHost, server_mac),
        offsetof(P0RegisteredHost, rp_key_type), offsetof(P0RegisteredHost, rp_key),
        sizeof(P0SessionConfig), offsetof(P0SessionConfig, rp_regist_key), offsetof(P0SessionConfig, psn_account_id),
        offsetof(P0SessionConfig, resolution), offsetof(P0SessionConfig, codec), offsetof(P0SessionConfig, dualsense),
        sizeof(P0Event), offsetof(P0Event, quit_reason_str), offsetof(P0Event, nickname),
        offsetof(P0Event, trigger_right), offsetof(P0Event, cant_display),
        sizeof(P0VideoFrameInfo), offsetof(P0VideoFrameInfo, recovered), offsetof(P0VideoFrameInfo, codec),
        offsetof(P0VideoFrameInfo, selftest),
        sizeof(P0SessionCallbacks), offsetof(P0SessionCallbacks, user),
        sizeof(P0ControllerState), offsetof(P0ControllerState, left_x), offsetof(P0ControllerState, touch0),
        offsetof(P0ControllerState, gyro_x), offsetof(P0ControllerState, has_motion),
        1,
    };
    int n = (int)(sizeof v / sizeof v[0]);
    for (int i = 0; i < n && i < max; i++) out[i] = v[i];
    return n;
}

void p0_controller_state_idle(P0ControllerState *st) {
    if (!st) return;
    memset(st, 0, sizeof *st);
    st->touch0.id = -1;
    st->touch1.id = -1;
}

/* ---- PSN helpers ------------------------------------------------------------------------ */

static const char *env_or_empty(const char *name) {
    const char *v = getenv(name);
    return v ? v : "";
}

const char *p0_psn_login_url(void) { return env_or_empty("P0_PSN_LOGIN_URL"); }
const char *p0_psn_redirect_url(void) { return env_or_empty("P0_PSN_REDIRECT_URL"); }
const char *p0_psn_token_url(void) { return env_or_empty("P0_PSN_TOKEN_URL"); }
const char *p0_psn_basic_auth(void) { return env_or_empty("P0_PSN_BASIC_AUTH"); }

int p0_psn_code_from_redirect(const char *url, char *code_out, size_t size) {
    if (!url || !code_out || size == 0) return P0_ERR_INVALID_ARG;
    const char *q = strchr(url, '?');
    for (const char *p = q; p; p = strchr(p + 1, '&')) {
        if (strncmp(p + 1, "code=", 5) != 0) continue;
        const char *v = p + 6;
        size_t n = strcspn(v, "&#");
        if (n == 0) return P0_ERR_INVALID_ARG;
        if (n + 1 > size) return P0_ERR_BUF_TOO_SMALL;
        memcpy(code_out, v, n);
        code_out[n] = 0;
        return P0_OK;
    }
    return P0_ERR_INVALID_ARG;
}

static size_t url_escape(const char *s, char *out, size_t size) {
    static const char hex[] = "0123456789ABCDEF";
    size_t n = 0;
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        int plain = isalnum(c) || c == '-' || c == '_' || c == '.' || c == '~';
        if (n + (plain ? 1 : 3) >= size) return (size_t)-1;
        if (plain) out[n++] = (char)c;
        else { out[n++] = '%'; out[n++] = hex[c >> 4]; out[n++] = hex[c & 15]; }
    }
    out[n] = 0;
    return n;
}

int p0_psn_token_body(const char *code, char *out, size_t size) {
    if (!code || !*code || !out) return P0_ERR_INVALID_ARG;
    char redirect[1024];
    if (url_escape(p0_psn_redirect_url(), redirect, sizeof redirect) == (size_t)-1) return P0_ERR_BUF_TOO_SMALL;
    int n = snprintf(out, size, "grant_type=authorization_code&code=%s&redirect_uri=%s", code, redirect);
    return n < 0 || (size_t)n >= size ? P0_ERR_BUF_TOO_SMALL : P0_OK;
}

int p0_psn_account_id_from_user_id(const char *user_id, uint8_t *out8) {
    if (!user_id || !*user_id || !out8) return P0_ERR_INVALID_ARG;
    uint64_t v = 0;
    for (const char *p = user_id; *p; p++) {
        if (!isdigit((unsigned char)*p)) return P0_ERR_INVALID_ARG;
        uint64_t next = v * 10 + (uint64_t)(*p - '0');
        if (next / 10 != v) return P0_ERR_INVALID_ARG;   /* past 64 bits */
        v = next;
    }
    for (int i = 0; i < 8; i++) out8[i] = (uint8_t)(v >> (8 * i));
    return P0_OK;
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

int p0_psn_account_id_to_base64(const uint8_t *id8, char *out, size_t size) {
    if (!id8 || !out) return P0_ERR_INVALID_ARG;
    if (size < 13) return P0_ERR_BUF_TOO_SMALL;
    size_t n = 0;
    for (int i = 0; i < 8; i += 3) {
        uint32_t b = (uint32_t)id8[i] << 16 | (i + 1 < 8 ? (uint32_t)id8[i + 1] << 8 : 0) | (i + 2 < 8 ? id8[i + 2] : 0);
        out[n++] = B64[b >> 18 & 63];
        out[n++] = B64[b >> 12 & 63];
        out[n++] = i + 1 < 8 ? B64[b >> 6 & 63] : '=';
        out[n++] = i + 2 < 8 ? B64[b & 63] : '=';
    }
    out[n] = 0;
    return P0_OK;
}

int p0_psn_account_id_from_base64(const char *b64, uint8_t *out8) {
    if (!b64 || !out8) return P0_ERR_INVALID_ARG;
    uint8_t buf[12];
    size_t len = strlen(b64), n = 0;
    if (len != 12) return P0_ERR_INVALID_ARG;
    for (size_t i = 0; i < len; i += 4) {
        uint32_t b = 0;
        int pad = 0;
        for (int k = 0; k < 4; k++) {
            char c = b64[i + k];
            const char *at = c ? strchr(B64, c) : NULL;
            if (c == '=') { pad++; b <<= 6; continue; }
            if (!at || pad) return P0_ERR_INVALID_ARG;
            b = b << 6 | (uint32_t)(at - B64);
        }
        buf[n++] = (uint8_t)(b >> 16);
        if (pad < 2) buf[n++] = (uint8_t)(b >> 8);
        if (pad < 1) buf[n++] = (uint8_t)b;
    }
    if (n != 8) return P0_ERR_INVALID_ARG;
    memcpy(out8, buf, 8);
    return P0_OK;
}

/* ---- a worker thread with a stop flag, shared by discovery, registration and sessions --- */

typedef struct {
    pthread_t thread;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    int stop;
    int running;
} Worker;

static void worker_init(Worker *w) {
    pthread_mutex_init(&w->mu, NULL);
    pthread_cond_init(&w->cv, NULL);
}

/* Waits up to ms for a stop; returns 1 when stopped. */
static int worker_wait(Worker *w, long ms) {
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += ms / 1000;
    t.tv_nsec += (ms % 1000) * 1000000L;
    if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&w->mu);
    while (!w->stop && pthread_cond_timedwait(&w->cv, &w->mu, &t) == 0) {}
    int stop = w->stop;
    pthread_mutex_unlock(&w->mu);
    return stop;
}

static void worker_stop(Worker *w) {
    pthread_mutex_lock(&w->mu);
    w->stop = 1;
    pthread_cond_broadcast(&w->cv);
    pthread_mutex_unlock(&w->mu);
}

static void worker_join(Worker *w) {
    worker_stop(w);
    if (w->running) pthread_join(w->thread, NULL);
    w->running = 0;
    pthread_mutex_destroy(&w->mu);
    pthread_cond_destroy(&w->cv);
}

/* ---- discovery: an empty host list every ping interval ---------------------------------- */

typedef struct {
    Worker w;
    uint32_t ping_ms;
    void (*cb)(P0DiscoveredHost *, size_t, void *);
    void *user;
} Discovery;

static void *discovery_run(void *arg) {
    Discovery *d = arg;
    do d->cb(NULL, 0, d->user);
    while (!worker_wait(&d->w, d->ping_ms));
    return NULL;
}

void *p0_discovery_start(const char **addrs, size_t count, uint32_t ping_ms,
                         void (*cb)(P0DiscoveredHost *, size_t, void *), void *user, int *err_out) {
    if (!cb || (count && !addrs) || ping_ms == 0) { if (err_out) *err_out = P0_ERR_INVALID_ARG; return NULL; }
    Discovery *d = calloc(1, sizeof *d);
    worker_init(&d->w);
    d->ping_ms = ping_ms; d->cb = cb; d->user = user;
    p0_logf(LOG_INFO, "discovery over %zu address(es) every %u ms (stand-in: nothing sent)", count, ping_ms);
    d->w.running = pthread_create(&d->w.thread, NULL, discovery_run, d) == 0;
    if (err_out) *err_out = P0_OK;
    return d;
}

void p0_discovery_free(void *d) {
    if (!d) return;
    worker_join(&((Discovery *)d)->w);
    free(d);
}

int p0_wakeup(const char *host, const uint8_t *rp_regist_key16, uint8_t ps5) {
    if (!host || !rp_regist_key16) return P0_ERR_INVALID_ARG;
    p0_logf(LOG_INFO, "wakeup %s %s (stand-in: nothing sent)", ps5 ? "PS5" : "PS4", host);
    return P0_OK;
}

/* ---- registration: fails, or is canceled ------------------------------------------------- */

typedef struct {
    Worker w;
    void (*cb)(int, P0RegisteredHost *, void *);
    void *user;
} Regist;

static void *regist_run(void *arg) {
    Regist *r = arg;
    int canceled = worker_wait(&r->w, 50);
    if (!canceled) p0_logf(LOG_ERROR, "Regist failed: no console answers (stand-in)");
    r->cb(canceled ? REGIST_CANCELED : REGIST_FAILED, NULL, r->user);
    return NULL;
}

void *p0_regist_start(const char *host, uint8_t broadcast, uint8_t ps5, const uint8_t *account_id8, uint32_t pin,
                      void (*cb)(int, P0RegisteredHost *, void *), void *user, int *err_out) {
    if (!host || !account_id8 || !cb) { if (err_out) *err_out = P0_ERR_INVALID_ARG; return NULL; }
    Regist *r = calloc(1, sizeof *r);
    worker_init(&r->w);
    r->cb = cb; r->user = user;
    p0_logf(LOG_INFO, "Regist %s %s%s with PIN %08u (stand-in: nothing sent)",
            ps5 ? "PS5" : "PS4", host, broadcast ? " by broadcast" : "", pin);
    r->w.running = pthread_create(&r->w.thread, NULL, regist_run, r) == 0;
    if (err_out) *err_out = P0_OK;
    return r;
}

void p0_regist_cancel(void *r) { if (r) worker_stop(&((Regist *)r)->w); }

void p0_regist_free(void *r) {
    if (!r) return;
    worker_join(&((Regist *)r)->w);
    free(r);
}

/* ---- sessions: Connected on start, a clean quit on stop, no video ------------------------ */

typedef struct {
    Worker w;
    P0SessionCallbacks cbs;
    char *host;
    int started;
    P0ControllerState pad;
} Session;

static void session_event(Session *s, P0Event *e) {
    if (s->cbs.on_event) s->cbs.on_event(e, s->cbs.user);
}

static void *session_run(void *arg) {
    Session *s = arg;
    P0Event e;
    memset(&e, 0, sizeof e);
    e.type = EV_CONNECTED;
    session_event(s, &e);
    while (!worker_wait(&s->w, 1000)) {}
    memset(&e, 0, sizeof e);
    e.type = EV_QUIT;
    e.quit_reason_str = "stopped";
    session_event(s, &e);
    return NULL;
}

void *p0_session_create(const P0SessionConfig *cfg, const P0SessionCallbacks *cbs, int *err_out) {
    if (!cfg || !cbs || !cfg->host) { if (err_out) *err_out = P0_ERR_INVALID_ARG; return NULL; }
    Session *s = calloc(1, sizeof *s);
    worker_init(&s->w);
    s->cbs = *cbs;
    s->host = strdup(cfg->host);
    p0_controller_state_idle(&s->pad);
    p0_logf(LOG_INFO, "session for %s %s %dp%d (stand-in: no console)", cfg->ps5 ? "PS5" : "PS4",
            s->host, cfg->resolution, cfg->fps);
    if (err_out) *err_out = P0_OK;
    return s;
}

int p0_session_start(void *h) {
    Session *s = h;
    if (!s || s->started) return P0_ERR_INVALID_ARG;
    s->started = 1;
    s->w.running = pthread_create(&s->w.thread, NULL, session_run, s) == 0;
    return s->w.running ? P0_OK : P0_ERR_NOT_RUNNING;
}

int p0_session_stop(void *h) {
    if (!h) return P0_ERR_INVALID_ARG;
    worker_stop(&((Session *)h)->w);
    return P0_OK;
}

int p0_session_null_callbacks(void *h) {
    Session *s = h;
    if (!s) return P0_ERR_INVALID_ARG;
    memset(&s->cbs, 0, sizeof s->cbs);
    return P0_OK;
}

void p0_session_debug_cantdisplay(void *h, uint8_t cant) {
    Session *s = h;
    if (!s) return;
    P0Event e;
    memset(&e, 0, sizeof e);
    e.type = EV_CANT_DISPLAY;
    e.cant_display = cant;
    session_event(s, &e);
}

/* One event and one video sample through the callbacks, so the caller sees the glue works. */
int p0_session_selftest(void *h) {
    Session *s = h;
    if (!s) return -1;
    P0Event e;
    memset(&e, 0, sizeof e);
    e.type = EV_SELFTEST;
    session_event(s, &e);
    uint8_t sample[4] = {0, 0, 0, 1};
    P0VideoFrameInfo info;
    memset(&info, 0, sizeof info);
    info.recv_us = p0_now_us();
    info.selftest = 1;
    if (s->cbs.on_video) s->cbs.on_video(sample, sizeof sample, &info, s->cbs.user);
    return P0_OK;
}

void p0_session_free(void *h) {
    Session *s = h;
    if (!s) return;
    worker_join(&s->w);
    free(s->host);
    free(s);
}

int p0_session_set_login_pin(void *h, const char *pin) {
    if (!h || !pin) return P0_ERR_INVALID_ARG;
    p0_logf(LOG_INFO, "login PIN taken (%zu digits)", strlen(pin));
    return P0_OK;
}

int p0_session_request_idr(void *h) {
    if (!h) return P0_ERR_INVALID_ARG;
    p0_logf(LOG_INFO, "IDR requested");
    return P0_OK;
}

int p0_session_goto_bed(void *h) {
    if (!h) return P0_ERR_INVALID_ARG;
    p0_logf(LOG_INFO, "go to bed (stand-in: nothing sent)");
    return P0_OK;
}

int p0_session_set_controller(void *h, const P0ControllerState *st) {
    Session *s = h;
    if (!s || !st) return P0_ERR_INVALID_ARG;
    s->pad = *st;
    return P0_OK;
}
