/*
 * wlanapi.c - a stand-in for Windows' wlanapi.dll (the Native Wifi API) on Linux.
 *
 * This is NOT Windows' code and talks to no Wi-Fi hardware. It is a small, independently
 * written shared library (libwlanapi.so) that Mono loads for [DllImport("wlanapi.dll")]. It
 * serves an adapter, a connection and a list of nearby networks described in a plain-text
 * scenario file, laid out in the same binary structures the real API returns, so the program
 * can run and be tested on machines without Windows or a radio.
 *
 * Scenario file: named by the environment variable WLANAPI_SCENARIO; when that is unset or
 * empty, "sample.scenario" in the directory this library was loaded from. The file is read
 * and parsed afresh on every call (except WlanCloseHandle, WlanFreeMemory and unregistering a
 * notification), so editing it changes what a running program sees on its next call. Its
 * format is documented at the top of sample.scenario.
 *
 * When the file cannot be opened or read, every call that needs it fails with
 * ERROR_INTERNAL_ERROR (1359) and a one-line note goes to stderr (once per failure spell).
 * Problems inside the file (unknown keys, bad numbers, malformed element chains) are reported
 * on stderr once per distinct file content; the offending item is skipped or defaulted.
 *
 * Environment: WLANAPI_SCENARIO (file path), WLANAPI_QUIET=1 (no stderr notes),
 * WLANAPI_TRACE=1 (log every call and its result to stderr).
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libwlanapi.so wlanapi.c -lpthread -ldl
 *
 * ABI notes (Linux x86_64, matching the P/Invoke declarations): DWORD/ULONG/LONG/BOOL are 32
 * bits, handles and pointers 64 bits, WCHAR is UTF-16LE in uint16_t. Every block returned is
 * one malloc'ed allocation, freed with WlanFreeMemory.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- Win32 error codes ---------------------------------------------------------------- */
#define ERROR_SUCCESS 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_ACCESS_DENIED 5u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_GEN_FAILURE 31u
#define ERROR_NOT_SUPPORTED 50u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_BUSY 170u
#define ERROR_SERVICE_DOES_NOT_EXIST 1060u
#define ERROR_SERVICE_NOT_ACTIVE 1062u
#define ERROR_NOT_FOUND 1168u
#define ERROR_REMOTE_SESSION_LIMIT_EXCEEDED 1220u
#define ERROR_INTERNAL_ERROR 1359u
#define ERROR_INVALID_STATE 5023u
#define ERROR_NDIS_DOT11_POWER_STATE_INVALID 0x80342002u

/* ---- API constants -------------------------------------------------------------------- */
#define SOURCE_NONE 0u
#define SOURCE_ACM 0x8u
#define ACM_SCAN_COMPLETE 7u
#define ACM_SCAN_FAIL 8u

#define OP_BSS_TYPE 5
#define OP_INTERFACE_STATE 6
#define OP_RADIO_STATE 4
#define OP_CURRENT_CONNECTION 7
#define OP_CHANNEL_NUMBER 8
#define OP_CURRENT_OPERATION_MODE 12
#define OP_RSSI 0x10000102

#define STATE_CONNECTED 1u
#define STATE_DISCONNECTED 4u
#define RADIO_ON 1u
#define RADIO_OFF 2u

/* ---- native layout sizes and offsets -------------------------------------------------- */
#define IFACE_LIST_HDR 8
#define IFACE_INFO_SIZE 532
#define BSS_LIST_HDR 8
#define BSS_ENTRY_SIZE 360
#define AVAIL_LIST_HDR 8
#define AVAIL_ENTRY_SIZE 628
#define CONN_ATTR_SIZE 604
#define RADIO_STATE_SIZE (4 + 64 * 12)
#define CAPABILITY_SIZE (20 + 64 * 4)
#define MAX_PHYS 64
#define DEFAULT_SCAN_DELAY_MS 250u

/* The default interface GUID {6b2d5f0e-8c41-4a7d-9e35-1f0a2c7b4d93}, in GUID byte order. */
static const uint8_t DEFAULT_GUID[16] = {
    0x0e, 0x5f, 0x2d, 0x6b, 0x41, 0x8c, 0x7d, 0x4a,
    0x9e, 0x35, 0x1f, 0x0a, 0x2c, 0x7b, 0x4d, 0x93
};
static const char DEFAULT_DESCRIPTION[] = "Simulated Wi-Fi adapter (scenario file)";

/* ---- functions the scenario can name ---------------------------------------------------- */
enum { F_ALL, F_OPEN, F_ENUM, F_SCAN, F_BSSLIST, F_AVAIL, F_QUERY, F_CAP, F_REGISTER, F_COUNT };
static const char *const FUNC_NAMES[F_COUNT] = {
    "all", "WlanOpenHandle", "WlanEnumInterfaces", "WlanScan", "WlanGetNetworkBssList",
    "WlanGetAvailableNetworkList", "WlanQueryInterface", "WlanGetInterfaceCapability",
    "WlanRegisterNotification"
};

/* ======================================================================================= */
/* small helpers                                                                            */
/* ======================================================================================= */

static void put_u8(uint8_t *p, size_t off, uint8_t v) { p[off] = v; }
static void put_u16(uint8_t *p, size_t off, uint16_t v) { p[off] = (uint8_t)v; p[off + 1] = (uint8_t)(v >> 8); }
static void put_u32(uint8_t *p, size_t off, uint32_t v)
{
    for (int i = 0; i < 4; i++) p[off + i] = (uint8_t)(v >> (8 * i));
}
static void put_u64(uint8_t *p, size_t off, uint64_t v)
{
    for (int i = 0; i < 8; i++) p[off + i] = (uint8_t)(v >> (8 * i));
}

