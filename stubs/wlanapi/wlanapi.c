/*
 * wlanapi.c - a stand-in for Windows' wlanapi.dll (Native Wifi) on Linux; not Windows' code.
 *
 * Mono loads it as libwlanapi.so for [DllImport("wlanapi.dll")]. It drives no radio: it serves
 * what a scenario file describes (format: top of sample.scenario) in the real API's layouts.
 * The file, $WLANAPI_SCENARIO or else sample.scenario beside this library, is read again at
 * every call; if it can't be, every call fails with 1359. Bad lines are skipped.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libwlanapi.so wlanapi.c -lpthread -ldl
 * Every non-static function is exported. On x86_64 DWORD and BOOL are 32 bits. Blocks returned
 * are malloc'ed; WlanFreeMemory frees them.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_NOT_FOUND 1168u
#define ERROR_INTERNAL_ERROR 1359u
#define ERROR_INVALID_STATE 5023u
#define ERROR_NDIS_DOT11_POWER_STATE_INVALID 0x80342002u

#define SOURCE_ACM 0x8u
#define OP_RSSI 0x10000102
#define SCAN_DELAY_MS 250
#define UNSET 0x7fffffff /* a value the scenario left out */

/* ---- native layouts; the reader steps through arrays by these sizes ---- */

typedef struct { uint32_t len; uint8_t bytes[32]; } dot11_ssid;

typedef struct { /* WLAN_INTERFACE_INFO */
    uint8_t guid[16];
    uint16_t description[256];
    uint32_t state; /* 1 connected, 4 disconnected */
} iface_info;

typedef struct { uint32_t count, index; iface_info item[]; } iface_list;

typedef struct { /* WLAN_BSS_ENTRY */
    dot11_ssid ssid;
    uint32_t phy_id;
    uint8_t bssid[6];
    uint32_t bss_type, phy_type;
    int32_t rssi;
    uint32_t link_quality;
    uint8_t in_reg_domain;
    uint16_t beacon_period;
    uint64_t timestamp, host_timestamp;
    uint16_t capability;
    uint32_t center_khz, rate_set_bytes;
    uint16_t rate_set[126];
    uint32_t ie_offset, ie_size; /* the offset counts from the entry's start */
} bss_entry;

typedef struct { uint32_t total_size, count; bss_entry item[]; } bss_list;

typedef struct { /* WLAN_AVAILABLE_NETWORK */
    uint16_t profile[256];
    dot11_ssid ssid;
    uint32_t bss_type, bssids, connectable, not_connectable_reason, phy_count, phys[8], more_phys;
    uint32_t quality, security_enabled, auth, cipher, flags, reserved;
} avail_network;

typedef struct { uint32_t count, index; avail_network item[]; } avail_list;

typedef struct { /* WLAN_CONNECTION_ATTRIBUTES */
    uint32_t state, mode;
    uint16_t profile[256];
    dot11_ssid ssid;
    uint32_t bss_type;
    uint8_t bssid[6];
    uint32_t phy_type, phy_index, quality, rx_kbps, tx_kbps;
    uint32_t security_enabled, onex_enabled, auth, cipher;
} conn_attr;

typedef struct { /* WLAN_RADIO_STATE; states are 1 on, 2 off */
    uint32_t count;
    struct { uint32_t phy_index, software, hardware; } phy[64];
} radio_state;

typedef struct { /* WLAN_INTERFACE_CAPABILITY */
    uint32_t type, dot11d, max_ssids, max_bssids, phy_count, phys[64];
} capability;

typedef struct { /* WLAN_NOTIFICATION_DATA */
    uint32_t source, code;
    uint8_t guid[16];
    uint32_t size;
    void *data;
} notification;

_Static_assert(sizeof(iface_info) == 532 && sizeof(bss_entry) == 360 && sizeof(avail_network) == 628 &&
               sizeof(conn_attr) == 604 && sizeof(radio_state) == 772, "sizes");
_Static_assert(offsetof(bss_entry, capability) == 88 && offsetof(bss_entry, ie_offset) == 352 &&
               offsetof(conn_attr, phy_type) == 568 && offsetof(notification, data) == 32, "offsets");

/* ---- the scenario ---- */

typedef struct { size_t len; uint8_t p[4096]; } bytes; /* more than a frame holds */
typedef struct { uint32_t n, v[64]; } phy_list;

