/*
 * tfcomm.c - a plain stand-in for the maker's native tfcomm.dll, for Linux only.
 *
 * The real library and the X-Series controller behind it cannot be had. This one exports each
 * function that TFRmtComm declares with [DllImport("tfcomm.dll")] (LanroFen.Comm, RmtConnect,
 * CommPort) and calls, with the signatures and Pack=1 layouts those declarations marshal, and
 * keeps one simulated X-Series controller in memory. Built by tfcomm.targets into
 * libtfcomm.dll.so beside the assemblies that load it; on Windows the real DLL is used and this
 * file is not built.
 *
 * Strings: declarations without CharSet pass UTF-8; CharSet.Unicode ones and [MarshalAs(LPWStr)]
 * pass UTF-16 (char16_t). A C# bool is a 4-byte BOOL (int32_t).
 *
 * The simulated controller
 * - Registers by (slot, array, register) hold what was written: a number (types 0 float, 1 int32,
 *   2 int16, 3 byte, sent as 2 bytes), a 65-byte string (type 4), or packed bytes (type 5
 *   slot.array.reg address, type 6 struct). A number is answered in the numeric type asked, or as
 *   decimal text when asked as type 4; a string or packed value is answered as its stored bytes
 *   whatever type is asked. A register the controller does not hold is left out of the response,
 *   except in a type 6 read: there it is answered with DEBUG_STRUCT zero bytes (the largest debug
 *   struct 001 reads, ArrayDat), as the debug data of a block that has not run yet reads.
 *   Every register in a parsed response has at least 65 readable bytes.
 * - Seeded: 0.0.0 part number "2102838"; 0.1.0 count of firmware revisions at 0.12.0..n-1; app table
 *   0.3.0 size and 0.3.k app IDs (slot k-1: system app 0x01, Operations app 0x12, spare 0xFF),
 *   0.4.k descriptions, 0.5.k revisions; the Operations slot (1) has an empty HR table (1.244.255)
 *   and FB capacities 1.255.0..27 at 0. Revisions are "1.0.5" (system) and "1.0.2" (Operations);
 *   LConnect_GetInfo reports ID "SIM0001", location "Simulator", board type 3 (part 2102838).
 * - Files by name: download (all at once, or in packets), read from an offset, delete.
 * - Status: 0 OK; -1 bad request, -2 no such file, -3 not connected (negative = failure).
 *
 * Connection: TFComm_Create makes a comm object (port type 1 = LAN, address in Parms);
 * LConnect_Connect starts a worker thread that, after the connect delay (so after the call has
 * returned), reports COMM_PROGRESS then CONNECTED (9999) when the target is LAN port 9999 at
 * LOCALHOST or 127.0.0.1, else FAILED (9998). LConnect_Abort ends an attempt with ABORTED (9997);
 * LConnect_Disconnect is answered with LOCALDISCONNECT (0xFA02 = 64002, lParam 0). TFComm_AddToQue
 * queues the request on the comm object's worker thread, which calls the request's completion
 * exactly once with (request id, response), also when the link is down (-3); the response and the
 * request are freed after the completion returns.
 *
 * Frames (all numbers little-endian)
 * X request (ReqBfr of TFComm_XProto_GetRequestInfo, and each download packet):
 *   'X' 'Q', u8 download, i32 request counter, u8 n + n bytes ID, u8 n + n bytes security code,
 *   u16 item count, items:
 *     1  read:      u8 type, u8 slot, u8 array, u16 reg, u16 nreg
 *     2  write:     u8 type, u8 slot, u8 array, u16 reg, u16 nreg, u32 len, data (len/nreg each)
 *     3  download:  u8 n + n bytes name, u32 offset, u32 total, u32 len, data
 *     11 read file: u8 n + n bytes name, u32 offset
 *     22 delete:    u8 n + n bytes name
 *   A download request is sent to a CPC in packets of at most 1024 data bytes (CmdType 1).
 * X response (what TFComm_XProto_CreateCommResp parses):
 *   'X' 'R', i32 status, u8 download, i32 request counter, u16 item count, items:
 *     1  register:  u8 slot, u8 array, u16 reg, u16 len, data
 *     11 file data: u32 len, data
 * CPC queue file <CpcPath>\tfport.q<port> (appended, one record per request):
 *   ComReqRec (82 bytes), then dnllen bytes of X request. An abort is the record with com_type 254
 *   and dnllen 0.
 * Reply body (a mailbox <ws>.mbx holds it from offset 0; a socket reply after its 18-byte prefix):
 *   'C' 'R', i32 status (0 = delivered; 9 = timeout, other = CPC error), u32 n, n bytes X response.
 * Socket frames on port 700: 18-byte prefix 'T' 'F' 'S' 'K', u32 total length (prefix included),
 *   u8 kind (1 request, 2 abort, 3 reply), 9 bytes work_station_id; then a request is ComReqRec +
 *   X request, an abort is ComReqRec (com_type 254), a reply is the reply body.
 *
 * Test-only calls (TFSim_*): reset the controller, make LConnect_GetInfo report an empty table,
 * set the connect delay, and pass an X request to the controller as a CPC host would.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL32;
typedef int (*Progress)(uint16_t msg, char16_t *text, uint32_t lp);
typedef int (*CommCompletion)(uint16_t wp, void *resp);

enum { COMM_PROGRESS = 4500, CONNECTED = 9999, FAILED = 9998, ABORTED = 9997, LOCALDISCONNECT = 0xFA02 };
enum { XS_OK = 0, XS_BADREQ = -1, XS_NOFILE = -2, XS_NOLINK = -3 };
enum { K_NUM, K_TEXT, K_RAW };
enum { IT_READ = 1, IT_WRITE = 2, IT_DOWNLOAD = 3, IT_READFILE = 11, IT_DELETE = 22 };
#define STRLEN 65
#define DEBUG_STRUCT 73
#define PACKET_DATA 1024
#define PACKET_SIZE 1536

#pragma pack(push, 1)
typedef struct { uint8_t type, app, arry; uint16_t reg, nreg; } XRegister;
typedef struct { void *pData; int32_t nDataLen; BOOL32 bDownLoad; int32_t nReqStatus, nRequestCounter; } AXResponse;
typedef struct { int32_t CmdType; int16_t ReqBfrLen; int32_t ReqId, NumDlndPacks, DlndPackSize; void *ReqBfr; } ReqInfo;
typedef struct {
    int16_t DeviceType; uint8_t cFeatures[4], cXFeatures[4], cRev[2];
    int16_t CalcType, CharFlag, bXFF, nDisplays, xBoardType, TableSize;
    char16_t szFCUID[11], szLocation[65], Board[65], PromNumber[65];
    uint8_t AppTable[255], AppEnum[255];
} LocalConnectInfo;
typedef struct {
    char work_station_id[9], idnum[11], scode[5];
    int16_t comport, rem_dev_type, linktime, baud, time_out, retries;
    char phone_nbr[26];
    int16_t request_code; uint8_t com_type, com_param; char control_byte;
    int16_t num_recs, cmd_type; int32_t frame_check; int16_t dnllen; int32_t lXRetLen;
} ComReqRec;
#pragma pack(pop)
_Static_assert(sizeof(XRegister) == 7, "XRegister");
_Static_assert(sizeof(AXResponse) == 24, "AXResponse");
_Static_assert(sizeof(ReqInfo) == 26, "ReqInfo");
_Static_assert(sizeof(LocalConnectInfo) == 946, "LocalConnectInfo");
_Static_assert(sizeof(ComReqRec) == 82, "ComReqRec");

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;

/* ---------- byte buffers ---------- */
typedef struct { uint8_t *p; uint32_t n, cap; } Buf;
typedef struct { const uint8_t *p; uint32_t n, i; int bad; } Rd;