static int ieq(const char *a, const char *b)
{
    for (; *a && *b; a++, b++) {
        char x = *a, y = *b;
        if (x >= 'A' && x <= 'Z') x = (char)(x - 'A' + 'a');
        if (y >= 'A' && y <= 'Z') y = (char)(y - 'A' + 'a');
        if (x != y) return 0;
    }
    return *a == *b;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Decimal or 0x-hex integer with an optional sign; the whole string must be used. A leading
 * zero does not mean octal, so "08" is eight. */
static int parse_int(const char *s, int64_t *out)
{
    int neg = 0;
    uint64_t v = 0;
    int digits = 0;
    if (*s == '+' || *s == '-') neg = (*s++ == '-');
    if (s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) {
        s += 2;
        for (; *s; s++, digits++) {
            int h = hexval((unsigned char)*s);
            if (h < 0 || v > (UINT64_MAX >> 4)) return 0;
            v = v * 16 + (uint64_t)h;
        }
    } else {
        for (; *s; s++, digits++) {
            if (*s < '0' || *s > '9' || v > UINT64_MAX / 10 - 9) return 0;
            v = v * 10 + (uint64_t)(*s - '0');
        }
    }
    if (!digits || v > (uint64_t)INT64_MAX) return 0;
    *out = neg ? -(int64_t)v : (int64_t)v;
    return 1;
}

/* A non-negative decimal like "866.7", returned multiplied by 1000 and rounded (so Mbps in,
 * kbps out). Written by hand so the process locale's decimal comma cannot interfere. */
static int parse_milli(const char *s, uint32_t *out)
{
    uint64_t whole = 0, frac = 0, weight = 1000; /* frac in 1/10000 */
    int digits = 0;
    for (; *s >= '0' && *s <= '9'; s++, digits++) {
        whole = whole * 10 + (uint64_t)(*s - '0');
        if (whole > 4000000) return 0;
    }
    if (*s == '.') {
        s++;
        for (; *s >= '0' && *s <= '9'; s++, digits++) {
            frac += (uint64_t)(*s - '0') * weight;
            weight /= 10;
        }
    }
    if (*s || !digits) return 0;
    uint64_t v = whole * 1000 + (frac + 5) / 10;
    if (v > UINT32_MAX) return 0;
    *out = (uint32_t)v;
    return 1;
}

static int parse_mac(const char *s, uint8_t mac[6])
{
    for (int i = 0; i < 6; i++) {
        int h = hexval((unsigned char)s[0]), l = h < 0 ? -1 : hexval((unsigned char)s[1]);
        if (h < 0 || l < 0) return 0;
        mac[i] = (uint8_t)(h * 16 + l);
        s += 2;
        if (i < 5) {
            if (*s != ':' && *s != '-') return 0;
            s++;
        }
    }
    return *s == 0;
}

/* "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", braces optional, into GUID memory order. */
static int parse_guid(const char *s, uint8_t g[16])
{
    uint8_t raw[16];
    int n = 0;
    size_t len = strlen(s);
    if (len && s[0] == '{') {
        if (s[len - 1] != '}') return 0;
        s++;
        len -= 2;
    }
    if (len != 36) return 0;
    for (size_t i = 0; i < len;) {
        if (i == 8 || i == 13 || i == 18 || i == 23) {
            if (s[i] != '-') return 0;
            i++;
            continue;
        }
        int h = hexval((unsigned char)s[i]), l = hexval((unsigned char)s[i + 1]);
        if (h < 0 || l < 0) return 0;
        raw[n++] = (uint8_t)(h * 16 + l);
        i += 2;
    }
    /* Data1, Data2 and Data3 are little-endian; Data4 is kept in text order. */
    g[0] = raw[3]; g[1] = raw[2]; g[2] = raw[1]; g[3] = raw[0];
    g[4] = raw[5]; g[5] = raw[4];
    g[6] = raw[7]; g[7] = raw[6];
    memcpy(g + 8, raw + 8, 8);
    return 1;
}

static int parse_onoff(const char *s, int *on)
{
    if (ieq(s, "on") || ieq(s, "yes") || ieq(s, "true") || ieq(s, "1")) { *on = 1; return 1; }
    if (ieq(s, "off") || ieq(s, "no") || ieq(s, "false") || ieq(s, "0")) { *on = 0; return 1; }
    return 0;
}

typedef struct { const char *name; int64_t value; } named;

static const named PHY_NAMES[] = {
    {"fhss", 1}, {"dsss", 2}, {"irbaseband", 3}, {"a", 4}, {"ofdm", 4}, {"b", 5}, {"hrdsss", 5},
    {"g", 6}, {"erp", 6}, {"n", 7}, {"ht", 7}, {"ac", 8}, {"vht", 8}, {"dmg", 9}, {"ad", 9},
    {"ax", 10}, {"he", 10}, {"be", 11}, {"eht", 11}, {NULL, 0}
};
static const named AUTH_NAMES[] = {
    {"open", 1}, {"shared", 2}, {"wep-shared", 2}, {"wpa", 3}, {"wpa-ent", 3}, {"wpa-psk", 4},
    {"wpa-none", 5}, {"wpa2-ent", 6}, {"rsna", 6}, {"wpa2", 7}, {"wpa2-psk", 7}, {"rsna-psk", 7},
    {"wpa3-ent-192", 8}, {"wpa3", 9}, {"sae", 9}, {"wpa3-sae", 9}, {"owe", 10},
    {"wpa3-ent", 11}, {NULL, 0}
};
static const named CIPHER_NAMES[] = {
    {"none", 0}, {"wep40", 1}, {"tkip", 2}, {"ccmp", 4}, {"wep104", 5}, {"gcmp", 8},
    {"wep", 0x101}, {NULL, 0}
};
static const named ERROR_NAMES[] = {
    {"SUCCESS", ERROR_SUCCESS}, {"FILE_NOT_FOUND", ERROR_FILE_NOT_FOUND},
    {"ACCESS_DENIED", ERROR_ACCESS_DENIED}, {"INVALID_HANDLE", ERROR_INVALID_HANDLE},
    {"NOT_ENOUGH_MEMORY", ERROR_NOT_ENOUGH_MEMORY}, {"GEN_FAILURE", ERROR_GEN_FAILURE},
    {"NOT_SUPPORTED", ERROR_NOT_SUPPORTED}, {"INVALID_PARAMETER", ERROR_INVALID_PARAMETER},
    {"BUSY", ERROR_BUSY}, {"SERVICE_DOES_NOT_EXIST", ERROR_SERVICE_DOES_NOT_EXIST},
    {"SERVICE_NOT_ACTIVE", ERROR_SERVICE_NOT_ACTIVE}, {"NOT_FOUND", ERROR_NOT_FOUND},
    {"REMOTE_SESSION_LIMIT_EXCEEDED", ERROR_REMOTE_SESSION_LIMIT_EXCEEDED},
    {"INTERNAL_ERROR", ERROR_INTERNAL_ERROR}, {"INVALID_STATE", ERROR_INVALID_STATE},
    {"NDIS_DOT11_POWER_STATE_INVALID", ERROR_NDIS_DOT11_POWER_STATE_INVALID}, {NULL, 0}
};

/* A number, or one of the names in the table. */
static int parse_named(const char *s, const named *table, int64_t *out)
{
    if (parse_int(s, out)) return 1;
    for (; table->name; table++)
        if (ieq(s, table->name)) { *out = table->value; return 1; }
    return 0;
}

static int parse_error_code(const char *s, uint32_t *out)
{
    int64_t v;
    if (strncmp(s, "ERROR_", 6) == 0 || strncmp(s, "error_", 6) == 0) s += 6;
    if (!parse_named(s, ERROR_NAMES, &v) || v < INT32_MIN || v > (int64_t)UINT32_MAX) return 0;
    *out = (uint32_t)v;
    return 1;
}

/* UTF-8 into a NUL-terminated WCHAR[256] (at most 255 units); bad bytes become U+FFFD. */
static void utf8_to_wchar256(const uint8_t *s, size_t len, uint8_t *dst)
{
    size_t i = 0, n = 0;
    while (i < len && n < 255) {
        uint32_t c = s[i], need = 0, min = 0;
        if (c < 0x80) need = 0;
        else if ((c & 0xe0) == 0xc0) { c &= 0x1f; need = 1; min = 0x80; }
        else if ((c & 0xf0) == 0xe0) { c &= 0x0f; need = 2; min = 0x800; }
        else if ((c & 0xf8) == 0xf0) { c &= 0x07; need = 3; min = 0x10000; }
        else { c = 0xfffd; need = 0; }
        i++;
        for (uint32_t k = 0; k < need; k++) {
            if (i >= len || (s[i] & 0xc0) != 0x80) { c = 0xfffd; need = 0; break; }
            c = (c << 6) | (s[i++] & 0x3f);
        }
        if (need && (c < min || c > 0x10ffff || (c >= 0xd800 && c <= 0xdfff))) c = 0xfffd;
        if (c >= 0x10000) {
            if (n + 2 > 255) break;
            c -= 0x10000;
            put_u16(dst, 2 * n++, (uint16_t)(0xd800 + (c >> 10)));
            put_u16(dst, 2 * n++, (uint16_t)(0xdc00 + (c & 0x3ff)));
        } else {
            put_u16(dst, 2 * n++, (uint16_t)c);
        }
    }
    put_u16(dst, 2 * n, 0);
}

/* Channel number for a centre frequency in MHz (0 when outside the Wi-Fi bands). */
static uint32_t channel_of(uint32_t mhz)
{
    if (mhz == 2484) return 14;
    if (mhz >= 2407 && mhz < 2484) return (mhz - 2407) / 5;
    if (mhz == 5935) return 2;
    if (mhz >= 5950 && mhz <= 7125) return (mhz - 5950) / 5;
    if (mhz >= 5000 && mhz < 5950) return (mhz - 5000) / 5;
    if (mhz >= 4900 && mhz < 5000) return (mhz - 4000) / 5;
    return 0;
}

/* ======================================================================================= */
/* scenario model                                                                           */
/* ======================================================================================= */

typedef struct {
    int line;
    uint8_t ssid[32];
    uint32_t ssid_len;
    uint8_t bssid[6];
    int has_bssid;
    int64_t phy;               /* -1: from the band */
    int has_rssi, has_quality;
    int32_t rssi;
    uint32_t quality;
    uint32_t freq_mhz;         /* 0: from channel/band */
    uint32_t freq_khz;
    int64_t channel;           /* -1: not given */
    int band;                  /* 0: not given, else 2, 5, 6 */
    int64_t cap;               /* -1: derived */
    uint32_t beacon;
    uint32_t type;
    int64_t auth, cipher;      /* -1: derived from the elements */
    uint8_t *ie;
    size_t ie_len, ie_cap;
    int ie_given;
} sbss;

typedef struct {
    int func;
    int64_t opcode;            /* -1: any opcode */
    uint32_t code;
} serr;

typedef struct {
    int have_adapter;
    char desc[512];
    uint8_t guid[16];
    uint32_t phys[MAX_PHYS];
    uint32_t nphys;
    int64_t state_override;    /* -1: derived */

    uint32_t radio_sw, radio_hw;

    int have_conn, c_line;
    int c_has_ssid, c_has_bssid, c_has_profile, c_has_rssi, c_has_quality;
    uint8_t c_ssid[32];
    uint32_t c_ssid_len;
    uint8_t c_bssid[6];
    char c_profile[512];
    int64_t c_rx, c_tx;        /* kbps, -1: default */
    int64_t c_phy, c_auth, c_cipher, c_security, c_channel, c_mode;
    int32_t c_rssi;
    uint32_t c_quality;

    sbss *bss;
    size_t nbss, bss_cap;

    serr errs[64];
    size_t nerr;

    int scan_mode;             /* 0 ok, 1 fail, 2 silent */
    uint32_t scan_delay_ms;
    uint32_t scan_reason;

    /* parse notes */
    char *warn;
    size_t warn_len, warn_cap;
} scenario;

static void warnf(scenario *sc, int line, const char *fmt, ...) __attribute__((format(printf, 3, 4)));

static void warnf(scenario *sc, int line, const char *fmt, ...)
{
    char msg[400];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    char full[480];
    int n = snprintf(full, sizeof full, "  line %d: %s\n", line, msg);
    if (n < 0) return;
    if ((size_t)n >= sizeof full) n = (int)sizeof full - 1;
    if (sc->warn_len + (size_t)n + 1 > sc->warn_cap) {
        size_t nc = (sc->warn_cap ? sc->warn_cap * 2 : 1024) + (size_t)n;
        char *p = realloc(sc->warn, nc);
        if (!p) return;
        sc->warn = p;
        sc->warn_cap = nc;
    }
    memcpy(sc->warn + sc->warn_len, full, (size_t)n);
    sc->warn_len += (size_t)n;
    sc->warn[sc->warn_len] = 0;
}

static void scenario_free(scenario *sc)
{
    for (size_t i = 0; i < sc->nbss; i++) free(sc->bss[i].ie);
    free(sc->bss);
    free(sc->warn);
    memset(sc, 0, sizeof *sc);
}

static void scenario_init(scenario *sc)
{
    memset(sc, 0, sizeof *sc);
    sc->have_adapter = 1;
    snprintf(sc->desc, sizeof sc->desc, "%s", DEFAULT_DESCRIPTION);
    memcpy(sc->guid, DEFAULT_GUID, 16);
    static const uint32_t default_phys[] = {4, 5, 6, 7, 8, 10};
    sc->nphys = 6;
    memcpy(sc->phys, default_phys, sizeof default_phys);
    sc->state_override = -1;
    sc->radio_sw = sc->radio_hw = RADIO_ON;
    sc->c_rx = sc->c_tx = -1;
    sc->c_phy = sc->c_auth = sc->c_cipher = sc->c_security = sc->c_channel = -1;
    sc->c_mode = 0;
    sc->scan_delay_ms = DEFAULT_SCAN_DELAY_MS;
}

static int ie_append(sbss *b, const uint8_t *p, size_t n)
{
    if (b->ie_len + n > b->ie_cap) {
        size_t nc = b->ie_cap ? b->ie_cap * 2 : 256;
        while (nc < b->ie_len + n) nc *= 2;
        uint8_t *q = realloc(b->ie, nc);
        if (!q) return 0;
        b->ie = q;
        b->ie_cap = nc;
    }
    memcpy(b->ie + b->ie_len, p, n);
    b->ie_len += n;
    b->ie_given = 1;
    return 1;
}

/* Hex digits into bytes; spaces, ':', '-', '_', ',' and '.' between them are ignored. */
static int hex_append(scenario *sc, int line, sbss *b, const char *s, size_t len)
{
    uint8_t chunk[256];
    size_t n = 0;
    int half = -1;
    for (size_t i = 0; i < len; i++) {
        char c = s[i];
        if (c == ' ' || c == '\t' || c == ':' || c == '-' || c == '_' || c == ',' || c == '.') continue;
        int h = hexval((unsigned char)c);
        if (h < 0) {
            warnf(sc, line, "'%c' is not a hex digit; the rest of this hex value is ignored", c);
            break;
        }
        if (half < 0) { half = h; continue; }
        chunk[n++] = (uint8_t)(half * 16 + h);
        half = -1;
        if (n == sizeof chunk) {
            if (!ie_append(b, chunk, n)) return 0;
            n = 0;
        }
    }
    if (half >= 0) warnf(sc, line, "odd number of hex digits; the last digit is ignored");
    if (n && !ie_append(b, chunk, n)) return 0;
    if (!n) b->ie_given = 1;
    return 1;
}

/* ---- tokenizer ------------------------------------------------------------------------- */

typedef struct {
    char *key;       /* NUL-terminated; for a bare word, the word itself */
    char *val;       /* NULL for a bare word; NUL-terminated, but may also hold \x00 bytes */
    size_t vlen;
} token;

#define MAX_TOKENS 64
static char g_empty[1];

/* Splits one line in place. Words are separated by blanks; a word beginning with '#' starts a
 * comment. key=value words may quote the value: "..." with \" \\ \n \t and \xHH escapes. A
 * bare quoted word ("...") is a value with an empty key. */
static int tokenize(scenario *sc, int line, char *s, token *t, int max)
{
    int n = 0;
    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s || *s == '#') break;
        if (n == max) {
            warnf(sc, line, "too many words on one line; the rest is ignored");
            break;
        }
        token *k = &t[n++];
        k->val = NULL;
        k->vlen = 0;
        int bare_quoted = *s == '"';
        if (bare_quoted) {
            k->key = g_empty;
        } else {
            k->key = s;
            while (*s && *s != ' ' && *s != '\t' && *s != '=') s++;
            if (*s != '=') {
                if (*s) *s++ = 0;
                continue;
            }
            *s++ = 0;
        }
        if (*s == '"') {
            char *src = s + 1, *dst = s;
            while (*src && *src != '"') {
                if (*src == '\\' && src[1]) {
                    src++;
                    char e = *src++;
                    if (e == 'n') *dst++ = '\n';
                    else if (e == 't') *dst++ = '\t';
                    else if (e == 'x' && hexval((unsigned char)src[0]) >= 0 && hexval((unsigned char)src[1]) >= 0) {
                        *dst++ = (char)(hexval((unsigned char)src[0]) * 16 + hexval((unsigned char)src[1]));
                        src += 2;
                    } else *dst++ = e;
                } else {
                    *dst++ = *src++;
                }
            }
            if (*src == '"') src++;
            else warnf(sc, line, "missing closing quote");
            k->val = s;
            k->vlen = (size_t)(dst - s);
            *dst = 0;
            s = src;
            if (*s && *s != ' ' && *s != '\t') {
                warnf(sc, line, "text right after a closing quote is ignored");
                while (*s && *s != ' ' && *s != '\t') s++;
            }
        } else {
            k->val = s;
            while (*s && *s != ' ' && *s != '\t') s++;
            k->vlen = (size_t)(s - k->val);
            if (*s) *s++ = 0;
        }
    }
    return n;
}