typedef struct { /* what one line gives; each statement has its own keys */
    char name[256]; /* adapter: UTF-8 */
    uint8_t guid[16]; /* in memory order */
    phy_list phys;
    uint32_t software, hardware; /* radio: 1 on, 0 off */
    dot11_ssid ssid; /* connection and bss */
    uint8_t bssid[6];
    uint32_t freq, phy, quality, cap, beacon, auth, cipher;
    uint32_t rx, tx, security, channel; /* connection only; rates in kbps */
    int32_t rssi;
    bytes ie; /* bss only */
} item;

typedef struct {
    int adapter, connected, scan_fail; /* adapter and connection: not "none" */
    item a, r, c; /* the adapter, radio and connection lines */
    const char *fn; /* the call being served (op: its opcode, else -1) and the error it gets */
    long long op;
    uint32_t error;
    item *b; /* the bss lines */
    size_t nb;
} scen;

/* Defaults; UNSET where they depend on other values. */
static const item NEW_ITEM = {
    .name = "Simulated Wi-Fi adapter (scenario file)",
    .guid = {0x0e, 0x5f, 0x2d, 0x6b, 0x41, 0x8c, 0x7d, 0x4a, 0x9e, 0x35, 0x1f, 0x0a, 0x2c, 0x7b, 0x4d, 0x93},
    .phys = {6, {4, 5, 6, 7, 8, 10}}, .software = 1, .hardware = 1, .ssid.len = UNSET, .freq = UNSET,
    .phy = UNSET, .quality = UNSET, .cap = UNSET, .beacon = UNSET, .auth = UNSET, .cipher = UNSET,
    .rx = 144400, .tx = 144400, .security = 1, .channel = UNSET, .rssi = UNSET
};

static const struct { const char *name; uint32_t code; } ERROR_NAMES[] = {
    {"ERROR_ACCESS_DENIED", 5}, {"ERROR_SERVICE_DOES_NOT_EXIST", 1060},
    {"ERROR_SERVICE_NOT_ACTIVE", 1062}, {"ERROR_NDIS_DOT11_POWER_STATE_INVALID", 0x80342002u}, {0}
};

/* ---- parsing ---- */

/* A decimal or 0x-hex number filling the word (a leading 0 is not octal). */
static int num(const char *s, long long *v)
{
    char *end;
    *v = strtoll(s, &end, s[0] == '0' && (s[1] | 32) == 'x' ? 16 : 10);
    return *s && !*end;
}

/* Mbps such as 866.7 into kbps, by hand: the locale may use a decimal comma. */
static int kbps(const char *s, uint32_t *out)
{
    char *end;
    unsigned long long v = strtoull(s, &end, 10) * 1000;
    if (*end == '.')
        for (unsigned w = 100; isdigit((unsigned char)*++end); w /= 10) v += (unsigned)(*end - '0') * w;
    *out = (uint32_t)v;
    return isdigit((unsigned char)*s) && !*end && v < UNSET;
}

/* {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}, braces optional; the first three parts are stored
 * little-endian, as in a GUID's memory. */
static int guid(const char *s, uint8_t *g)
{
    unsigned d1, d2, d3;
    int end = 0;
    s += *s == '{';
    sscanf(s, "%8x-%4x-%4x-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx%n", &d1, &d2, &d3,
           g + 8, g + 9, g + 10, g + 11, g + 12, g + 13, g + 14, g + 15, &end);
    uint16_t w[2] = {(uint16_t)d2, (uint16_t)d3};
    memcpy(g, &d1, 4);
    memcpy(g + 4, w, 4);
    return end && (!s[end] || !strcmp(s + end, "}"));
}

/* Appends the bytes of hex words, each an even run of digits; a bad word appends nothing. */
static int add_hex(bytes *b, char **w, int n)
{
    size_t len = b->len;
    for (int i = 0; i < n; i++)
        for (const char *s = w[i]; *s; s += 2) {
            if (!isxdigit((unsigned char)s[0]) || !isxdigit((unsigned char)s[1]) || len == sizeof b->p) return 0;
            b->p[len++] = (uint8_t)strtol((char[3]){s[0], s[1]}, NULL, 16);
        }
    b->len = len;
    return 1;
}

enum { NUM, TEXT, SSID, MAC, GUID, PHYS, ONOFF, MBPS, HEX };
typedef struct { const char *key; int type; size_t off; long long lo, hi; } field;