static void put(Buf *b, const void *d, uint32_t n)
{
    if (b->n + n > b->cap) {
        b->cap = (b->n + n) * 2 + 64;
        b->p = realloc(b->p, b->cap);
    }
    if (n) memcpy(b->p + b->n, d, n);
    b->n += n;
}
static void put8(Buf *b, uint8_t v) { put(b, &v, 1); }
static void put16(Buf *b, uint16_t v) { uint8_t d[2] = { v, v >> 8 }; put(b, d, 2); }
static void put32(Buf *b, uint32_t v) { uint8_t d[4] = { v, v >> 8, v >> 16, v >> 24 }; put(b, d, 4); }
static void putstr(Buf *b, const char *s) { size_t n = strlen(s); if (n > 255) n = 255; put8(b, (uint8_t)n); put(b, s, (uint32_t)n); }
static void set32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static uint32_t get32p(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static const uint8_t *take(Rd *r, uint32_t n)
{
    if (r->bad || r->n - r->i < n) { r->bad = 1; return NULL; }
    r->i += n;
    return r->p + r->i - n;
}
static uint8_t get8(Rd *r) { const uint8_t *p = take(r, 1); return p ? p[0] : 0; }
static uint16_t get16(Rd *r) { const uint8_t *p = take(r, 2); return p ? (uint16_t)(p[0] | p[1] << 8) : 0; }
static uint32_t get32(Rd *r) { const uint8_t *p = take(r, 4); return p ? get32p(p) : 0; }
static void getstr(Rd *r, char *out) { uint8_t n = get8(r); const uint8_t *p = take(r, n); out[0] = 0; if (p) { memcpy(out, p, n); out[n] = 0; } }

/* ---------- text ---------- */
static char *utf8_from16(const char16_t *s)
{
    Buf b = { 0 };
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c < 0x80) put8(&b, c);
        else if (c < 0x800) { put8(&b, 0xC0 | c >> 6); put8(&b, 0x80 | (c & 0x3F)); }
        else { put8(&b, 0xE0 | c >> 12); put8(&b, 0x80 | (c >> 6 & 0x3F)); put8(&b, 0x80 | (c & 0x3F)); }
    }
    put8(&b, 0);
    return (char *)b.p;
}
/* Copies ASCII text into a UTF-16 buffer of room characters, terminator included. */
static void to16(char16_t *dst, int room, const char *s)
{
    int i = 0;
    if (room <= 0) return;
    for (; s && s[i] && i < room - 1; i++) dst[i] = (unsigned char)s[i];
    dst[i] = 0;
}
static void copyz(char *dst, const char *s, size_t room) { size_t n = s ? strlen(s) : 0; if (n >= room) n = room - 1; memcpy(dst, s ? s : "", n); dst[n] = 0; }

/* ---------- the simulated controller ---------- */
typedef struct { uint8_t slot, arry; uint16_t reg; int kind; double num; uint32_t len; uint8_t *bytes; } Reg;
typedef struct { char *name; uint8_t *data; uint32_t len; } SimFile;
static struct {
    int seeded, emptyTable, delayMs, boardType;
    Reg *regs; int nregs, capregs;
    SimFile *files; int nfiles;
    char id[11], location[65];
} g_dev;

static Reg *dev_find(uint8_t slot, uint8_t arry, uint16_t reg)
{
    for (int i = 0; i < g_dev.nregs; i++)
        if (g_dev.regs[i].slot == slot && g_dev.regs[i].arry == arry && g_dev.regs[i].reg == reg) return &g_dev.regs[i];
    return NULL;
}
static Reg *dev_slot(uint8_t slot, uint8_t arry, uint16_t reg)
{
    Reg *r = dev_find(slot, arry, reg);
    if (r) { free(r->bytes); r->bytes = NULL; r->len = 0; return r; }
    if (g_dev.nregs == g_dev.capregs) { g_dev.capregs = g_dev.capregs * 2 + 64; g_dev.regs = realloc(g_dev.regs, g_dev.capregs * sizeof(Reg)); }
    r = &g_dev.regs[g_dev.nregs++];
    memset(r, 0, sizeof *r);
    r->slot = slot; r->arry = arry; r->reg = reg;
    return r;
}
static void dev_setnum(uint8_t s, uint8_t a, uint16_t g, double v) { Reg *r = dev_slot(s, a, g); r->kind = K_NUM; r->num = v; }
static void dev_setbytes(uint8_t s, uint8_t a, uint16_t g, int kind, const uint8_t *d, uint32_t n)
{
    Reg *r = dev_slot(s, a, g);
    r->kind = kind;
    r->len = kind == K_TEXT ? STRLEN : n;
    r->bytes = calloc(r->len + 1, 1);
    memcpy(r->bytes, d, kind == K_TEXT && n > STRLEN - 1 ? STRLEN - 1 : n);
}
static void dev_settext(uint8_t s, uint8_t a, uint16_t g, const char *t) { dev_setbytes(s, a, g, K_TEXT, (const uint8_t *)t, (uint32_t)strlen(t)); }