/* ---- line handlers ------------------------------------------------------------------- */

static int want_int(scenario *sc, int line, const token *t, int64_t lo, int64_t hi, int64_t *out)
{
    int64_t v;
    if (!parse_int(t->val, &v) || v < lo || v > hi) {
        warnf(sc, line, "%s=%s: expected a whole number from %lld to %lld", t->key, t->val,
              (long long)lo, (long long)hi);
        return 0;
    }
    *out = v;
    return 1;
}

static int want_named(scenario *sc, int line, const token *t, const named *table, int64_t *out)
{
    int64_t v;
    if (!parse_named(t->val, table, &v) || v < 0 || v > (int64_t)UINT32_MAX) {
        warnf(sc, line, "%s=%s: not a number or a known name", t->key, t->val);
        return 0;
    }
    *out = v;
    return 1;
}

static void set_ssid(scenario *sc, int line, const token *t, uint8_t *dst, uint32_t *len)
{
    size_t n = t->vlen;
    if (n > 32) {
        warnf(sc, line, "SSID longer than 32 bytes; cut to 32");
        n = 32;
    }
    memcpy(dst, t->val, n);
    *len = (uint32_t)n;
}

static void do_adapter(scenario *sc, int line, token *t, int n)
{
    if (n == 1 && !t[0].val && ieq(t[0].key, "none")) {
        sc->have_adapter = 0;
        return;
    }
    sc->have_adapter = 1;
    for (int i = 0; i < n; i++) {
        int64_t v;
        if (!t[i].val) {
            warnf(sc, line, "adapter: unexpected word '%s' (use name=\"...\", or 'adapter none')", t[i].key);
        } else if (ieq(t[i].key, "name") || ieq(t[i].key, "description") || !t[i].key[0]) {
            size_t len = t[i].vlen < sizeof sc->desc - 1 ? t[i].vlen : sizeof sc->desc - 1;
            memcpy(sc->desc, t[i].val, len);
            sc->desc[len] = 0;
        } else if (ieq(t[i].key, "guid")) {
            if (!parse_guid(t[i].val, sc->guid)) warnf(sc, line, "guid=%s: not a GUID", t[i].val);
        } else if (ieq(t[i].key, "phys") || ieq(t[i].key, "phy")) {
            sc->nphys = 0;
            char *p = t[i].val;
            while (*p) {
                char *e = p;
                while (*e && *e != ',') e++;
                char save = *e;
                *e = 0;
                if (*p) {
                    if (!parse_named(p, PHY_NAMES, &v) || v < 0 || v > (int64_t)UINT32_MAX)
                        warnf(sc, line, "phys: '%s' is not a PHY type", p);
                    else if (sc->nphys < MAX_PHYS)
                        sc->phys[sc->nphys++] = (uint32_t)v;
                }
                *e = save;
                p = *e ? e + 1 : e;
            }
        } else if (ieq(t[i].key, "state")) {
            if (want_int(sc, line, &t[i], 0, 7, &v)) sc->state_override = v;
        } else {
            warnf(sc, line, "adapter: unknown key '%s'", t[i].key);
        }
    }
}

static void do_radio(scenario *sc, int line, token *t, int n)
{
    int on;
    for (int i = 0; i < n; i++) {
        if (!t[i].val) {
            if (ieq(t[i].key, "on")) { sc->radio_sw = sc->radio_hw = RADIO_ON; }
            else if (ieq(t[i].key, "off")) { sc->radio_sw = RADIO_OFF; sc->radio_hw = RADIO_ON; }
            else warnf(sc, line, "radio: unexpected word '%s'", t[i].key);
        } else if (ieq(t[i].key, "software") || ieq(t[i].key, "sw")) {
            if (parse_onoff(t[i].val, &on)) sc->radio_sw = on ? RADIO_ON : RADIO_OFF;
            else warnf(sc, line, "%s=%s: expected on or off", t[i].key, t[i].val);
        } else if (ieq(t[i].key, "hardware") || ieq(t[i].key, "hw")) {
            if (parse_onoff(t[i].val, &on)) sc->radio_hw = on ? RADIO_ON : RADIO_OFF;
            else warnf(sc, line, "%s=%s: expected on or off", t[i].key, t[i].val);
        } else {
            warnf(sc, line, "radio: unknown key '%s'", t[i].key);
        }
    }
}

static void do_connection(scenario *sc, int line, token *t, int n)
{
    if (n == 1 && !t[0].val && ieq(t[0].key, "none")) {
        sc->have_conn = 0;
        return;
    }
    sc->have_conn = 1;
    sc->c_line = line;
    for (int i = 0; i < n; i++) {
        int64_t v;
        uint32_t k;
        const char *key = t[i].key;
        if (!t[i].val) {
            warnf(sc, line, "connection: unexpected word '%s'", key);
        } else if (ieq(key, "ssid")) {
            set_ssid(sc, line, &t[i], sc->c_ssid, &sc->c_ssid_len);
            sc->c_has_ssid = 1;
        } else if (ieq(key, "bssid")) {
            if (parse_mac(t[i].val, sc->c_bssid)) sc->c_has_bssid = 1;
            else warnf(sc, line, "bssid=%s: expected six hex bytes like a4:2b:b0:6e:31:c5", t[i].val);
        } else if (ieq(key, "profile")) {
            size_t len = t[i].vlen < sizeof sc->c_profile - 1 ? t[i].vlen : sizeof sc->c_profile - 1;
            memcpy(sc->c_profile, t[i].val, len);
            sc->c_profile[len] = 0;
            sc->c_has_profile = 1;
        } else if (ieq(key, "rx") || ieq(key, "tx")) {
            if (parse_milli(t[i].val, &k)) *(ieq(key, "rx") ? &sc->c_rx : &sc->c_tx) = k;
            else warnf(sc, line, "%s=%s: expected a rate in Mbps like 866.7", key, t[i].val);
        } else if (ieq(key, "phy")) {
            if (want_named(sc, line, &t[i], PHY_NAMES, &v)) sc->c_phy = v;
        } else if (ieq(key, "auth")) {
            if (want_named(sc, line, &t[i], AUTH_NAMES, &v)) sc->c_auth = v;
        } else if (ieq(key, "cipher")) {
            if (want_named(sc, line, &t[i], CIPHER_NAMES, &v)) sc->c_cipher = v;
        } else if (ieq(key, "security")) {
            int on;
            if (parse_onoff(t[i].val, &on)) sc->c_security = on;
            else warnf(sc, line, "security=%s: expected on or off", t[i].val);
        } else if (ieq(key, "quality")) {
            if (want_int(sc, line, &t[i], 0, 100, &v)) { sc->c_quality = (uint32_t)v; sc->c_has_quality = 1; }
        } else if (ieq(key, "rssi")) {
            if (want_int(sc, line, &t[i], -128, 127, &v)) { sc->c_rssi = (int32_t)v; sc->c_has_rssi = 1; }
        } else if (ieq(key, "channel")) {
            if (want_int(sc, line, &t[i], 0, 255, &v)) sc->c_channel = v;
        } else if (ieq(key, "mode")) {
            if (want_int(sc, line, &t[i], 0, 3, &v)) sc->c_mode = v;
        } else {
            warnf(sc, line, "connection: unknown key '%s'", key);
        }
    }
}

static sbss *new_bss(scenario *sc, int line)
{
    if (sc->nbss == sc->bss_cap) {
        size_t nc = sc->bss_cap ? sc->bss_cap * 2 : 32;
        sbss *p = realloc(sc->bss, nc * sizeof *p);
        if (!p) return NULL;
        sc->bss = p;
        sc->bss_cap = nc;
    }
    sbss *b = &sc->bss[sc->nbss++];
    memset(b, 0, sizeof *b);
    b->line = line;
    b->phy = -1;
    b->channel = -1;
    b->cap = -1;
    b->beacon = 100;
    b->type = 1;
    b->auth = b->cipher = -1;
    return b;
}