#define K(f) offsetof(item, f)
static const field KEYS[] = {
    {"name", TEXT, K(name)}, {"guid", GUID, K(guid)}, {"phys", PHYS, K(phys)},
    {"software", ONOFF, K(software)}, {"hardware", ONOFF, K(hardware)}, {"ssid", SSID, K(ssid)},
    {"bssid", MAC, K(bssid)}, {"freq", NUM, K(freq), 2400, 7200}, {"phy", NUM, K(phy), 0, 255},
    {"rssi", NUM, K(rssi), -128, 127}, {"quality", NUM, K(quality), 0, 100}, {"cap", NUM, K(cap), 0, 0xffff},
    {"beacon", NUM, K(beacon), 0, 0xffff}, {"auth", NUM, K(auth), 0, UNSET - 1},
    {"cipher", NUM, K(cipher), 0, UNSET - 1}, {"rx", MBPS, K(rx)}, {"tx", MBPS, K(tx)},
    {"security", ONOFF, K(security)}, {"channel", NUM, K(channel), 0, 255}, {"ie", HEX, K(ie)}, {0}
};

/* Sets an item's fields from key=value words; 0 when a key is unknown or a value doesn't parse. */
static int set_fields(item *it, char **k, char **v, int n)
{
    for (int i = 0; i < n; i++) {
        const field *f = KEYS;
        while (f->key && strcmp(f->key, k[i])) f++;
        if (!f->key || !v[i]) return 0;
        uint8_t *p = (uint8_t *)it + f->off;
        uint32_t *u = (uint32_t *)p;
        phy_list *l = (phy_list *)p;
        long long x = 0;
        int ok = 0;
        switch (f->type) {
        case NUM: ok = num(v[i], &x) && x >= f->lo && x <= f->hi; *u = (uint32_t)x; break;
        case TEXT: ok = strlen(v[i]) < 256; snprintf((char *)p, 256, "%s", v[i]); break;
        case SSID: ok = (*u = (uint32_t)strlen(v[i])) <= 32; memcpy(p + 4, v[i], ok ? *u : 0); break;
        case GUID: ok = guid(v[i], p); break;
        case MBPS: ok = kbps(v[i], u); break;
        case HEX: ok = add_hex((bytes *)p, &v[i], 1); break;
        case ONOFF:
            ok = !strcmp(v[i], "on") || !strcmp(v[i], "off");
            *u = !strcmp(v[i], "on");
            break;
        case MAC:
            sscanf(v[i], "%2hhx:%2hhx:%2hhx:%2hhx:%2hhx:%2hhx%n", p, p + 1, p + 2, p + 3, p + 4, p + 5, &ok);
            ok = ok && !v[i][ok];
            break;
        case PHYS: /* comma-separated */
            l->n = 0;
            for (char *s = v[i], *e; s && (ok = l->n < 64); s = e) {
                if ((e = strchr(s, ','))) *e++ = 0;
                if (!num(s, &x) || x < 0 || x > 255) return 0;
                l->v[l->n++] = (uint32_t)x;
            }
            break;
        }
        if (!ok) return 0;
    }
    return 1;
}

/* Splits a line in place into words, key=value or bare, up to max (else 0). A value may be
 * "quoted" (with \" and \\); a word starting with # begins a comment. */
static int split(char *s, char **key, char **val, int max)
{
    int n = 0;
    for (;; n++) {
        while (isspace((unsigned char)*s)) s++;
        if (!*s || *s == '#') return n;
        if (n == max) return 0;
        key[n] = s;
        val[n] = NULL;
        while (*s && *s != '=' && !isspace((unsigned char)*s)) s++;
        if (*s == '=') {
            *s++ = 0;
            val[n] = s;
            if (*s == '"') {
                char *d = val[n] = ++s;
                for (; *s && *s != '"'; *d++ = *s++)
                    if (*s == '\\' && s[1]) s++;
                s += *s == '"';
                *d = 0;
                continue;
            }
            while (*s && !isspace((unsigned char)*s)) s++;
        }
        if (*s) *s++ = 0;
    }
}

static void dflt(uint32_t *x, uint32_t value) { if (*x == UNSET) *x = value; }

/* An unset rssi or quality follows from the other, by Windows' rule (quality 0 at -100 dBm to
 * 100 at -50); with both unset the rssi is def. */