/* Text of a register: a string as stored, a number in decimal, nothing for a missing register. */
static void dev_text(uint8_t s, uint8_t a, uint16_t g, char *out)
{
    Reg *r = dev_find(s, a, g);
    out[0] = 0;
    if (r && r->kind == K_NUM) {
        if (r->num == (double)(long long)r->num) snprintf(out, STRLEN, "%lld", (long long)r->num);
        else snprintf(out, STRLEN, "%g", r->num);
    } else if (r && r->kind == K_TEXT) copyz(out, (const char *)r->bytes, STRLEN);
}
static double dev_num(uint8_t s, uint8_t a, uint16_t g)
{
    Reg *r = dev_find(s, a, g);
    return r && r->kind == K_NUM ? r->num : 0;
}

static void dev_seed(void)
{
    static const uint8_t apps[] = { 0x01, 0x12, 0xFF };
    static const char *descs[] = { "System", "Operations", "Spare" };
    static const char *revs[] = { "1.0.5", "1.0.2", "" };
    for (int i = 0; i < g_dev.nregs; i++) free(g_dev.regs[i].bytes);
    for (int i = 0; i < g_dev.nfiles; i++) { free(g_dev.files[i].name); free(g_dev.files[i].data); }
    free(g_dev.files);
    g_dev.files = NULL; g_dev.nfiles = 0; g_dev.nregs = 0;
    g_dev.emptyTable = 0; g_dev.delayMs = 200; g_dev.boardType = 3;
    copyz(g_dev.id, "SIM0001", sizeof g_dev.id);
    copyz(g_dev.location, "Simulator", sizeof g_dev.location);
    dev_settext(0, 0, 0, "2102838");
    dev_setnum(0, 1, 0, 2);
    dev_settext(0, 12, 0, revs[0]);
    dev_settext(0, 12, 1, revs[1]);
    dev_setnum(0, 3, 0, sizeof apps);
    for (int k = 0; k < (int)sizeof apps; k++) {
        dev_setnum(0, 3, k + 1, apps[k]);
        dev_settext(0, 4, k + 1, descs[k]);
        dev_settext(0, 5, k + 1, revs[k]);
    }
    dev_setnum(1, 244, 255, 0);
    for (int r = 0; r < 28; r++) dev_setnum(1, 255, r, 0);
    g_dev.seeded = 1;
}
static void dev_ensure(void) { if (!g_dev.seeded) dev_seed(); }

static SimFile *dev_file(const char *name)
{
    for (int i = 0; i < g_dev.nfiles; i++) if (strcmp(g_dev.files[i].name, name) == 0) return &g_dev.files[i];
    return NULL;
}

/* Encodes register r as asked by type into out (room for 65 bytes or the stored length). */
static uint32_t dev_encode(const Reg *r, uint8_t type, Buf *out)
{
    if (r->kind != K_NUM) { put(out, r->bytes, r->len); return r->len; }
    double v = r->num;
    long long iv = v > 9e18 ? (long long)9e18 : v < -9e18 ? (long long)-9e18 : (long long)v;
    switch (type) {
    case 0: { float f = (float)v; uint32_t u; memcpy(&u, &f, 4); put32(out, u); return 4; }
    case 2: put16(out, (uint16_t)iv); return 2;
    case 3: put8(out, (uint8_t)iv); return 1;
    case 4: { char t[STRLEN] = { 0 }; dev_text(r->slot, r->arry, r->reg, t); put(out, t, STRLEN); return STRLEN; }
    default: put32(out, (uint32_t)iv); return 4;
    }
}

static double decode_num(uint8_t type, const uint8_t *d, uint32_t n)
{
    uint8_t b[4] = { 0 };
    memcpy(b, d, n < 4 ? n : 4);
    switch (type) {
    case 0: { float f; memcpy(&f, b, 4); return f; }
    case 1: return (int32_t)get32p(b);
    case 2: return (int16_t)(b[0] | b[1] << 8);
    default: return b[0];
    }
}