static void do_bss(scenario *sc, int line, token *t, int n)
{
    sbss *b = new_bss(sc, line);
    if (!b) return;
    for (int i = 0; i < n; i++) {
        int64_t v;
        const char *key = t[i].key;
        if (!t[i].val) {
            warnf(sc, line, "bss: unexpected word '%s'", key);
        } else if (ieq(key, "ssid")) {
            set_ssid(sc, line, &t[i], b->ssid, &b->ssid_len);
        } else if (ieq(key, "bssid")) {
            if (parse_mac(t[i].val, b->bssid)) b->has_bssid = 1;
            else warnf(sc, line, "bssid=%s: expected six hex bytes like a4:2b:b0:6e:31:c5", t[i].val);
        } else if (ieq(key, "phy")) {
            if (want_named(sc, line, &t[i], PHY_NAMES, &v)) b->phy = v;
        } else if (ieq(key, "rssi")) {
            if (want_int(sc, line, &t[i], -128, 127, &v)) { b->rssi = (int32_t)v; b->has_rssi = 1; }
        } else if (ieq(key, "quality")) {
            if (want_int(sc, line, &t[i], 0, 100, &v)) { b->quality = (uint32_t)v; b->has_quality = 1; }
        } else if (ieq(key, "freq")) {
            /* MHz; a value of 100000 or more is taken as kHz */
            if (want_int(sc, line, &t[i], 1, 100000000, &v)) {
                if (v >= 100000) { b->freq_khz = (uint32_t)v; b->freq_mhz = (uint32_t)(v / 1000); }
                else { b->freq_mhz = (uint32_t)v; b->freq_khz = (uint32_t)v * 1000; }
            }
        } else if (ieq(key, "channel")) {
            if (want_int(sc, line, &t[i], 1, 233, &v)) b->channel = v;
        } else if (ieq(key, "band")) {
            if (ieq(t[i].val, "2.4") || ieq(t[i].val, "2") || ieq(t[i].val, "24")) b->band = 2;
            else if (ieq(t[i].val, "5")) b->band = 5;
            else if (ieq(t[i].val, "6")) b->band = 6;
            else warnf(sc, line, "band=%s: expected 2.4, 5 or 6", t[i].val);
        } else if (ieq(key, "cap")) {
            if (want_int(sc, line, &t[i], 0, 0xffff, &v)) b->cap = v;
        } else if (ieq(key, "beacon")) {
            if (want_int(sc, line, &t[i], 0, 0xffff, &v)) b->beacon = (uint32_t)v;
        } else if (ieq(key, "type")) {
            if (want_int(sc, line, &t[i], 1, 2, &v)) b->type = (uint32_t)v;
        } else if (ieq(key, "auth")) {
            if (want_named(sc, line, &t[i], AUTH_NAMES, &v)) b->auth = v;
        } else if (ieq(key, "cipher")) {
            if (want_named(sc, line, &t[i], CIPHER_NAMES, &v)) b->cipher = v;
        } else if (ieq(key, "ie")) {
            hex_append(sc, line, b, t[i].val, t[i].vlen);
        } else {
            warnf(sc, line, "bss: unknown key '%s'", key);
        }
    }
}

/* Joins the hex words of an ie/elem line (from word "from" on) and appends their bytes, so a
 * byte may be split across words. */
static void hex_words(scenario *sc, int line, sbss *b, token *t, int from, int n)
{
    size_t total = 1;
    for (int i = from; i < n; i++) total += (t[i].val ? t[i].vlen : strlen(t[i].key)) + 1;
    char *buf = malloc(total);
    if (!buf) return;
    size_t len = 0;
    for (int i = from; i < n; i++) {
        if (t[i].val && t[i].key[0]) {
            warnf(sc, line, "unexpected key '%s' among hex bytes", t[i].key);
            continue;
        }
        const char *w = t[i].val ? t[i].val : t[i].key;
        size_t wl = t[i].val ? t[i].vlen : strlen(t[i].key);
        memcpy(buf + len, w, wl);
        len += wl;
        buf[len++] = ' ';
    }
    hex_append(sc, line, b, buf, len);
    free(buf);
}

/* "ie HEX ..." appends raw bytes; "elem ID HEX ..." appends one element, length computed;
 * "elem ssid" appends the SSID element of the entry's ssid. Both go to the last bss. */
static void do_ie(scenario *sc, int line, const char *kw, token *t, int n)
{
    if (!sc->nbss) {
        warnf(sc, line, "'%s' line before any 'bss' line is ignored", kw);
        return;
    }
    sbss *b = &sc->bss[sc->nbss - 1];
    if (ieq(kw, "ie")) {
        hex_words(sc, line, b, t, 0, n);
        return;
    }
    if (n < 1 || t[0].val) {
        warnf(sc, line, "elem: expected an element ID (0-255) or 'ssid' first");
        return;
    }
    if (ieq(t[0].key, "ssid")) {
        uint8_t hdr[2] = {0, (uint8_t)b->ssid_len};
        ie_append(b, hdr, 2);
        ie_append(b, b->ssid, b->ssid_len);
        return;
    }
    int64_t id;
    if (!parse_int(t[0].key, &id) || id < 0 || id > 255) {
        warnf(sc, line, "elem: '%s' is not an element ID (0-255)", t[0].key);
        return;
    }
    sbss body;
    memset(&body, 0, sizeof body);
    hex_words(sc, line, &body, t, 1, n);
    if (body.ie_len > 255) {
        warnf(sc, line, "elem %d: body of %zu bytes is longer than 255; element dropped", (int)id, body.ie_len);
    } else {
        uint8_t hdr[2] = {(uint8_t)id, (uint8_t)body.ie_len};
        ie_append(b, hdr, 2);
        if (body.ie_len) ie_append(b, body.ie, body.ie_len);
    }
    free(body.ie);
}

static int func_index(const char *name)
{
    for (int f = 0; f < F_COUNT; f++) {
        if (ieq(name, FUNC_NAMES[f])) return f;
        if (f != F_ALL && ieq(name, FUNC_NAMES[f] + 4)) return f; /* without "Wlan" */
    }
    if (ieq(name, "*")) return F_ALL;
    return -1;
}

/* error FUNCTION[:OPCODE] CODE   or   error FUNCTION[:OPCODE]=CODE */
static void do_error(scenario *sc, int line, token *t, int n)
{
    const char *fn = NULL, *code = NULL;
    if (n == 1 && t[0].val) { fn = t[0].key; code = t[0].val; }
    else if (n == 2 && !t[0].val && !t[1].val) { fn = t[0].key; code = t[1].key; }
    else if (n == 2 && !t[0].val && t[1].val && !t[1].key[0]) { fn = t[0].key; code = t[1].val; }
    if (!fn) {
        warnf(sc, line, "error: expected 'error FUNCTION CODE', e.g. 'error WlanScan 1062'");
        return;
    }
    char name[64];
    snprintf(name, sizeof name, "%s", fn);
    int64_t opcode = -1;
    char *colon = strchr(name, ':');
    if (colon) {
        *colon = 0;
        if (!parse_int(colon + 1, &opcode) || opcode < 0 || opcode > (int64_t)UINT32_MAX) {
            warnf(sc, line, "error: '%s' is not an opcode number", colon + 1);
            return;
        }
    }
    int f = func_index(name);
    if (f < 0) {
        warnf(sc, line, "error: unknown function '%s'", name);
        return;
    }
    if (opcode >= 0 && f != F_QUERY) warnf(sc, line, "error: an opcode only applies to WlanQueryInterface");
    uint32_t c;
    if (!parse_error_code(code, &c)) {
        warnf(sc, line, "error: '%s' is not an error number or known name", code);
        return;
    }
    if (sc->nerr == sizeof sc->errs / sizeof sc->errs[0]) {
        warnf(sc, line, "error: too many error lines");
        return;
    }
    sc->errs[sc->nerr].func = f;
    sc->errs[sc->nerr].opcode = opcode;
    sc->errs[sc->nerr].code = c;
    sc->nerr++;
}

static void do_scan(scenario *sc, int line, token *t, int n)
{
    for (int i = 0; i < n; i++) {
        int64_t v;
        if (!t[i].val) {
            if (ieq(t[i].key, "ok")) sc->scan_mode = 0;
            else if (ieq(t[i].key, "fail")) sc->scan_mode = 1;
            else if (ieq(t[i].key, "silent")) sc->scan_mode = 2;
            else warnf(sc, line, "scan: expected ok, fail or silent, not '%s'", t[i].key);
        } else if (ieq(t[i].key, "delay")) {
            if (want_int(sc, line, &t[i], 0, 60000, &v)) sc->scan_delay_ms = (uint32_t)v;
        } else if (ieq(t[i].key, "reason")) {
            if (want_int(sc, line, &t[i], 0, UINT32_MAX, &v)) sc->scan_reason = (uint32_t)v;
        } else {
            warnf(sc, line, "scan: unknown key '%s'", t[i].key);
        }
    }
}

/* ---- derived values -------------------------------------------------------------------- */

typedef struct { int rsn, wpa, sae, psk, dot1x, suiteb, owe, wpa_psk, ccmp, gcmp, tkip; } secinfo;

static void scan_security(const sbss *b, secinfo *si)
{
    memset(si, 0, sizeof *si);
    const uint8_t *ie = b->ie;
    size_t len = b->ie_len;
    for (size_t p = 0; p + 2 <= len; p += 2 + (size_t)ie[p + 1]) {
        size_t l = ie[p + 1], d = p + 2, end = d + l;
        if (end > len) break;
        if (ie[p] == 48 && l >= 2) {
            si->rsn = 1;
            size_t q = d + 2 + 4; /* version, group suite */
            for (int list = 0; list < 2; list++) {
                if (q + 2 > end) break;
                unsigned cnt = ie[q] | (unsigned)ie[q + 1] << 8;
                q += 2;
                for (unsigned i = 0; i < cnt && q + 4 <= end; i++, q += 4) {
                    if (ie[q] != 0x00 || ie[q + 1] != 0x0f || ie[q + 2] != 0xac) continue;
                    unsigned s = ie[q + 3];
                    if (list == 0) {
                        if (s == 4 || s == 10) si->ccmp = 1;
                        else if (s == 8 || s == 9) si->gcmp = 1;
                        else if (s == 2) si->tkip = 1;
                    } else {
                        if (s == 8 || s == 9 || s == 24 || s == 25) si->sae = 1;
                        else if (s == 2 || s == 4 || s == 6) si->psk = 1;
                        else if (s == 12 || s == 13) si->suiteb = 1;
                        else if (s == 1 || s == 3 || s == 5 || s == 11) si->dot1x = 1;
                        else if (s == 18) si->owe = 1;
                    }
                }
            }
        } else if (ie[p] == 221 && l >= 4 && ie[d] == 0x00 && ie[d + 1] == 0x50 && ie[d + 2] == 0xf2 && ie[d + 3] == 0x01) {
            si->wpa = 1;
            size_t q = d + 4 + 2 + 4;
            for (int list = 0; list < 2; list++) {
                if (q + 2 > end) break;
                unsigned cnt = ie[q] | (unsigned)ie[q + 1] << 8;
                q += 2;
                for (unsigned i = 0; i < cnt && q + 4 <= end; i++, q += 4) {
                    if (ie[q] != 0x00 || ie[q + 1] != 0x50 || ie[q + 2] != 0xf2) continue;
                    if (list == 0 && ie[q + 3] == 2) si->tkip = 1;
                    if (list == 0 && ie[q + 3] == 4) si->ccmp = 1;
                    if (list == 1 && ie[q + 3] == 2) si->wpa_psk = 1;
                }
            }
        }
    }
}