static void fill_signal(item *n, int32_t def)
{
    if (n->rssi == UNSET && n->quality == UNSET) n->rssi = def;
    if (n->quality == UNSET) n->quality = (uint32_t)(n->rssi < -100 ? 0 : n->rssi > -50 ? 100 : 2 * (n->rssi + 100));
    if (n->rssi == UNSET) n->rssi = (int32_t)n->quality / 2 - 100;
}

static void parse_line(scen *sc, char *line)
{
    char *k[4097], *v[4097]; /* "ie" and a whole frame's bytes, one a word */
    int n = split(line, k, v, 4097);
    if (!n || v[0]) return;
    const char *kw = k[0], *word = n == 2 && !v[1] ? k[1] : "";
    item x = NEW_ITEM, *grown;
    if (!strcmp(kw, "ie") && sc->nb) {
        add_hex(&sc->b[sc->nb - 1].ie, k + 1, n - 1);
    } else if (!strcmp(kw, "error") && n == 3 && !v[1] && !v[2]) {
        char *colon = strchr(k[1], ':'); /* WlanQueryInterface:OPCODE */
        long long op, code = -1;
        if (colon) *colon++ = 0;
        if (strcmp(k[1], sc->fn) || (colon && (!num(colon, &op) || op != sc->op))) return;
        for (int i = 0; ERROR_NAMES[i].name; i++)
            if (!strcmp(k[2], ERROR_NAMES[i].name)) code = ERROR_NAMES[i].code;
        if (code >= 0 || num(k[2], &code)) sc->error = (uint32_t)code;
    } else if (*word) {
        if (!strcmp(kw, "adapter") && !strcmp(word, "none")) sc->adapter = 0;
        if (!strcmp(kw, "connection") && !strcmp(word, "none")) sc->connected = 0;
        if (!strcmp(kw, "radio") && !strcmp(word, "off")) sc->r.software = 0, sc->r.hardware = 1;
        if (!strcmp(kw, "scan") && (!strcmp(word, "ok") || !strcmp(word, "fail"))) sc->scan_fail = word[0] == 'f';
    } else if (!set_fields(&x, k + 1, v + 1, n - 1)) {
        /* a bad key or value: the line is skipped */
    } else if (!strcmp(kw, "bss") && (grown = realloc(sc->b, (sc->nb + 1) * sizeof *grown))) {
        dflt(&x.ssid.len, 0);
        dflt(&x.freq, 2437);
        dflt(&x.phy, x.freq < 3000 ? 7 : x.freq < 5925 ? 8 : 10);
        dflt(&x.cap, 0x0011);
        dflt(&x.beacon, 100);
        dflt(&x.auth, x.cap & 0x10 ? 7 : 1); /* by the privacy bit */
        dflt(&x.cipher, x.cap & 0x10 ? 4 : 0);
        fill_signal(&x, -70);
        sc->b = grown;
        sc->b[sc->nb++] = x;
    } else if (!strcmp(kw, "adapter")) {
        sc->a = x;
        sc->adapter = 1;
    } else if (!strcmp(kw, "radio")) {
        sc->r = x;
    } else if (!strcmp(kw, "connection")) {
        sc->c = x;
        sc->connected = 1;
    }
}

static FILE *open_scenario(void)
{
    const char *env = getenv("WLANAPI_SCENARIO"), *slash;
    char path[4096] = "sample.scenario";
    Dl_info info;
    if (env && *env) return fopen(env, "r");
    if (dladdr((void *)open_scenario, &info) && info.dli_fname && (slash = strrchr(info.dli_fname, '/')))
        snprintf(path, sizeof path, "%.*ssample.scenario", (int)(slash + 1 - info.dli_fname), info.dli_fname);
    return fopen(path, "r");
}