/* Runs one X request on the controller and writes the X response into out. */
static void dev_transact(const uint8_t *q, uint32_t qlen, Buf *out)
{
    Rd r = { q, qlen, 0, 0 };
    Buf items = { 0 };
    char name[256], idn[256], sc[256];
    int status = XS_OK, nitems = 0;
    const uint8_t *m = take(&r, 2);
    uint8_t download = get8(&r);
    uint32_t counter = get32(&r);
    getstr(&r, idn);
    getstr(&r, sc);
    uint16_t count = get16(&r);
    if (!m || m[0] != 'X' || m[1] != 'Q') r.bad = 1;
    pthread_mutex_lock(&g_mu);
    dev_ensure();
    for (int k = 0; k < count && !r.bad && status == XS_OK; k++) {
        uint8_t kind = get8(&r);
        if (kind == IT_READ || kind == IT_WRITE) {
            uint8_t type = get8(&r), slot = get8(&r), arry = get8(&r);
            uint16_t reg = get16(&r), nreg = get16(&r);
            if (kind == IT_READ) {
                for (uint32_t g = reg; g < (uint32_t)reg + nreg && g <= 0xFFFF; g++) {
                    static uint8_t zeros[DEBUG_STRUCT];
                    Reg unwritten = { slot, arry, (uint16_t)g, K_RAW, 0, DEBUG_STRUCT, zeros };
                    Reg *x = dev_find(slot, arry, (uint16_t)g);
                    if (!x && type == 6) x = &unwritten;
                    if (!x) continue;
                    Buf v = { 0 };
                    uint32_t n = dev_encode(x, type, &v);
                    put8(&items, IT_READ); put8(&items, slot); put8(&items, arry); put16(&items, (uint16_t)g);
                    put16(&items, (uint16_t)n); put(&items, v.p, n);
                    free(v.p);
                    nitems++;
                }
            } else {
                uint32_t len = get32(&r);
                const uint8_t *d = take(&r, len);
                uint32_t each = nreg ? len / nreg : len;
                if (!d) break;
                if (type > 6) { status = XS_BADREQ; break; }
                for (uint32_t i = 0; i < (nreg ? nreg : 1u) && reg + i <= 0xFFFF; i++) {
                    const uint8_t *v = d + i * each;
                    if (type <= 3) dev_setnum(slot, arry, (uint16_t)(reg + i), decode_num(type, v, each));
                    else if (type == 4) {
                        uint32_t n = 0;
                        while (n < each && v[n]) n++;
                        dev_setbytes(slot, arry, (uint16_t)(reg + i), K_TEXT, v, n);
                    } else dev_setbytes(slot, arry, (uint16_t)(reg + i), K_RAW, v, each);
                }
            }
        } else if (kind == IT_DOWNLOAD) {
            getstr(&r, name);
            uint32_t off = get32(&r), total = get32(&r), len = get32(&r);
            const uint8_t *d = take(&r, len);
            SimFile *f = dev_file(name);
            if (!d) break;
            if (off == 0) {
                if (!f) {
                    g_dev.files = realloc(g_dev.files, (g_dev.nfiles + 1) * sizeof(SimFile));
                    f = &g_dev.files[g_dev.nfiles++];
                    f->name = strdup(name);
                } else free(f->data);
                f->data = calloc(total + 1, 1);
                f->len = total;
            }
            if (!f || off > f->len || len > f->len - off) { status = XS_BADREQ; break; }
            memcpy(f->data + off, d, len);
        } else if (kind == IT_READFILE) {
            getstr(&r, name);
            uint32_t off = get32(&r);
            SimFile *f = dev_file(name);
            if (r.bad) break;
            if (!f) { status = XS_NOFILE; break; }
            uint32_t n = off < f->len ? f->len - off : 0;
            put8(&items, IT_READFILE); put32(&items, n); put(&items, f->data + (f->len - n), n);
            nitems++;
        } else if (kind == IT_DELETE) {
            getstr(&r, name);
            SimFile *f = dev_file(name);
            if (r.bad) break;
            if (!f) { status = XS_NOFILE; break; }
            free(f->name); free(f->data);
            *f = g_dev.files[--g_dev.nfiles];
        } else status = XS_BADREQ;
    }
    pthread_mutex_unlock(&g_mu);
    if (r.bad) status = XS_BADREQ;
    if (status != XS_OK) { items.n = 0; nitems = 0; }
    put8(out, 'X'); put8(out, 'R'); put32(out, (uint32_t)status); put8(out, download); put32(out, counter);
    put16(out, (uint16_t)nitems); put(out, items.p, items.n);
    free(items.p);
}

/* ---------- responses ---------- */
typedef struct { uint8_t slot, arry; uint16_t reg; uint8_t *data; } RItem;
typedef struct { int status, download, counter, nitems; RItem *items; uint8_t *fdata; uint32_t flen; } Resp;

static Resp *resp_parse(const uint8_t *p, int len, int stat)
{
    Resp *s = calloc(1, sizeof *s);
    s->status = stat;
    if (stat != 0) return s;
    Rd r = { p, len > 0 && p ? (uint32_t)len : 0, 0, 0 };
    const uint8_t *m = take(&r, 2);
    s->status = (int32_t)get32(&r);
    s->download = get8(&r);
    s->counter = (int32_t)get32(&r);
    uint16_t count = get16(&r);
    if (!m || m[0] != 'X' || m[1] != 'R') r.bad = 1;
    s->items = calloc(count ? count : 1, sizeof(RItem));
    for (int k = 0; k < count && !r.bad; k++) {
        uint8_t kind = get8(&r);
        if (kind == IT_READ) {
            RItem *it = &s->items[s->nitems];
            it->slot = get8(&r); it->arry = get8(&r); it->reg = get16(&r);
            uint16_t n = get16(&r);
            const uint8_t *d = take(&r, n);
            if (!d) break;
            it->data = calloc(n > STRLEN ? n : STRLEN, 1);
            memcpy(it->data, d, n);
            s->nitems++;
        } else if (kind == IT_READFILE) {
            uint32_t n = get32(&r);
            const uint8_t *d = take(&r, n);
            if (!d) break;
            free(s->fdata);
            s->fdata = malloc(n + 1);
            memcpy(s->fdata, d, n);
            s->flen = n;
        } else r.bad = 1;
    }
    if (r.bad) s->status = XS_BADREQ;
    return s;
}
static void resp_free(Resp *s)
{
    if (!s) return;
    for (int i = 0; i < s->nitems; i++) free(s->items[i].data);
    free(s->items); free(s->fdata); free(s);
}

/* ---------- requests ---------- */
typedef struct {
    int id, counter, download;
    CommCompletion cb;
    char idnum[32], scode[32];
    Buf items; uint16_t nitems;
    char *dlname; uint8_t *dldata; uint32_t dllen; int hasdl;
    Buf frame;
} Req;
static int g_reqid;

/* Builds the X request: whole (packet < 0) or download packet number packet. */
static void req_frame(Req *q, Buf *b, int packet)
{
    b->n = 0;
    put8(b, 'X'); put8(b, 'Q'); put8(b, (uint8_t)q->download); put32(b, (uint32_t)q->counter);
    putstr(b, q->idnum); putstr(b, q->scode);
    if (packet < 0) {
        put16(b, (uint16_t)(q->nitems + q->hasdl));
        put(b, q->items.p, q->items.n);
    } else put16(b, 1);
    if (q->hasdl) {
        uint32_t off = packet < 0 ? 0 : (uint32_t)packet * PACKET_DATA;
        uint32_t n = packet < 0 ? q->dllen : (q->dllen - off < PACKET_DATA ? q->dllen - off : PACKET_DATA);
        put8(b, IT_DOWNLOAD); putstr(b, q->dlname); put32(b, off); put32(b, q->dllen); put32(b, n);
        put(b, q->dldata + off, n);
    }
}
static int req_packets(Req *q) { return q->hasdl ? (q->dllen + PACKET_DATA - 1) / PACKET_DATA + (q->dllen == 0) : 0; }
static void req_free(Req *q)
{
    if (!q) return;
    free(q->items.p); free(q->dlname); free(q->dldata); free(q->frame.p); free(q);
}