/* Walks the element chain and reports where it does not line up. */
static void check_chain(scenario *sc, const sbss *b)
{
    size_t p = 0;
    while (p + 2 <= b->ie_len) {
        size_t l = b->ie[p + 1];
        if (p + 2 + l > b->ie_len) {
            warnf(sc, b->line, "bss: element %u at byte %zu says %zu body bytes but only %zu follow",
                  b->ie[p], p, l, b->ie_len - p - 2);
            return;
        }
        p += 2 + l;
    }
    if (p != b->ie_len) warnf(sc, b->line, "bss: one stray byte after the last element");
}

static void resolve(scenario *sc)
{
    for (size_t i = 0; i < sc->nbss; i++) {
        sbss *b = &sc->bss[i];
        if (!b->has_bssid) {
            /* a locally administered address made from the line number */
            uint8_t mac[6] = {0x02, 0x5c, 0x00, 0x00, (uint8_t)(b->line >> 8), (uint8_t)b->line};
            memcpy(b->bssid, mac, 6);
            warnf(sc, b->line, "bss: no bssid= given; using %02x:%02x:%02x:%02x:%02x:%02x",
                  mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
        }
        if (!b->freq_mhz) {
            if (b->channel > 0) {
                int band = b->band ? b->band : (b->channel <= 14 ? 2 : 5);
                int64_t ch = b->channel;
                if (band == 2) b->freq_mhz = ch == 14 ? 2484u : (uint32_t)(2407 + 5 * ch);
                else if (band == 6) b->freq_mhz = ch == 2 ? 5935u : (uint32_t)(5950 + 5 * ch);
                else b->freq_mhz = (uint32_t)(5000 + 5 * ch);
            } else {
                warnf(sc, b->line, "bss: no freq= or channel= given; using 2437 MHz (channel 6)");
                b->freq_mhz = 2437;
            }
            b->freq_khz = b->freq_mhz * 1000;
        }
        if (b->phy < 0) b->phy = b->freq_mhz < 3000 ? 7 : b->freq_mhz < 5925 ? 8 : 10;
        if (!b->has_rssi && !b->has_quality) { b->rssi = -70; b->quality = 60; }
        else if (!b->has_quality) {
            int q = 2 * (b->rssi + 100);
            b->quality = (uint32_t)(q < 0 ? 0 : q > 100 ? 100 : q);
        } else if (!b->has_rssi) b->rssi = (int32_t)b->quality / 2 - 100;
        check_chain(sc, b);
        secinfo si;
        scan_security(b, &si);
        if (b->cap < 0) b->cap = (b->ie_given && !si.rsn && !si.wpa) ? 0x0001 : 0x0011;
        int privacy = (b->cap & 0x10) != 0;
        if (b->auth < 0) {
            if (si.rsn) b->auth = si.sae ? 9 : si.psk ? 7 : si.suiteb ? 8 : si.dot1x ? 6 : si.owe ? 10 : 7;
            else if (si.wpa) b->auth = si.wpa_psk ? 4 : 3;
            else b->auth = 1;
        }
        if (b->cipher < 0) {
            if (si.rsn || si.wpa) b->cipher = si.ccmp ? 4 : si.gcmp ? 8 : si.tkip ? 2 : 4;
            else b->cipher = privacy ? 0x101 : 0;
        }
    }

    if (!sc->have_conn) return;
    const sbss *m = NULL;
    for (size_t i = 0; i < sc->nbss; i++) {
        const sbss *b = &sc->bss[i];
        if (sc->c_has_bssid) {
            if (!memcmp(b->bssid, sc->c_bssid, 6)) { m = b; break; }
        } else if (sc->c_has_ssid) {
            if (b->ssid_len == sc->c_ssid_len && !memcmp(b->ssid, sc->c_ssid, b->ssid_len) &&
                (!m || b->rssi > m->rssi))
                m = b;
        }
    }
    if (!sc->c_has_bssid && !sc->c_has_ssid) warnf(sc, sc->c_line, "connection: give bssid= or ssid=");
    else if (!m) warnf(sc, sc->c_line, "connection: no bss line matches; using the connection line alone");
    if (m) {
        if (!sc->c_has_ssid) { memcpy(sc->c_ssid, m->ssid, m->ssid_len); sc->c_ssid_len = m->ssid_len; sc->c_has_ssid = 1; }
        if (!sc->c_has_bssid) { memcpy(sc->c_bssid, m->bssid, 6); sc->c_has_bssid = 1; }
        if (sc->c_phy < 0) sc->c_phy = m->phy;
        if (!sc->c_has_rssi && !sc->c_has_quality) {
            sc->c_rssi = m->rssi; sc->c_quality = m->quality;
            sc->c_has_rssi = sc->c_has_quality = 1;
        }
        if (sc->c_channel < 0) sc->c_channel = channel_of(m->freq_mhz);
        if (sc->c_auth < 0) sc->c_auth = m->auth;
        if (sc->c_cipher < 0) sc->c_cipher = m->cipher;
        if (sc->c_security < 0) sc->c_security = (m->cap & 0x10) != 0;
    }
    if (!sc->c_has_rssi && !sc->c_has_quality) { sc->c_rssi = -60; sc->c_quality = 80; }
    else if (!sc->c_has_quality) {
        int q = 2 * (sc->c_rssi + 100);
        sc->c_quality = (uint32_t)(q < 0 ? 0 : q > 100 ? 100 : q);
    } else if (!sc->c_has_rssi) sc->c_rssi = (int32_t)sc->c_quality / 2 - 100;
    if (sc->c_phy < 0) sc->c_phy = 7;
    if (sc->c_channel < 0) sc->c_channel = 0;
    if (sc->c_auth < 0) sc->c_auth = 7;
    if (sc->c_cipher < 0) sc->c_cipher = 4;
    if (sc->c_security < 0) sc->c_security = !(sc->c_auth == 1 && sc->c_cipher == 0);
    if (sc->c_rx < 0 || sc->c_tx < 0) {
        uint32_t def = sc->c_phy == 11 ? 1441200 : sc->c_phy == 10 ? 600500 : sc->c_phy == 8 ? 433300
                     : sc->c_phy == 7 ? 144400 : sc->c_phy == 5 ? 11000 : 54000;
        if (sc->c_rx < 0) sc->c_rx = def;
        if (sc->c_tx < 0) sc->c_tx = def;
    }
    if (!sc->c_has_profile) {
        memcpy(sc->c_profile, sc->c_ssid, sc->c_ssid_len);
        sc->c_profile[sc->c_ssid_len] = 0;
    }
}

/* ---- file loading ------------------------------------------------------------------------ */

static pthread_mutex_t g_note_mu = PTHREAD_MUTEX_INITIALIZER;
static uint64_t g_last_warned_hash;
static int g_missing_reported;

static int quiet(void)
{
    const char *q = getenv("WLANAPI_QUIET");
    return q && *q && strcmp(q, "0") != 0;
}

static int trace_on(void)
{
    const char *q = getenv("WLANAPI_TRACE");
    return q && *q && strcmp(q, "0") != 0;
}

static char g_libdir[PATH_MAX];
static pthread_once_t g_libdir_once = PTHREAD_ONCE_INIT;
static int g_anchor;

static void find_libdir(void)
{
    Dl_info info;
    g_libdir[0] = 0;
    if (dladdr(&g_anchor, &info) && info.dli_fname && info.dli_fname[0]) {
        char *real = realpath(info.dli_fname, NULL);
        const char *path = real ? real : info.dli_fname;
        const char *slash = strrchr(path, '/');
        if (slash) {
            size_t n = (size_t)(slash - path);
            if (n == 0) n = 1; /* the root directory */
            if (n < sizeof g_libdir) { memcpy(g_libdir, path, n); g_libdir[n] = 0; }
        }
        free(real);
    }
    if (!g_libdir[0]) snprintf(g_libdir, sizeof g_libdir, ".");
}

static void scenario_path(char *out, size_t size)
{
    const char *env = getenv("WLANAPI_SCENARIO");
    if (env && *env) {
        snprintf(out, size, "%s", env);
        return;
    }
    pthread_once(&g_libdir_once, find_libdir);
    snprintf(out, size, "%s%ssample.scenario", g_libdir,
             g_libdir[strlen(g_libdir) - 1] == '/' ? "" : "/");
}

static char *read_whole(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 16384, n = 0;
    char *buf = malloc(cap + 1);
    while (buf) {
        size_t got = fread(buf + n, 1, cap - n, f);
        n += got;
        if (n < cap) break;
        if (cap > ((size_t)64 << 20)) { free(buf); buf = NULL; break; } /* over 64 MB: refuse */
        char *nb = realloc(buf, cap * 2 + 1);
        if (!nb) { free(buf); buf = NULL; break; }
        buf = nb;
        cap *= 2;
    }
    if (buf && ferror(f)) { free(buf); buf = NULL; }
    fclose(f);
    if (buf) { buf[n] = 0; *len = n; }
    return buf;
}

/* Reads and parses the scenario file. Returns 0 or ERROR_INTERNAL_ERROR. */
static uint32_t load_scenario(scenario *sc)
{
    char path[PATH_MAX + 32];
    size_t len = 0;
    scenario_init(sc);
    scenario_path(path, sizeof path);
    char *text = read_whole(path, &len);
    if (!text) {
        int err = errno;
        pthread_mutex_lock(&g_note_mu);
        if (!g_missing_reported && !quiet())
            fprintf(stderr, "wlanapi stand-in: cannot read scenario file %s (%s); calls fail with "
                    "ERROR_INTERNAL_ERROR (1359)\n", path, strerror(err));
        g_missing_reported = 1;
        pthread_mutex_unlock(&g_note_mu);
        scenario_free(sc);
        return ERROR_INTERNAL_ERROR;
    }

    uint64_t hash = 1469598103934665603ull;
    for (size_t i = 0; i < len; i++) hash = (hash ^ (uint8_t)text[i]) * 1099511628211ull;
    for (const char *p = path; *p; p++) hash = (hash ^ (uint8_t)*p) * 1099511628211ull;

    char *s = text;
    if (len >= 3 && (uint8_t)s[0] == 0xef && (uint8_t)s[1] == 0xbb && (uint8_t)s[2] == 0xbf) s += 3;
    int line = 0;
    token t[MAX_TOKENS];
    while (*s) {
        char *e = s;
        while (*e && *e != '\n') e++;
        char *next = *e ? e + 1 : e;
        *e = 0;
        if (e > s && e[-1] == '\r') e[-1] = 0;
        line++;
        int n = tokenize(sc, line, s, t, MAX_TOKENS);
        if (n > 0) {
            const char *kw = t[0].key;
            token *rest = t + 1;
            int rn = n - 1;
            if (t[0].val) warnf(sc, line, "a line must start with a keyword, not '%s='", kw);
            else if (ieq(kw, "adapter")) do_adapter(sc, line, rest, rn);
            else if (ieq(kw, "radio")) do_radio(sc, line, rest, rn);
            else if (ieq(kw, "connection")) do_connection(sc, line, rest, rn);
            else if (ieq(kw, "bss")) do_bss(sc, line, rest, rn);
            else if (ieq(kw, "ie") || ieq(kw, "elem")) do_ie(sc, line, kw, rest, rn);
            else if (ieq(kw, "error")) do_error(sc, line, rest, rn);
            else if (ieq(kw, "scan")) do_scan(sc, line, rest, rn);
            else warnf(sc, line, "unknown keyword '%s'", kw);
        }
        s = next;
    }
    free(text);
    resolve(sc);

    pthread_mutex_lock(&g_note_mu);
    if (g_missing_reported && !quiet()) fprintf(stderr, "wlanapi stand-in: reading %s again\n", path);
    g_missing_reported = 0;
    if (sc->warn_len && hash != g_last_warned_hash && !quiet())
        fprintf(stderr, "wlanapi stand-in: notes on %s:\n%s", path, sc->warn);
    g_last_warned_hash = hash;
    pthread_mutex_unlock(&g_note_mu);
    return ERROR_SUCCESS;
}

/* The error the scenario names for a function (and opcode), or 0. A line for that opcode wins
 * over one for the function, which wins over "all". */
static uint32_t injected(const scenario *sc, int func, int64_t opcode)
{
    for (int pass = 0; pass < 3; pass++) {
        for (size_t i = 0; i < sc->nerr; i++) {
            const serr *e = &sc->errs[i];
            if (pass == 0 && e->func == func && e->opcode >= 0 && e->opcode == opcode) return e->code;
            if (pass == 1 && e->func == func && e->opcode < 0) return e->code;
            if (pass == 2 && e->func == F_ALL) return e->code;
        }
    }
    return 0;
}

static int radio_on(const scenario *sc) { return sc->radio_sw == RADIO_ON && sc->radio_hw == RADIO_ON; }
static int connected(const scenario *sc) { return sc->have_adapter && sc->have_conn && radio_on(sc); }

static uint32_t iface_state(const scenario *sc)
{
    if (sc->state_override >= 0) return (uint32_t)sc->state_override;
    return connected(sc) ? STATE_CONNECTED : STATE_DISCONNECTED;
}

/* ======================================================================================= */
/* client handles and notifications                                                         */
/* ======================================================================================= */

typedef void (*wlan_callback)(void *data, void *context);

#define HANDLE_MAGIC 0x574c414eu

typedef struct handle {
    uint32_t magic;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    uint32_t source;
    wlan_callback cb;
    void *ctx;
    int closing;
    int deferred_free;   /* closed from inside its own callback: the last thread frees it */
    int threads;         /* scan threads not yet finished */
    int busy;            /* callbacks running right now */
    int cb_waiting;      /* of those, how many are inside wait_callbacks */
    struct handle *next;
} handle;

typedef struct {
    uint32_t NotificationSource;
    uint32_t NotificationCode;
    uint8_t InterfaceGuid[16];
    uint32_t dwDataSize;
    void *pData;
} notification_data;

_Static_assert(offsetof(notification_data, NotificationCode) == 4, "layout");
_Static_assert(offsetof(notification_data, InterfaceGuid) == 8, "layout");
_Static_assert(offsetof(notification_data, dwDataSize) == 24, "layout");
_Static_assert(offsetof(notification_data, pData) == 32, "layout");
_Static_assert(sizeof(notification_data) == 40, "layout");

static pthread_mutex_t g_handles_mu = PTHREAD_MUTEX_INITIALIZER;
static handle *g_handles;
static __thread handle *t_in_callback;

static handle *find_handle(void *p)
{
    handle *h;
    if (!p) return NULL;
    pthread_mutex_lock(&g_handles_mu);
    for (h = g_handles; h && h != p; h = h->next) {}
    pthread_mutex_unlock(&g_handles_mu);
    return h && h->magic == HANDLE_MAGIC ? h : NULL;
}

static void destroy_handle(handle *h)
{
    h->magic = 0;
    pthread_cond_destroy(&h->cv);
    pthread_mutex_destroy(&h->mu);
    free(h);
}

typedef struct {
    handle *h;
    uint32_t delay_ms;
    int mode;
    uint32_t reason;
    uint8_t guid[16];
} scan_job;

static void *scan_thread(void *arg)
{
    scan_job job = *(scan_job *)arg;
    handle *h = job.h;
    free(arg);

    struct timespec deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += job.delay_ms / 1000;
    deadline.tv_nsec += (long)(job.delay_ms % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }

    pthread_mutex_lock(&h->mu);
    while (!h->closing && pthread_cond_timedwait(&h->cv, &h->mu, &deadline) != ETIMEDOUT) {}
    if (!h->closing && job.mode != 2 && (h->source & SOURCE_ACM) && h->cb) {
        wlan_callback cb = h->cb;
        void *ctx = h->ctx;
        h->busy++;
        pthread_mutex_unlock(&h->mu);

        uint32_t reason = job.reason;
        notification_data nd;
        memset(&nd, 0, sizeof nd);
        nd.NotificationSource = SOURCE_ACM;
        nd.NotificationCode = job.mode == 1 ? ACM_SCAN_FAIL : ACM_SCAN_COMPLETE;
        memcpy(nd.InterfaceGuid, job.guid, 16);
        if (job.mode == 1) { nd.dwDataSize = sizeof reason; nd.pData = &reason; }
        if (trace_on()) fprintf(stderr, "wlanapi stand-in: notification source 8 code %u\n", nd.NotificationCode);
        t_in_callback = h;
        cb(&nd, ctx);
        t_in_callback = NULL;

        pthread_mutex_lock(&h->mu);
        h->busy--;
    }
    h->threads--;
    pthread_cond_broadcast(&h->cv);
    int free_now = h->closing && h->deferred_free && h->threads == 0;
    pthread_mutex_unlock(&h->mu);
    if (free_now) destroy_handle(h);
    return NULL;
}

/* ======================================================================================= */
/* the API                                                                                  */
/* ======================================================================================= */

static uint32_t traced(const char *fn, uint32_t rc)
{
    if (trace_on()) fprintf(stderr, "wlanapi stand-in: %s -> %u (0x%x)\n", fn, rc, rc);
    return rc;
}

/* Common start of the per-interface calls: handle, scenario, injected error, interface. */
static uint32_t begin_iface_call(void *hClient, const void *guid, int func, int64_t opcode, scenario *sc)
{
    if (!hClient || !guid) return ERROR_INVALID_PARAMETER;
    if (!find_handle(hClient)) return ERROR_INVALID_HANDLE;
    uint32_t rc = load_scenario(sc);
    if (rc) return rc;
    rc = injected(sc, func, opcode);
    if (!rc && (!sc->have_adapter || memcmp(guid, sc->guid, 16) != 0)) rc = ERROR_NOT_FOUND;
    if (rc) scenario_free(sc);
    return rc;
}

EXPORT uint32_t WlanOpenHandle(uint32_t dwClientVersion, void *pReserved, uint32_t *pdwNegotiatedVersion, void **phClientHandle)
{
    scenario sc;
    if (phClientHandle) *phClientHandle = NULL;
    if (pReserved || !pdwNegotiatedVersion || !phClientHandle || dwClientVersion == 0)
        return traced(__func__, ERROR_INVALID_PARAMETER);
    uint32_t rc = load_scenario(&sc);
    if (rc) return traced(__func__, rc);
    rc = injected(&sc, F_OPEN, -1);
    scenario_free(&sc);
    if (rc) return traced(__func__, rc);

    handle *h = calloc(1, sizeof *h);
    if (!h) return traced(__func__, ERROR_NOT_ENOUGH_MEMORY);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&h->cv, &ca);
    pthread_condattr_destroy(&ca);
    pthread_mutex_init(&h->mu, NULL);
    h->magic = HANDLE_MAGIC;
    pthread_mutex_lock(&g_handles_mu);
    h->next = g_handles;
    g_handles = h;
    pthread_mutex_unlock(&g_handles_mu);
    *pdwNegotiatedVersion = 2;
    *phClientHandle = h;
    return traced(__func__, ERROR_SUCCESS);
}