/* Reads the scenario afresh for function fn (and opcode op); nonzero is the call's error. */
static uint32_t load(scen *sc, const char *fn, long long op)
{
    memset(sc, 0, sizeof *sc);
    sc->a = sc->r = sc->c = NEW_ITEM;
    sc->adapter = 1;
    sc->fn = fn;
    sc->op = op;
    FILE *f = open_scenario();
    if (!f) return ERROR_INTERNAL_ERROR;
    char *line = NULL;
    size_t cap = 0;
    while (getline(&line, &cap, f) >= 0) parse_line(sc, line);
    free(line);
    fclose(f);

    /* What the connection left out comes from the network with its BSSID, else defaults. */
    item *c = &sc->c;
    for (size_t i = 0; i < sc->nb; i++) {
        const item *b = &sc->b[i];
        if (memcmp(b->bssid, c->bssid, 6)) continue;
        if (c->ssid.len == UNSET) c->ssid = b->ssid;
        dflt(&c->phy, b->phy);
        dflt(&c->channel, b->freq == 2484 ? 14 : b->freq < 3000 ? (b->freq - 2407) / 5
                          : b->freq == 5935 ? 2 : b->freq > 5950 ? (b->freq - 5950) / 5 : (b->freq - 5000) / 5);
        if (c->rssi == UNSET && c->quality == UNSET) c->rssi = b->rssi, c->quality = b->quality;
        break;
    }
    dflt(&c->ssid.len, 0);
    dflt(&c->phy, 7);
    dflt(&c->channel, 0);
    dflt(&c->auth, 7);
    dflt(&c->cipher, 4);
    fill_signal(c, -60);

    if (sc->error) free(sc->b);
    return sc->error;
}

static int radio_on(const scen *sc) { return sc->r.software && sc->r.hardware; }
static int connected(const scen *sc) { return sc->adapter && sc->connected && radio_on(sc); }

static int same_ssid(const dot11_ssid *a, const dot11_ssid *b)
{
    return a->len == b->len && !memcmp(a->bytes, b->bytes, a->len);
}

/* ---- client handles and the scan notification ---- */

typedef void (*callback)(notification *data, void *context);

typedef struct {
    /* Guards the rest and is held around each callback, so an unregister or close returns only
     * after a callback on another thread has ended. Recursive: a callback may unregister. */
    pthread_mutex_t mu;
    callback cb;
    void *ctx;
    uint32_t source;
    int closing;
    int refs; /* the client's, plus one per scan in flight */
    int scan_fail; /* the last scan's outcome */
} handle;

static void release(handle *h)
{
    pthread_mutex_lock(&h->mu);
    int last = --h->refs == 0;
    pthread_mutex_unlock(&h->mu);
    if (last) {
        pthread_mutex_destroy(&h->mu);
        free(h);
    }
}

/* After a delay, tells a callback registered for the ACM source that the scan ended. */
static void *scan_thread(void *arg)
{
    handle *h = arg;
    nanosleep(&(struct timespec){0, SCAN_DELAY_MS * 1000000L}, NULL);
    pthread_mutex_lock(&h->mu);
    if (!h->closing && h->cb && (h->source & SOURCE_ACM)) {
        notification data = {SOURCE_ACM, h->scan_fail ? 8 : 7}; /* scan failed, scan complete */
        h->cb(&data, h->ctx);
    }
    pthread_mutex_unlock(&h->mu);
    release(h);
    return NULL;
}

/* ---- the API ---- */

/* Loads the scenario for a call and, for a call on an interface, checks it exists. */
static uint32_t begin(scen *sc, const void *iface, void **out, const char *fn, long long op)
{
    if (!out) return ERROR_INVALID_PARAMETER;
    *out = NULL;
    uint32_t rc = load(sc, fn, op);
    if (!rc && iface && (!sc->adapter || memcmp(iface, sc->a.guid, 16))) {
        free(sc->b);
        rc = ERROR_NOT_FOUND;
    }
    return rc;
}

/* Hands a block to the caller; NULL means allocating it failed. */
static uint32_t give(scen *sc, void **out, void *block)
{
    free(sc->b);
    *out = block;
    return block ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **out)
{
    scen sc;
    uint32_t rc = negotiated ? begin(&sc, NULL, out, __func__, -1) : ERROR_INVALID_PARAMETER;
    if (rc) return rc;
    free(sc.b);
    handle *h = calloc(1, sizeof *h);
    if (!h) return ERROR_NOT_ENOUGH_MEMORY;
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&h->mu, &attr);
    pthread_mutexattr_destroy(&attr);
    h->refs = 1;
    *negotiated = 2;
    *out = h;
    return 0;
}

/* No callback runs after this returns; scans in flight end without calling back. */
uint32_t WlanCloseHandle(void *client, void *reserved)
{
    handle *h = client;
    if (!h) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&h->mu);
    h->closing = 1;
    pthread_mutex_unlock(&h->mu);
    release(h);
    return 0;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}