EXPORT void *TFComm_XProto_RequestCreate(void *pParent, CommCompletion pfn, int32_t nRequestCounter, BOOL32 bUseNewResponse,
                                         uint32_t nUserData, BOOL32 bDownload, BOOL32 RemoteCCU, int32_t ProtocolSwitchToCmd)
{
    Req *q = calloc(1, sizeof *q);
    (void)pParent; (void)bUseNewResponse; (void)nUserData; (void)RemoteCCU; (void)ProtocolSwitchToCmd;
    q->cb = pfn;
    q->counter = nRequestCounter;
    q->download = bDownload != 0;
    pthread_mutex_lock(&g_mu);
    q->id = ++g_reqid;
    pthread_mutex_unlock(&g_mu);
    return q;
}
static void add_range(Req *q, XRegister x, int kind)
{
    put8(&q->items, (uint8_t)kind); put8(&q->items, x.type); put8(&q->items, x.app); put8(&q->items, x.arry);
    put16(&q->items, x.reg); put16(&q->items, x.nreg);
    q->nitems++;
}
/* Starts the request's item list with this range. */
EXPORT void TFComm_XProto_RequestRegisterRange(void *pReq, XRegister xreg)
{
    Req *q = pReq;
    if (!q) return;
    q->items.n = 0; q->nitems = 0;
    add_range(q, xreg, IT_READ);
}
EXPORT void TFComm_XProto_AddRegisterRange(void *pReq, XRegister xreg) { if (pReq) add_range(pReq, xreg, IT_READ); }
EXPORT void TFComm_XProto_AddRegisterDownload(void *pReq, XRegister xreg, const uint8_t *data, int32_t datalen)
{
    Req *q = pReq;
    if (!q) return;
    if (datalen < 0 || !data) datalen = 0;
    add_range(q, xreg, IT_WRITE);
    put32(&q->items, (uint32_t)datalen); put(&q->items, data, (uint32_t)datalen);
}
EXPORT void TFComm_XProto_FinalizeXRequest(void *pReq, const char *ID, const char *SecCode)
{
    Req *q = pReq;
    if (!q) return;
    copyz(q->idnum, ID, sizeof q->idnum);
    copyz(q->scode, SecCode, sizeof q->scode);
}
/* The file bytes come from Data; SourceFile, a PC file that nobody passes, is not read. */
EXPORT void TFComm_XProto_DownloadFile(void *pReq, const char16_t *SourceFile, const char16_t *Destination, const uint8_t *Data, int32_t size)
{
    Req *q = pReq;
    (void)SourceFile;
    if (!q) return;
    if (size < 0 || !Data) size = 0;
    free(q->dlname); free(q->dldata);
    q->dlname = utf8_from16(Destination);
    q->dldata = malloc((size_t)size + 1);
    if (size) memcpy(q->dldata, Data, (size_t)size);
    q->dllen = (uint32_t)size;
    q->hasdl = 1;
}
EXPORT void TFComm_XProto_AddRequestFile(void *pReq, uint8_t oper, const char16_t *Destination, uint32_t offset)
{
    Req *q = pReq;
    if (!q) return;
    char *name = utf8_from16(Destination);
    put8(&q->items, oper); putstr(&q->items, name);
    if (oper == IT_READFILE) put32(&q->items, offset);
    q->nitems++;
    free(name);
}
/* ReqBfr stays valid until the next call for this request or until it is completed. */
EXPORT int32_t TFComm_XProto_GetRequestInfo(void *req, ReqInfo *info)
{
    Req *q = req;
    memset(info, 0, sizeof *info);
    if (!q) return 0;
    req_frame(q, &q->frame, q->hasdl ? 0 : -1);
    info->CmdType = q->hasdl ? 1 : 0;
    info->ReqBfrLen = (int16_t)(q->frame.n > 32767 ? 32767 : q->frame.n);
    info->ReqId = q->id;
    info->NumDlndPacks = req_packets(q);
    info->DlndPackSize = q->hasdl ? PACKET_SIZE : 0;
    info->ReqBfr = q->frame.p;
    return info->ReqBfrLen;
}
/* Writes download packet PacketNum (at most DlndPackSize bytes) into bfr; returns its length. */
EXPORT int32_t TFComm_XProto_GetDndlPacketBuffer(void *req, int32_t PacketNum, uint8_t *bfr)
{
    Req *q = req;
    Buf b = { 0 };
    if (!q || !bfr || PacketNum < 0 || PacketNum >= req_packets(q)) return 0;
    req_frame(q, &b, PacketNum);
    memcpy(bfr, b.p, b.n);
    free(b.p);
    return (int32_t)b.n;
}

EXPORT int32_t TFComm_XProto_ResponseStatus(void *pResp, AXResponse *Data)
{
    Resp *s = pResp;
    memset(Data, 0, sizeof *Data);
    if (!s) return XS_BADREQ;
    Data->pData = s->fdata;
    Data->nDataLen = (int32_t)s->flen;
    Data->bDownLoad = s->download;
    Data->nReqStatus = s->status;
    Data->nRequestCounter = s->counter;
    return s->status;
}
EXPORT void *TFComm_XProto_GetRegister(void *pResp, XRegister xreg)
{
    Resp *s = pResp;
    for (int i = 0; s && i < s->nitems; i++)
        if (s->items[i].slot == xreg.app && s->items[i].arry == xreg.arry && s->items[i].reg == xreg.reg) return s->items[i].data;
    return NULL;
}