/* Waits until no callback of h other than the caller's own is running. h->mu is held. Callbacks
 * that are themselves waiting here are not waited for, so two callbacks that both unregister
 * cannot wait on each other forever. */
static void wait_callbacks(handle *h)
{
    int self = t_in_callback == h ? 1 : 0;
    if (self) {
        h->cb_waiting++;
        pthread_cond_broadcast(&h->cv);
    }
    while (h->busy - self > h->cb_waiting - self) pthread_cond_wait(&h->cv, &h->mu);
    if (self) h->cb_waiting--;
}

EXPORT uint32_t WlanCloseHandle(void *hClientHandle, void *pReserved)
{
    if (!hClientHandle || pReserved) return traced(__func__, ERROR_INVALID_PARAMETER);
    handle *h = NULL, **pp;
    pthread_mutex_lock(&g_handles_mu);
    for (pp = &g_handles; *pp; pp = &(*pp)->next) {
        if (*pp == hClientHandle) { h = *pp; *pp = h->next; break; }
    }
    pthread_mutex_unlock(&g_handles_mu);
    if (!h) return traced(__func__, ERROR_INVALID_HANDLE);

    pthread_mutex_lock(&h->mu);
    h->closing = 1;
    h->source = 0;
    h->cb = NULL;
    h->ctx = NULL;
    pthread_cond_broadcast(&h->cv);
    if (t_in_callback == h) {
        /* Closed from inside its own callback: this thread cannot wait for itself, so the
         * last scan thread to finish frees the handle. No further callback will start. */
        wait_callbacks(h);
        h->deferred_free = 1;
        pthread_mutex_unlock(&h->mu);
        return traced(__func__, ERROR_SUCCESS);
    }
    /* Sleeping scan threads wake on the broadcast and exit without calling back; running
     * callbacks are waited for, as Windows does. */
    while (h->threads > 0) pthread_cond_wait(&h->cv, &h->mu);
    pthread_mutex_unlock(&h->mu);
    destroy_handle(h);
    return traced(__func__, ERROR_SUCCESS);
}