uint32_t WlanEnumInterfaces(void *h, void *reserved, void **out)
{
    scen sc;
    uint32_t rc = begin(&sc, NULL, out, __func__, -1);
    if (rc) return rc;
    iface_list *l = calloc(1, sizeof *l + sizeof l->item[0]);
    if (l && sc.adapter) {
        iface_info *e = &l->item[0];
        l->count = 1;
        memcpy(e->guid, sc.a.guid, 16);
        e->state = connected(&sc) ? 1 : 4;
        /* UTF-8 into UTF-16, with surrogate pairs above U+FFFF. */
        const unsigned char *p = (const unsigned char *)sc.a.name;
        for (int n = 0; *p && n < 254;) {
            uint32_t c = *p++, more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0;
            for (c &= 0x7f >> more; more && (*p & 0xc0) == 0x80; more--) c = c << 6 | (*p++ & 0x3f);
            if (c >= 0x10000) e->description[n++] = (uint16_t)(0xd7c0 + (c >> 10)), c = 0xdc00 + (c & 0x3ff);
            e->description[n++] = (uint16_t)c;
        }
    }
    return give(&sc, out, l);
}

/* The networks stay the same; the end of the scan is reported from another thread. */
uint32_t WlanScan(void *client, const void *iface, const void *ssid, const void *ie, void *reserved)
{
    handle *h = client;
    scen sc;
    void *unused;
    pthread_t thread;
    uint32_t rc = h ? begin(&sc, iface, &unused, __func__, -1) : ERROR_INVALID_PARAMETER;
    if (rc) return rc;
    int on = radio_on(&sc), fail = sc.scan_fail;
    free(sc.b);
    if (!on) return ERROR_NDIS_DOT11_POWER_STATE_INVALID;
    pthread_mutex_lock(&h->mu);
    h->refs++;
    h->scan_fail = fail;
    pthread_mutex_unlock(&h->mu);
    if (pthread_create(&thread, NULL, scan_thread, h)) {
        release(h);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    pthread_detach(thread);
    return 0;
}

/* Only the ACM source is ever notified; source 0 unregisters. */
uint32_t WlanRegisterNotification(void *client, uint32_t source, int32_t ignore_duplicate, callback cb,
                                         void *context, void *reserved, uint32_t *previous)
{
    handle *h = client;
    scen sc;
    void *unused;
    if (!h || (source && !cb)) return ERROR_INVALID_PARAMETER;
    if (source) {
        uint32_t rc = begin(&sc, NULL, &unused, __func__, -1);
        if (rc) return rc;
        free(sc.b);
    }
    pthread_mutex_lock(&h->mu);
    if (previous) *previous = h->source;
    h->source = source;
    h->cb = cb;
    h->ctx = context;
    pthread_mutex_unlock(&h->mu);
    return 0;
}

/* All networks in file order: the SSID, type and security filters aren't implemented. */
uint32_t WlanGetNetworkBssList(void *h, const void *iface, const void *ssid, int32_t bss_type,
                                      int32_t security, void *reserved, void **out)
{
    scen sc;
    uint32_t rc = begin(&sc, iface, out, __func__, -1);
    if (rc) return rc;
    if (!radio_on(&sc)) {
        free(sc.b);
        return ERROR_NDIS_DOT11_POWER_STATE_INVALID;
    }
    /* The element bytes follow the entries. */
    size_t at = sizeof(bss_list) + sc.nb * sizeof(bss_entry), total = at;
    for (size_t i = 0; i < sc.nb; i++) total += sc.b[i].ie.len;
    bss_list *l = calloc(1, total);
    if (l) {
        l->total_size = (uint32_t)total;
        l->count = (uint32_t)sc.nb;
    }
    for (size_t i = 0; l && i < sc.nb; i++) {
        const item *b = &sc.b[i];
        bss_entry *e = &l->item[i];
        *e = (bss_entry){.ssid = b->ssid, .bss_type = 1 /* infrastructure */, .phy_type = b->phy,
                         .rssi = b->rssi, .link_quality = b->quality, .beacon_period = (uint16_t)b->beacon,
                         .capability = (uint16_t)b->cap, .center_khz = b->freq * 1000};
        memcpy(e->bssid, b->bssid, 6);
        if (b->ie.len) {
            e->ie_offset = (uint32_t)(at - ((uint8_t *)e - (uint8_t *)l));
            e->ie_size = (uint32_t)b->ie.len;
            memcpy((uint8_t *)l + at, b->ie.p, b->ie.len);
            at += b->ie.len;
        }
    }
    return give(&sc, out, l);
}

/* One entry per SSID (hidden networks share one) with its best signal. */
uint32_t WlanGetAvailableNetworkList(void *h, const void *iface, uint32_t flags, void *reserved, void **out)
{
    scen sc;
    uint32_t rc = begin(&sc, iface, out, __func__, -1);
    if (rc) return rc;
    size_t nb = radio_on(&sc) ? sc.nb : 0;
    avail_list *l = calloc(1, sizeof *l + nb * sizeof l->item[0]);
    for (size_t i = 0; l && i < nb; i++) {
        const item *b = &sc.b[i];
        size_t first = 0;
        while (!same_ssid(&sc.b[first].ssid, &b->ssid)) first++;
        if (first < i) continue;
        avail_network *a = &l->item[l->count++];
        int is_connected = connected(&sc) && b->ssid.len && same_ssid(&b->ssid, &sc.c.ssid);
        *a = (avail_network){.ssid = b->ssid, .bss_type = 1, .connectable = 1, .phy_count = 1,
                             .phys = {b->phy}, .security_enabled = (b->cap & 0x10) != 0, .auth = b->auth,
                             .cipher = b->cipher, .flags = is_connected ? 3 : 0 /* connected, has profile */};
        for (size_t j = i; j < nb; j++)
            if (same_ssid(&sc.b[j].ssid, &b->ssid)) {
                a->bssids++;
                if (sc.b[j].quality > a->quality) a->quality = sc.b[j].quality;
            }
    }
    return give(&sc, out, l);
}

/* Opcodes: 4 radio state, 7 current connection, 8 channel number and OP_RSSI; the last three
 * fail with ERROR_INVALID_STATE when not connected. */
uint32_t WlanQueryInterface(void *h, const void *iface, int32_t op, void *reserved, uint32_t *size,
                                   void **out, int32_t *value_type)
{
    scen sc;
    uint32_t rc = begin(&sc, iface, out, __func__, (uint32_t)op), *p = NULL;
    if (rc) return rc;
    const item *c = &sc.c;
    radio_state *r;
    conn_attr *a;
    size_t n = op == 4 ? sizeof *r : op == 7 ? sizeof *a : 4;
    if (op != 4 && op != 7 && op != 8 && op != OP_RSSI) rc = ERROR_INVALID_PARAMETER;
    else if (op != 4 && !connected(&sc)) rc = ERROR_INVALID_STATE;
    else if (!(p = calloc(1, n))) rc = ERROR_NOT_ENOUGH_MEMORY;
    else if (op == 4) {
        r = (radio_state *)p;
        r->count = sc.a.phys.n ? sc.a.phys.n : 1;
        for (uint32_t i = 0; i < r->count; i++) {
            r->phy[i].phy_index = i;
            r->phy[i].software = sc.r.software ? 1 : 2;
            r->phy[i].hardware = sc.r.hardware ? 1 : 2;
        }
    } else if (op == 7) {
        a = (conn_attr *)p;
        *a = (conn_attr){.state = 1 /* connected */, .ssid = c->ssid, .bss_type = 1, .phy_type = c->phy,
                         .quality = c->quality, .rx_kbps = c->rx, .tx_kbps = c->tx,
                         .security_enabled = c->security, .auth = c->auth, .cipher = c->cipher};
        memcpy(a->bssid, c->bssid, 6);
    } else {
        *p = op == 8 ? c->channel : (uint32_t)c->rssi;
    }
    free(sc.b);
    *out = p;
    if (size) *size = p ? (uint32_t)n : 0;
    if (value_type) *value_type = 0; /* query only */
    return rc;
}

uint32_t WlanGetInterfaceCapability(void *h, const void *iface, void *reserved, void **out)
{
    scen sc;
    uint32_t rc = begin(&sc, iface, out, __func__, -1);
    if (rc) return rc;
    capability *c = calloc(1, sizeof *c);
    if (c) {
        c->type = 1; /* native 802.11 */
        c->phy_count = sc.a.phys.n;
        memcpy(c->phys, sc.a.phys.v, sizeof c->phys);
    }
    return give(&sc, out, c);
}