/* ---------- comm objects and their request queue ---------- */
typedef struct QNode { Req *req; struct QNode *next; } QNode;
typedef struct Comm {
    int type, port, connected, stop, running, selfdelete;
    char addr[64];
    pthread_t th;
    pthread_cond_t cv;
    QNode *head, *tail;
    struct Comm *next;
} Comm;
typedef struct Conn {
    Comm *comm;
    Progress cb;
    int state, abortreq, discreq, deleted, running, joinable, freeonexit, table;
    struct timespec deadline;
    pthread_t th;
    pthread_cond_t cv;
    struct Conn *next;
} Conn;
enum { ST_CONNECTING, ST_CONNECTED, ST_ENDED };
static Comm *g_comms;
static Conn *g_conns;

static int comm_live(Comm *c) { for (Comm *x = g_comms; x; x = x->next) if (x == c) return 1; return 0; }
static int conn_live(Conn *c) { for (Conn *x = g_conns; x; x = x->next) if (x == c) return 1; return 0; }

/* Runs a request (or answers -3 when the link is down), calls its completion once, frees both. */
static void run_request(Req *q, int linked)
{
    Buf f = { 0 }, out = { 0 };
    req_frame(q, &f, -1);
    if (linked) dev_transact(f.p, f.n, &out);
    else { put8(&out, 'X'); put8(&out, 'R'); put32(&out, (uint32_t)XS_NOLINK); put8(&out, (uint8_t)q->download); put32(&out, (uint32_t)q->counter); put16(&out, 0); }
    Resp *s = resp_parse(out.p, (int)out.n, 0);
    if (q->cb) q->cb((uint16_t)q->id, s);
    resp_free(s);
    free(f.p); free(out.p);
    req_free(q);
}

static void *comm_worker(void *arg)
{
    Comm *c = arg;
    pthread_mutex_lock(&g_mu);
    for (;;) {
        while (!c->head && !c->stop) pthread_cond_wait(&c->cv, &g_mu);
        if (!c->head) break;
        QNode *n = c->head;
        c->head = n->next;
        if (!c->head) c->tail = NULL;
        int linked = c->connected && !c->stop;
        pthread_mutex_unlock(&g_mu);
        run_request(n->req, linked);
        free(n);
        pthread_mutex_lock(&g_mu);
    }
    int self = c->selfdelete;
    pthread_mutex_unlock(&g_mu);
    if (self) { pthread_cond_destroy(&c->cv); free(c); }
    return NULL;
}

EXPORT void *TFComm_Create(int32_t PortType, int32_t PortNum, int32_t InitialProtocol, const char *Parms)
{
    Comm *c = calloc(1, sizeof *c);
    (void)InitialProtocol;
    c->type = PortType; c->port = PortNum;
    copyz(c->addr, Parms, sizeof c->addr);
    pthread_cond_init(&c->cv, NULL);
    pthread_mutex_lock(&g_mu);
    c->next = g_comms; g_comms = c;
    pthread_mutex_unlock(&g_mu);
    return c;
}

/* Requests still queued are completed with -3. Called from a completion, it lets the worker end. */
EXPORT void *TFComm_Delete(void *hndl)
{
    Comm *c = hndl;
    pthread_mutex_lock(&g_mu);
    if (!c || !comm_live(c)) { pthread_mutex_unlock(&g_mu); return NULL; }
    for (Comm **p = &g_comms; *p; p = &(*p)->next) if (*p == c) { *p = c->next; break; }
    for (Conn *x = g_conns; x; x = x->next)
        if (x->comm == c) {
            x->comm = NULL;
            if (x->state == ST_CONNECTED) { x->state = ST_ENDED; pthread_cond_signal(&x->cv); }
        }
    c->stop = 1;
    pthread_cond_signal(&c->cv);
    if (c->running && pthread_equal(c->th, pthread_self())) {
        c->selfdelete = 1;
        pthread_detach(c->th);
        pthread_mutex_unlock(&g_mu);
        return NULL;
    }
    int running = c->running;
    pthread_mutex_unlock(&g_mu);
    if (running) pthread_join(c->th, NULL);
    pthread_cond_destroy(&c->cv);
    free(c);
    return NULL;
}

EXPORT void TFComm_AddToQue(void *pComm, void *pReq)
{
    Comm *c = pComm;
    Req *q = pReq;
    if (!q) return;
    pthread_mutex_lock(&g_mu);
    if (!c || !comm_live(c)) {
        pthread_mutex_unlock(&g_mu);
        run_request(q, 0);
        return;
    }
    QNode *n = calloc(1, sizeof *n);
    n->req = q;
    if (c->tail) c->tail->next = n; else c->head = n;
    c->tail = n;
    if (!c->running) {
        c->running = 1;
        pthread_create(&c->th, NULL, comm_worker, c);
    }
    pthread_cond_signal(&c->cv);
    pthread_mutex_unlock(&g_mu);
}

/* ---------- local connection ---------- */
static int reachable(Comm *c)
{
    return c && c->type == 1 && c->port == 9999 && (strcasecmp(c->addr, "LOCALHOST") == 0 || strcmp(c->addr, "127.0.0.1") == 0);
}
static void report(Conn *c, uint16_t msg, const char *text, uint32_t lp)
{
    char16_t buf[128];
    to16(buf, 128, text);
    if (c->cb) c->cb(msg, buf, lp);
}