EXPORT void WlanFreeMemory(void *pMemory)
{
    free(pMemory);
}

EXPORT uint32_t WlanEnumInterfaces(void *hClientHandle, void *pReserved, void **ppInterfaceList)
{
    scenario sc;
    if (ppInterfaceList) *ppInterfaceList = NULL;
    if (!hClientHandle || pReserved || !ppInterfaceList) return traced(__func__, ERROR_INVALID_PARAMETER);
    if (!find_handle(hClientHandle)) return traced(__func__, ERROR_INVALID_HANDLE);
    uint32_t rc = load_scenario(&sc);
    if (rc) return traced(__func__, rc);
    rc = injected(&sc, F_ENUM, -1);
    if (rc) { scenario_free(&sc); return traced(__func__, rc); }

    uint32_t n = sc.have_adapter ? 1 : 0;
    uint8_t *p = calloc(1, IFACE_LIST_HDR + (size_t)n * IFACE_INFO_SIZE);
    if (!p) { scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    put_u32(p, 0, n);
    put_u32(p, 4, 0);
    if (n) {
        uint8_t *e = p + IFACE_LIST_HDR;
        memcpy(e, sc.guid, 16);
        utf8_to_wchar256((const uint8_t *)sc.desc, strlen(sc.desc), e + 16);
        put_u32(e, 528, iface_state(&sc));
    }
    scenario_free(&sc);
    *ppInterfaceList = p;
    return traced(__func__, ERROR_SUCCESS);
}

EXPORT uint32_t WlanScan(void *hClientHandle, const void *pInterfaceGuid, const void *pDot11Ssid, const void *pIeData, void *pReserved)
{
    scenario sc;
    (void)pDot11Ssid;
    (void)pIeData;
    if (pReserved) return traced(__func__, ERROR_INVALID_PARAMETER);
    uint32_t rc = begin_iface_call(hClientHandle, pInterfaceGuid, F_SCAN, -1, &sc);
    if (rc) return traced(__func__, rc);
    if (!radio_on(&sc)) { scenario_free(&sc); return traced(__func__, ERROR_NDIS_DOT11_POWER_STATE_INVALID); }

    handle *h = hClientHandle;
    scan_job *job = malloc(sizeof *job);
    if (!job) { scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    job->h = h;
    job->delay_ms = sc.scan_delay_ms;
    job->mode = sc.scan_mode;
    job->reason = sc.scan_reason;
    memcpy(job->guid, sc.guid, 16);
    scenario_free(&sc);

    pthread_mutex_lock(&h->mu);
    h->threads++;
    pthread_mutex_unlock(&h->mu);
    pthread_attr_t attr;
    pthread_t tid;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    int err = pthread_create(&tid, &attr, scan_thread, job);
    pthread_attr_destroy(&attr);
    if (err) {
        free(job);
        pthread_mutex_lock(&h->mu);
        h->threads--;
        pthread_cond_broadcast(&h->cv);
        pthread_mutex_unlock(&h->mu);
        return traced(__func__, ERROR_NOT_ENOUGH_MEMORY);
    }
    return traced(__func__, ERROR_SUCCESS);
}

EXPORT uint32_t WlanRegisterNotification(void *hClientHandle, uint32_t dwNotifSource, int32_t bIgnoreDuplicate,
                                         wlan_callback funcCallback, void *pCallbackContext, void *pReserved,
                                         uint32_t *pdwPrevNotifSource)
{
    (void)bIgnoreDuplicate;
    if (!hClientHandle || pReserved) return traced(__func__, ERROR_INVALID_PARAMETER);
    handle *h = find_handle(hClientHandle);
    if (!h) return traced(__func__, ERROR_INVALID_HANDLE);
    if (dwNotifSource != SOURCE_NONE) {
        if (!funcCallback) return traced(__func__, ERROR_INVALID_PARAMETER);
        scenario sc;
        uint32_t rc = load_scenario(&sc);
        if (rc) return traced(__func__, rc);
        rc = injected(&sc, F_REGISTER, -1);
        scenario_free(&sc);
        if (rc) return traced(__func__, rc);
    }
    pthread_mutex_lock(&h->mu);
    uint32_t prev = h->source;
    if (dwNotifSource == SOURCE_NONE) {
        h->source = 0;
        h->cb = NULL;
        h->ctx = NULL;
    } else {
        h->source = dwNotifSource;
        h->cb = funcCallback;
        h->ctx = pCallbackContext;
    }
    /* A callback already running for the old registration finishes before this returns. */
    wait_callbacks(h);
    pthread_mutex_unlock(&h->mu);
    if (pdwPrevNotifSource) *pdwPrevNotifSource = prev;
    return traced(__func__, ERROR_SUCCESS);
}

static int bss_matches(const sbss *b, const uint8_t *ssid, int32_t bssType, int32_t secured)
{
    if (!ssid) return 1;
    uint32_t len;
    memcpy(&len, ssid, 4);
    if (len > 32 || len != b->ssid_len || memcmp(ssid + 4, b->ssid, len) != 0) return 0;
    if ((bssType == 1 || bssType == 2) && (uint32_t)bssType != b->type) return 0;
    return ((b->cap & 0x10) != 0) == (secured != 0);
}

/* WLAN_RATE_SET from the Supported Rates (1) and Extended Supported Rates (50) elements, in
 * 500 kbps units with 0x8000 marking basic rates; band defaults when the elements are absent. */
static void fill_rates(const sbss *b, uint8_t *rs)
{
    uint32_t n = 0;
    for (size_t p = 0; p + 2 <= b->ie_len; p += 2 + (size_t)b->ie[p + 1]) {
        size_t l = b->ie[p + 1];
        if (p + 2 + l > b->ie_len) break;
        if (b->ie[p] != 1 && b->ie[p] != 50) continue;
        for (size_t i = 0; i < l && n < 126; i++) {
            uint8_t r = b->ie[p + 2 + i];
            if ((r & 0x7f) == 0 || r >= 0xf9) continue; /* BSS membership selectors */
            put_u16(rs, 4 + 2 * n++, (uint16_t)((r & 0x7f) | ((r & 0x80) ? 0x8000 : 0)));
        }
    }
    if (!n) {
        static const uint8_t r24[] = {0x82, 0x84, 0x8b, 0x96, 0x0c, 0x12, 0x18, 0x24, 0x30, 0x48, 0x60, 0x6c};
        static const uint8_t r5[] = {0x8c, 0x12, 0x98, 0x24, 0xb0, 0x48, 0x60, 0x6c};
        const uint8_t *r = b->freq_mhz < 3000 ? r24 : r5;
        size_t cnt = b->freq_mhz < 3000 ? sizeof r24 : sizeof r5;
        for (size_t i = 0; i < cnt; i++)
            put_u16(rs, 4 + 2 * n++, (uint16_t)((r[i] & 0x7f) | ((r[i] & 0x80) ? 0x8000 : 0)));
    }
    put_u32(rs, 0, n * 2); /* uRateSetLength is in bytes */
}

EXPORT uint32_t WlanGetNetworkBssList(void *hClientHandle, const void *pInterfaceGuid, const void *pDot11Ssid,
                                      int32_t dot11BssType, int32_t bSecurityEnabled, void *pReserved,
                                      void **ppWlanBssList)
{
    scenario sc;
    if (ppWlanBssList) *ppWlanBssList = NULL;
    if (pReserved || !ppWlanBssList) return traced(__func__, ERROR_INVALID_PARAMETER);
    if (pDot11Ssid) {
        uint32_t len;
        memcpy(&len, pDot11Ssid, 4);
        if (len > 32) return traced(__func__, ERROR_INVALID_PARAMETER);
    }
    uint32_t rc = begin_iface_call(hClientHandle, pInterfaceGuid, F_BSSLIST, -1, &sc);
    if (rc) return traced(__func__, rc);
    if (!radio_on(&sc)) { scenario_free(&sc); return traced(__func__, ERROR_NDIS_DOT11_POWER_STATE_INVALID); }

    uint32_t n = 0;
    size_t ie_total = 0;
    for (size_t i = 0; i < sc.nbss; i++) {
        if (!bss_matches(&sc.bss[i], pDot11Ssid, dot11BssType, bSecurityEnabled)) continue;
        n++;
        ie_total += sc.bss[i].ie_len;
    }
    size_t total = BSS_LIST_HDR + (size_t)n * BSS_ENTRY_SIZE + ie_total;
    if (total > UINT32_MAX) { scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    uint8_t *p = calloc(1, total);
    if (!p) { scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    put_u32(p, 0, (uint32_t)total);
    put_u32(p, 4, n);

    struct timespec mono, real;
    clock_gettime(CLOCK_MONOTONIC, &mono);
    clock_gettime(CLOCK_REALTIME, &real);
    uint64_t tsf_base = (uint64_t)mono.tv_sec * 1000000u + (uint64_t)mono.tv_nsec / 1000u;
    uint64_t filetime = ((uint64_t)real.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)real.tv_nsec / 100u;

    size_t ie_pos = BSS_LIST_HDR + (size_t)n * BSS_ENTRY_SIZE;
    uint32_t k = 0;
    for (size_t i = 0; i < sc.nbss; i++) {
        const sbss *b = &sc.bss[i];
        if (!bss_matches(b, pDot11Ssid, dot11BssType, bSecurityEnabled)) continue;
        size_t entry_off = BSS_LIST_HDR + (size_t)k * BSS_ENTRY_SIZE;
        uint8_t *e = p + entry_off;
        put_u32(e, 0, b->ssid_len);
        memcpy(e + 4, b->ssid, b->ssid_len);
        put_u32(e, 36, 0);
        memcpy(e + 40, b->bssid, 6);
        put_u32(e, 48, b->type);
        put_u32(e, 52, (uint32_t)b->phy);
        put_u32(e, 56, (uint32_t)b->rssi);
        put_u32(e, 60, b->quality);
        put_u8(e, 64, 1);
        put_u16(e, 66, (uint16_t)b->beacon);
        /* each AP's own TSF: the host clock plus a per-entry offset, in microseconds */
        put_u64(e, 72, tsf_base + 86400000000ull * (i + 1) + 7919u * i);
        put_u64(e, 80, filetime);
        put_u16(e, 88, (uint16_t)b->cap);
        put_u32(e, 92, b->freq_khz);
        fill_rates(b, e + 96);
        put_u32(e, 352, b->ie_len ? (uint32_t)(ie_pos - entry_off) : 0);
        put_u32(e, 356, (uint32_t)b->ie_len);
        if (b->ie_len) memcpy(p + ie_pos, b->ie, b->ie_len);
        ie_pos += b->ie_len;
        k++;
    }
    scenario_free(&sc);
    *ppWlanBssList = p;
    return traced(__func__, ERROR_SUCCESS);
}

EXPORT uint32_t WlanGetAvailableNetworkList(void *hClientHandle, const void *pInterfaceGuid, uint32_t dwFlags,
                                            void *pReserved, void **ppAvailableNetworkList)
{
    scenario sc;
    (void)dwFlags;
    if (ppAvailableNetworkList) *ppAvailableNetworkList = NULL;
    if (pReserved || !ppAvailableNetworkList) return traced(__func__, ERROR_INVALID_PARAMETER);
    uint32_t rc = begin_iface_call(hClientHandle, pInterfaceGuid, F_AVAIL, -1, &sc);
    if (rc) return traced(__func__, rc);

    /* group[i]: index of the first BSS of the same SSID and type, which stands for the group */
    size_t nb = radio_on(&sc) ? sc.nbss : 0;
    size_t *group = calloc(nb ? nb : 1, sizeof *group);
    if (!group) { scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    uint32_t n = 0;
    for (size_t i = 0; i < nb; i++) {
        group[i] = i;
        for (size_t j = 0; j < i; j++) {
            const sbss *a = &sc.bss[i], *b = &sc.bss[j];
            if (a->ssid_len == b->ssid_len && !memcmp(a->ssid, b->ssid, a->ssid_len) && a->type == b->type) {
                group[i] = group[j];
                break;
            }
        }
        if (group[i] == i) n++;
    }
    uint8_t *p = calloc(1, AVAIL_LIST_HDR + (size_t)n * AVAIL_ENTRY_SIZE);
    if (!p) { free(group); scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    put_u32(p, 0, n);
    put_u32(p, 4, 0);
    uint32_t k = 0;
    for (size_t i = 0; i < nb; i++) {
        if (group[i] != i) continue;
        const sbss *first = &sc.bss[i], *best = first;
        uint32_t count = 0, nphy = 0, phys[8];
        int more = 0;
        for (size_t j = i; j < nb; j++) {
            if (group[j] != i) continue;
            const sbss *b = &sc.bss[j];
            count++;
            if (b->quality > best->quality) best = b;
            int seen = 0;
            for (uint32_t q = 0; q < nphy; q++) seen |= phys[q] == (uint32_t)b->phy;
            if (!seen) {
                if (nphy < 8) phys[nphy++] = (uint32_t)b->phy;
                else more = 1;
            }
        }
        uint8_t *e = p + AVAIL_LIST_HDR + (size_t)k * AVAIL_ENTRY_SIZE;
        int is_conn = connected(&sc) && sc.c_ssid_len == first->ssid_len &&
                      !memcmp(sc.c_ssid, first->ssid, first->ssid_len) && first->type == 1;
        if (is_conn) utf8_to_wchar256((const uint8_t *)sc.c_profile, strlen(sc.c_profile), e);
        put_u32(e, 512, first->ssid_len);
        memcpy(e + 516, first->ssid, first->ssid_len);
        put_u32(e, 548, first->type);
        put_u32(e, 552, count);
        put_u32(e, 556, 1);
        put_u32(e, 560, 0);
        put_u32(e, 564, nphy);
        for (uint32_t q = 0; q < nphy; q++) put_u32(e, 568 + 4 * q, phys[q]);
        put_u32(e, 600, (uint32_t)more);
        put_u32(e, 604, best->quality);
        put_u32(e, 608, (best->cap & 0x10) != 0);
        put_u32(e, 612, (uint32_t)best->auth);
        put_u32(e, 616, (uint32_t)best->cipher);
        put_u32(e, 620, is_conn ? 3u : 0u);
        put_u32(e, 624, 0);
        k++;
    }
    free(group);
    scenario_free(&sc);
    *ppAvailableNetworkList = p;
    return traced(__func__, ERROR_SUCCESS);
}

EXPORT uint32_t WlanQueryInterface(void *hClientHandle, const void *pInterfaceGuid, int32_t OpCode, void *pReserved,
                                   uint32_t *pdwDataSize, void **ppData, int32_t *pWlanOpcodeValueType)
{
    scenario sc;
    if (ppData) *ppData = NULL;
    if (pdwDataSize) *pdwDataSize = 0;
    if (pReserved || !pdwDataSize || !ppData) return traced(__func__, ERROR_INVALID_PARAMETER);
    uint32_t rc = begin_iface_call(hClientHandle, pInterfaceGuid, F_QUERY, (int64_t)(uint32_t)OpCode, &sc);
    if (rc) return traced(__func__, rc);

    uint8_t *p = NULL;
    size_t size = 0;
    switch (OpCode) {
    case OP_RADIO_STATE: {
        uint32_t n = sc.nphys ? sc.nphys : 1;
        size = RADIO_STATE_SIZE;
        p = calloc(1, size);
        if (!p) break;
        put_u32(p, 0, n);
        for (uint32_t i = 0; i < n; i++) {
            put_u32(p, 4 + 12 * i, i);
            put_u32(p, 8 + 12 * i, sc.radio_sw);
            put_u32(p, 12 + 12 * i, sc.radio_hw);
        }
        break;
    }
    case OP_CURRENT_CONNECTION:
        if (!connected(&sc)) { rc = ERROR_INVALID_STATE; break; }
        size = CONN_ATTR_SIZE;
        p = calloc(1, size);
        if (!p) break;
        put_u32(p, 0, iface_state(&sc));
        put_u32(p, 4, (uint32_t)sc.c_mode);
        utf8_to_wchar256((const uint8_t *)sc.c_profile, strlen(sc.c_profile), p + 8);
        put_u32(p, 520, sc.c_ssid_len);
        memcpy(p + 524, sc.c_ssid, sc.c_ssid_len);
        put_u32(p, 556, 1);
        memcpy(p + 560, sc.c_bssid, 6);
        put_u32(p, 568, (uint32_t)sc.c_phy);
        put_u32(p, 572, 0);
        put_u32(p, 576, sc.c_quality);
        put_u32(p, 580, (uint32_t)sc.c_rx);
        put_u32(p, 584, (uint32_t)sc.c_tx);
        put_u32(p, 588, sc.c_security ? 1u : 0u);
        put_u32(p, 592, (sc.c_auth == 6 || sc.c_auth == 8 || sc.c_auth == 11 || sc.c_auth == 3) ? 1u : 0u);
        put_u32(p, 596, (uint32_t)sc.c_auth);
        put_u32(p, 600, (uint32_t)sc.c_cipher);
        break;
    case OP_CHANNEL_NUMBER:
        if (!connected(&sc)) { rc = ERROR_INVALID_STATE; break; }
        size = 4;
        p = malloc(size);
        if (p) put_u32(p, 0, (uint32_t)sc.c_channel);
        break;
    case OP_RSSI:
        if (!connected(&sc)) { rc = ERROR_INVALID_STATE; break; }
        size = 4;
        p = malloc(size);
        if (p) put_u32(p, 0, (uint32_t)sc.c_rssi);
        break;
    case OP_INTERFACE_STATE:
        size = 4;
        p = malloc(size);
        if (p) put_u32(p, 0, iface_state(&sc));
        break;
    case OP_BSS_TYPE:
        size = 4;
        p = malloc(size);
        if (p) put_u32(p, 0, 1);
        break;
    case OP_CURRENT_OPERATION_MODE:
        size = 4;
        p = malloc(size);
        if (p) put_u32(p, 0, 1); /* extensible station */
        break;
    default:
        rc = ERROR_INVALID_PARAMETER;
        break;
    }
    scenario_free(&sc);
    if (!rc && !p) rc = ERROR_NOT_ENOUGH_MEMORY;
    if (rc) return traced(__func__, rc);
    *pdwDataSize = (uint32_t)size;
    *ppData = p;
    if (pWlanOpcodeValueType) *pWlanOpcodeValueType = 0; /* wlan_opcode_value_type_query_only */
    return traced(__func__, ERROR_SUCCESS);
}

EXPORT uint32_t WlanGetInterfaceCapability(void *hClientHandle, const void *pInterfaceGuid, void *pReserved,
                                           void **ppCapability)
{
    scenario sc;
    if (ppCapability) *ppCapability = NULL;
    if (pReserved || !ppCapability) return traced(__func__, ERROR_INVALID_PARAMETER);
    uint32_t rc = begin_iface_call(hClientHandle, pInterfaceGuid, F_CAP, -1, &sc);
    if (rc) return traced(__func__, rc);
    uint8_t *p = calloc(1, CAPABILITY_SIZE);
    if (!p) { scenario_free(&sc); return traced(__func__, ERROR_NOT_ENOUGH_MEMORY); }
    put_u32(p, 0, 1);   /* wlan_interface_type_native_802_11 */
    put_u32(p, 4, 1);   /* 802.11d supported */
    put_u32(p, 8, 4);   /* desired SSID list size */
    put_u32(p, 12, 8);  /* desired BSSID list size */
    put_u32(p, 16, sc.nphys);
    for (uint32_t i = 0; i < sc.nphys; i++) put_u32(p, 20 + 4 * i, sc.phys[i]);
    scenario_free(&sc);
    *ppCapability = p;
    return traced(__func__, ERROR_SUCCESS);
}