static void *conn_worker(void *arg)
{
    Conn *c = arg;
    pthread_mutex_lock(&g_mu);
    for (;;) {
        uint16_t msg = 0;
        const char *text = NULL;
        if (c->deleted) break;
        if (c->discreq || c->abortreq) {
            int disc = c->discreq;
            if (c->comm && c->state == ST_CONNECTED) c->comm->connected = 0;
            if (disc || c->state != ST_ENDED) { msg = disc ? LOCALDISCONNECT : ABORTED; text = disc ? "Disconnected" : "Aborted"; }
            c->discreq = c->abortreq = 0;
            c->state = ST_ENDED;
        } else if (c->state == ST_CONNECTING) {
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            if (now.tv_sec < c->deadline.tv_sec || (now.tv_sec == c->deadline.tv_sec && now.tv_nsec < c->deadline.tv_nsec)) {
                pthread_cond_timedwait(&c->cv, &g_mu, &c->deadline);
                continue;
            }
            if (reachable(c->comm)) {
                c->state = ST_CONNECTED;
                c->comm->connected = 1;
                pthread_mutex_unlock(&g_mu);
                report(c, COMM_PROGRESS, "Device found", 50);
                pthread_mutex_lock(&g_mu);
                if (c->deleted || c->state != ST_CONNECTED) continue;
                msg = CONNECTED; text = "Connected";
            } else { c->state = ST_ENDED; msg = FAILED; text = "No response from device"; }
        } else if (c->state == ST_CONNECTED) {
            pthread_cond_wait(&c->cv, &g_mu);
            continue;
        } else break;
        if (msg) {
            pthread_mutex_unlock(&g_mu);
            report(c, msg, text, msg == CONNECTED ? 100 : 0);
            pthread_mutex_lock(&g_mu);
        }
    }
    c->running = 0;
    int self = c->freeonexit;
    pthread_mutex_unlock(&g_mu);
    if (self) { pthread_cond_destroy(&c->cv); free(c); }
    return NULL;
}
/* Called with g_mu held: starts the worker again when it has ended. */
static void conn_wake(Conn *c)
{
    if (!c->running) {
        if (c->joinable) pthread_join(c->th, NULL);
        c->running = c->joinable = 1;
        pthread_create(&c->th, NULL, conn_worker, c);
    }
    pthread_cond_signal(&c->cv);
}

EXPORT void *LConnect_Connect(void *pTFComm, const char *SecCode, int32_t InitBaud, int32_t MaxBaud, void *CallingWnd, Progress prog, BOOL32 bQuick)
{
    Conn *c = calloc(1, sizeof *c);
    (void)SecCode; (void)InitBaud; (void)MaxBaud; (void)CallingWnd; (void)bQuick;
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&c->cv, &a);
    pthread_condattr_destroy(&a);
    c->cb = prog;
    c->state = ST_CONNECTING;
    pthread_mutex_lock(&g_mu);
    dev_ensure();
    c->comm = comm_live(pTFComm) ? pTFComm : NULL;
    clock_gettime(CLOCK_MONOTONIC, &c->deadline);
    c->deadline.tv_sec += g_dev.delayMs / 1000;
    c->deadline.tv_nsec += (long)(g_dev.delayMs % 1000) * 1000000L;
    if (c->deadline.tv_nsec >= 1000000000L) { c->deadline.tv_sec++; c->deadline.tv_nsec -= 1000000000L; }
    c->next = g_conns; g_conns = c;
    conn_wake(c);
    pthread_mutex_unlock(&g_mu);
    return c;
}
EXPORT void *LConnect_Disconnect(void *h)
{
    Conn *c = h;
    pthread_mutex_lock(&g_mu);
    if (c && conn_live(c)) { c->discreq = 1; conn_wake(c); }
    pthread_mutex_unlock(&g_mu);
    return NULL;
}
EXPORT void *LConnect_Abort(void *h)
{
    Conn *c = h;
    pthread_mutex_lock(&g_mu);
    if (c && conn_live(c) && c->state != ST_ENDED) { c->abortreq = 1; conn_wake(c); }
    pthread_mutex_unlock(&g_mu);
    return NULL;
}
EXPORT void Delete_LConnectObj(void *h)
{
    Conn *c = h;
    pthread_mutex_lock(&g_mu);
    if (!c || !conn_live(c)) { pthread_mutex_unlock(&g_mu); return; }
    for (Conn **p = &g_conns; *p; p = &(*p)->next) if (*p == c) { *p = c->next; break; }
    if (c->comm && c->state == ST_CONNECTED) c->comm->connected = 0;
    c->deleted = 1;
    pthread_cond_signal(&c->cv);
    if (c->running && pthread_equal(c->th, pthread_self())) {
        c->freeonexit = 1;
        pthread_detach(c->th);
        pthread_mutex_unlock(&g_mu);
        return;
    }
    int joinable = c->joinable;
    pthread_mutex_unlock(&g_mu);
    if (joinable) pthread_join(c->th, NULL);
    pthread_cond_destroy(&c->cv);
    free(c);
}

/* Fills the info from the controller once connected; TableSize is 0 when a test asks for that. */
EXPORT void *LConnect_GetInfo(void *h, LocalConnectInfo *info)
{
    Conn *c = h;
    char t[STRLEN];
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&g_mu);
    if (c && conn_live(c) && c->state == ST_CONNECTED) {
        int n = (int)dev_num(0, 3, 0);
        n = n < 0 ? 0 : n > 255 ? 255 : n;
        to16(info->szFCUID, 11, g_dev.id);
        to16(info->szLocation, 65, g_dev.location);
        dev_text(0, 0, 0, t);
        to16(info->PromNumber, 65, t);
        info->xBoardType = (int16_t)g_dev.boardType;
        if (g_dev.emptyTable) n = 0;
        info->TableSize = (int16_t)n;
        for (int k = 0; k < n; k++) info->AppTable[k] = (uint8_t)dev_num(0, 3, k + 1);
        c->table = n;
    }
    pthread_mutex_unlock(&g_mu);
    return h;
}
/* Comma-separated descriptions (Apps) and revisions (Revs) of the table reported by GetInfo, each
 * within 65 characters per table entry, the room the caller gives. */
static void join_array(int n, uint8_t arry, char16_t *dst)
{
    Buf b = { 0 };
    char t[STRLEN];
    for (int k = 0; k < n; k++) {
        dev_text(0, arry, k + 1, t);
        if (k) put8(&b, ',');
        put(&b, t, (uint32_t)strlen(t));
    }
    put8(&b, 0);
    to16(dst, 65 * n, (const char *)b.p);
    free(b.p);
}
EXPORT void LConnect_GetExtendedInfo(void *h, char16_t *Apps, char16_t *Revs)
{
    Conn *c = h;
    pthread_mutex_lock(&g_mu);
    if (c && conn_live(c) && c->table > 0) {
        if (Apps) join_array(c->table, 4, Apps);
        if (Revs) join_array(c->table, 5, Revs);
    }
    pthread_mutex_unlock(&g_mu);
}

/* ---------- CPC queue files, mailboxes and port-700 socket frames ---------- */
static int append_file(const char *path, const void *a, size_t na, const void *b, size_t nb)
{
    FILE *f = fopen(path, "ab");
    if (!f) return -1;
    int ok = fwrite(a, 1, na, f) == na && (nb == 0 || fwrite(b, 1, nb, f) == nb);
    return fclose(f) == 0 && ok ? 0 : -1;
}
EXPORT int32_t WriteCpcQueueFile(const char16_t *file, ComReqRec *req, const uint8_t *bfr)
{
    char *path = utf8_from16(file);
    size_t n = req->dnllen > 0 && bfr ? (size_t)req->dnllen : 0;
    int rc = append_file(path, req, sizeof *req, bfr, n);
    free(path);
    return rc;
}
EXPORT int32_t WriteCpcAbort(const char16_t *path, ComReqRec *req)
{
    char *dir = utf8_from16(path), q[4096];
    ComReqRec a = *req;
    a.com_type = 254;
    a.dnllen = 0;
    snprintf(q, sizeof q, "%s\\tfport.q%d", dir, req->comport);
    free(dir);
    return append_file(q, &a, sizeof a, NULL, 0);
}
EXPORT BOOL32 ReadMbx(const char16_t *filename, uint8_t *pBfr, int16_t bfrlen, int16_t *rsplen)
{
    char *path = utf8_from16(filename);
    FILE *f = fopen(path, "rb");
    free(path);
    *rsplen = 0;
    if (!f) return 0;
    size_t n = fread(pBfr, 1, bfrlen > 0 ? (size_t)bfrlen : 0, f);
    int more = fgetc(f) != EOF;
    fclose(f);
    if (more) return 0;
    *rsplen = (int16_t)n;
    return 1;
}
static int body_ok(const uint8_t *b, int len, int off) { return b && off >= 0 && len - off >= 10 && b[off] == 'C' && b[off + 1] == 'R'; }
/* Copies the 10-byte reply header into resp (100 bytes) and returns the reply status; -1 if none. */
EXPORT int32_t ParseResponse(const uint8_t *commbfr, int32_t commlen, int32_t offset, uint8_t *resp)
{
    if (!body_ok(commbfr, commlen, offset)) return -1;
    if (resp) memcpy(resp, commbfr + offset, 10);
    return (int32_t)get32p(commbfr + offset + 2);
}
/* Copies the reply's X response into data and returns its length (0 if none). */
EXPORT int32_t ParseData(const uint8_t *commbfr, int32_t commlen, int32_t offset, uint8_t *data)
{
    if (!body_ok(commbfr, commlen, offset)) return 0;
    uint32_t n = get32p(commbfr + offset + 6), room = (uint32_t)(commlen - offset - 10);
    if (n > room) n = room;
    if (data) memcpy(data, commbfr + offset + 10, n);
    return (int32_t)n;
}
static void prefix(uint8_t *b, uint32_t total, uint8_t kind, const ComReqRec *req)
{
    memcpy(b, "TFSK", 4);
    set32(b + 4, total);
    b[8] = kind;
    memcpy(b + 9, req->work_station_id, 9);
}
/* bfr has room for 5000 bytes; returns the frame length, or -1 when the request does not fit. */
EXPORT int32_t BuildSocketReq(ComReqRec *req, const uint8_t *reqbfr, uint8_t *bfr)
{
    uint32_t n = req->dnllen > 0 && reqbfr ? (uint32_t)req->dnllen : 0, total = 18 + sizeof *req + n;
    if (total > 5000) return -1;
    prefix(bfr, total, 1, req);
    memcpy(bfr + 18, req, sizeof *req);
    if (n) memcpy(bfr + 18 + sizeof *req, reqbfr, n);
    return (int32_t)total;
}
EXPORT int32_t BuildSocketAbort(ComReqRec *req, uint8_t *bfr)
{
    ComReqRec a = *req;
    a.com_type = 254;
    a.dnllen = 0;
    prefix(bfr, 18 + sizeof a, 2, req);
    memcpy(bfr + 18, &a, sizeof a);
    return 18 + (int32_t)sizeof a;
}
/* Total length of a socket frame from its prefix; a buffer without one is never complete. */
EXPORT int32_t GetMessageLength(const uint8_t *pBfr)
{
    if (!pBfr || memcmp(pBfr, "TFSK", 4) != 0) return 0x7FFFFFFF;
    uint32_t n = get32p(pBfr + 4);
    return n > 0x7FFFFFFF ? 0x7FFFFFFF : (int32_t)n;
}
EXPORT void *TFComm_XProto_CreateCommResp(const uint8_t *pBfr, int32_t length, int32_t stat) { return resp_parse(pBfr, length, stat); }
EXPORT void TFComm_XProto_DeleteCommResp(void *comrsp) { resp_free(comrsp); }

/* ---------- test-only calls ---------- */
EXPORT void TFSim_Reset(void) { pthread_mutex_lock(&g_mu); dev_seed(); pthread_mutex_unlock(&g_mu); }
EXPORT void TFSim_ReportEmptyTable(BOOL32 bEmpty) { pthread_mutex_lock(&g_mu); dev_ensure(); g_dev.emptyTable = bEmpty != 0; pthread_mutex_unlock(&g_mu); }
EXPORT void TFSim_SetConnectDelay(int32_t ms) { pthread_mutex_lock(&g_mu); dev_ensure(); g_dev.delayMs = ms < 0 ? 0 : ms; pthread_mutex_unlock(&g_mu); }
/* The CPC host's link: runs an X request on the controller; returns the response length or -1. */
EXPORT int32_t TFSim_Transact(const uint8_t *req, int32_t reqlen, uint8_t *resp, int32_t respmax)
{
    Buf out = { 0 };
    dev_transact(req, reqlen > 0 ? (uint32_t)reqlen : 0, &out);
    int32_t n = out.n <= (uint32_t)respmax ? (int32_t)out.n : -1;
    if (n > 0) memcpy(resp, out.p, out.n);
    free(out.p);
    return n;
}
