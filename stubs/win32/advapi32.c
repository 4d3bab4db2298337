/*
 * advapi32.c - stand-in for Windows' advapi32.dll, so that the project can run under Mono on
 * Linux (built as libadvapi32.so; Mono finds it for DllImport("advapi32.dll")).
 *
 * Implements
 *  - the registry: RegOpenKeyExW, RegCreateKeyExW, RegQueryValueExW, RegSetValueExW,
 *    RegDeleteValueW, RegCloseKey, RegEnumValueW, RegEnumKeyExW, RegDeleteKeyW, with the roots
 *    HKEY_LOCAL_MACHINE and HKEY_USERS and the KEY_WOW64_32KEY redirection of
 *    HKLM\SOFTWARE\X... to HKLM\SOFTWARE\Wow6432Node\X...;
 *  - file DACLs: GetNamedSecurityInfoW, SetNamedSecurityInfoW, SetEntriesInAclW,
 *    GetExplicitEntriesFromAclA, ConvertStringSidToSidW, ConvertSidToStringSidW
 *    (binary SIDs and ACLs in Windows' layout).
 *
 * Keys, values and DACLs live in one UTF-8 text file shared by all processes, named by
 * $PRISATIX_REGISTRY (default /tmp/prisatix-registry.txt). Every call opens it, locks it with
 * flock(LOCK_EX), parses it, and rewrites it if something changed:
 *
 *   [HKEY_LOCAL_MACHINE\SOFTWARE\prisaTix]   one line per key, parents before children
 *   @=sz:"default value"                      "name"=sz: / expand_sz: / multi_sz:"escaped text"
 *   "n"=dword:7   "q"=qword:7                  unsigned decimal
 *   "e"=none:     "b"=hex(3):01,ff             REG_NONE / any type N (decimal) as hex bytes
 *   [DACL /path/of/file]                      one line per ACE:
 *   "S-1-1-0"=allow:2031103,3                 allow|deny:mask,inheritance flags (decimal)
 *
 * String escapes: \\ \" \0 \n \r \t \uXXXX. Strings omit the final NUL character of the data.
 * Everything handed out (SIDs, ACLs, descriptors, entry lists, strings) is malloc'ed and is freed
 * by LocalFree from libkernel32.so (or by Mono with free()).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

enum { E_NOTFOUND = 2, E_DENIED = 5, E_HANDLE = 6, E_PARAM = 87, E_MORE = 234, E_NOMORE = 259,
       E_DELETED = 1018 };

typedef struct { char *name; uint32_t type, len; uint8_t *data; } Val;
typedef struct { char *path; Val *v; int nv, cv; } Key;
typedef struct { uint8_t type, flags; uint32_t mask; uint8_t sid[68]; } Ace;
typedef struct { char *path; Ace *a; int n, c; } Dacl;
typedef struct { void *pMultipleTrustee; int MultipleTrusteeOperation, TrusteeForm, TrusteeType;
                 void *ptstrName; } TRUSTEE_W;
typedef struct { uint32_t grfAccessPermissions; int grfAccessMode; uint32_t grfInheritance;
                 TRUSTEE_W Trustee; } EXPLICIT_ACCESS_W;

/* the store as parsed during one call; the mutex serialises threads, flock processes */
static struct { Key *k; int nk, ck; Dacl *d; int nd, cd; char *pre; int fd, dirty; } S;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static char **H;    /* open handles: H[i] is the key's full path, handle value 0x1000 + i */
static int nh;

static void *grow(void *p, int *cap, int n, size_t sz)
{
    if (n < *cap) return p;
    *cap = *cap ? 2 * *cap : 8;
    return realloc(p, (size_t)*cap * sz);
}

/* ---- strings: ASCII case folding, UTF-8 <-> UTF-16, escaping ---- */

static int lc(int c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

static int ncmpf(const char *a, const char *b, size_t n)
{
    for (; n; n--, a++, b++) {
        int d = lc((unsigned char)*a) - lc((unsigned char)*b);
        if (d || !*a) return d;
    }
    return 0;
}
#define cmpf(a, b) ncmpf(a, b, (size_t)-1)

static char *put8(char *q, uint32_t c)
{
    if (c < 0x80) { *q++ = (char)c; return q; }
    if (c < 0x800) *q++ = (char)(0xC0 | c >> 6);
    else {
        if (c < 0x10000) *q++ = (char)(0xE0 | c >> 12);
        else { *q++ = (char)(0xF0 | c >> 18); *q++ = (char)(0x80 | (c >> 12 & 63)); }
        *q++ = (char)(0x80 | (c >> 6 & 63));
    }
    *q++ = (char)(0x80 | (c & 63));
    return q;
}

static uint32_t u16(const void *s, size_t i) { uint16_t u; memcpy(&u, (const char *)s + 2 * i, 2); return u; }

/* n UTF-16 units -> NUL-terminated UTF-8; a lone surrogate is kept (3 bytes) and sets *bad */
static char *u16to8(const void *s, size_t n, size_t *on, int *bad)
{
    char *o = malloc(3 * n + 1), *q = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = u16(s, i);
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && u16(s, i + 1) >= 0xDC00 && u16(s, i + 1) < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (u16(s, ++i) - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000 && bad)
            *bad = 1;
        q = put8(q, c);
    }
    *q = 0;
    if (on) *on = (size_t)(q - o);
    return o;
}

static char *w2u(const uint16_t *s)
{
    size_t n = 0;
    if (!s) return strdup("");
    while (s[n]) n++;
    return u16to8(s, n, NULL, NULL);
}

/* n bytes of UTF-8 -> NUL-terminated UTF-16 (*on units without the NUL) */
static uint16_t *u8to16(const char *s, size_t n, size_t *on)
{
    const unsigned char *p = (const unsigned char *)s, *e = p + n;
    uint16_t *o = malloc(2 * n + 2), *q = o;
    while (p < e) {
        uint32_t c = *p++;
        int k = 0;
        if (c >= 0xF8 || (c >= 0x80 && c < 0xC0)) c = 0xFFFD;
        else if (c >= 0xF0) k = 3, c &= 7;
        else if (c >= 0xE0) k = 2, c &= 15;
        else if (c >= 0xC0) k = 1, c &= 31;
        for (; k && p < e && (*p & 0xC0) == 0x80; k--) c = c << 6 | (*p++ & 63);
        if (k || c > 0x10FFFF) c = 0xFFFD;
        if (c >= 0x10000) { c -= 0x10000; *q++ = (uint16_t)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
        *q++ = (uint16_t)c;
    }
    *q = 0;
    if (on) *on = (size_t)(q - o);
    return o;
}

/* copies UTF-8 s into the caller's buffer of *cch characters; E_MORE if it doesn't fit */
static int put_name(const char *s, uint16_t *buf, uint32_t *cch)
{
    size_t n;
    uint16_t *w = u8to16(s, strlen(s), &n);
    int rc = *cch < n + 1 ? E_MORE : 0;
    if (!rc) { memcpy(buf, w, 2 * (n + 1)); *cch = (uint32_t)n; }
    free(w);
    return rc;
}

static void put_q(FILE *f, const char *s, size_t n)
{
    fputc('"', f);
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)s[i];
        const char *e = c == '\\' ? "\\\\" : c == '"' ? "\\\"" : c == 0 ? "\\0" : c == '\n' ? "\\n"
                      : c == '\r' ? "\\r" : c == '\t' ? "\\t" : NULL;
        if (e) fputs(e, f);
        else if (c < 0x20 || c == 0x7F) fprintf(f, "\\u%04X", c);
        else fputc(c, f);
    }
    fputc('"', f);
}

static int xd(int c) { return isdigit(c) ? c - '0' : isxdigit(c) ? lc(c) - 'a' + 10 : -1; }

static long hex4(const char *p)
{
    long v = 0;
    for (int i = 0, d; i < 4; i++) {
        if ((d = xd((unsigned char)p[i])) < 0) return -1;
        v = v * 16 + d;
    }
    return v;
}

/* parses "escaped text" at *pp into malloc'ed UTF-8 (*on bytes); NULL if malformed */
static char *unq(const char **pp, size_t *on)
{
    const char *p = *pp;
    char *o, *q;
    if (*p++ != '"') return NULL;
    o = q = malloc(strlen(p) + 1);
    for (; *p && *p != '"'; p++) {
        if (*p != '\\') { *q++ = *p; continue; }
        switch (*++p) {
        case '0': *q++ = 0; break;
        case 'n': *q++ = '\n'; break;
        case 'r': *q++ = '\r'; break;
        case 't': *q++ = '\t'; break;
        case 'u': {
            long c = hex4(p + 1), d;
            if (c < 0) goto bad;
            p += 4;
            if (c >= 0xD800 && c < 0xDC00 && p[1] == '\\' && p[2] == 'u' && (d = hex4(p + 3)) >= 0xDC00 && d < 0xE000) {
                c = 0x10000 + ((c - 0xD800) << 10) + (d - 0xDC00);
                p += 6;
            }
            q = put8(q, (uint32_t)c);
            break;
        }
        case 0: goto bad;
        default: *q++ = *p;     /* \\ and \" */
        }
    }
    if (*p != '"') goto bad;
    *q = 0;
    *pp = p + 1;
    if (on) *on = (size_t)(q - o);
    return o;
bad:
    free(o);
    return NULL;
}

/* ---- SIDs and ACLs in Windows' binary layout ---- */

static int sid_len(const uint8_t *s) { return s && s[0] == 1 && s[1] <= 15 ? 8 + 4 * s[1] : 0; }

static int same_sid(const uint8_t *a, const uint8_t *b)
{
    int l = sid_len(a);
    return l && l == sid_len(b) && !memcmp(a, b, (size_t)l);
}

static int sid_parse(const char *p, uint8_t *o)
{
    char *e;
    unsigned long long a, v;
    int n = 0;
    if (lc(*p) != 's' || strncmp(p + 1, "-1-", 3) || !isdigit((unsigned char)p[4])) return 0;
    a = strtoull(p + 4, &e, p[4] == '0' && lc(p[5]) == 'x' ? 16 : 10);
    if (a >> 48) return 0;
    o[0] = 1;
    for (int i = 0; i < 6; i++) o[2 + i] = (uint8_t)(a >> (40 - 8 * i));
    while (*e == '-' && n < 15) {
        if (!isdigit((unsigned char)e[1]) || (v = strtoull(e + 1, &e, 10)) >> 32) return 0;
        for (int i = 0; i < 4; i++) o[8 + 4 * n + i] = (uint8_t)(v >> 8 * i);
        n++;
    }
    if (*e) return 0;
    o[1] = (uint8_t)n;
    return 8 + 4 * n;
}

static void sid_fmt(const uint8_t *s, char *b)
{
    unsigned long long a = 0;
    for (int i = 0; i < 6; i++) a = a << 8 | s[2 + i];
    b += sprintf(b, a >> 32 ? "S-1-0x%012llX" : "S-1-%llu", a);
    for (int i = 0; i < s[1]; i++)
        b += sprintf(b, "-%lu", (unsigned long)(s[8 + 4 * i] | s[9 + 4 * i] << 8 | s[10 + 4 * i] << 16 |
                                                (uint32_t)s[11 + 4 * i] << 24));
}

static void wr16(uint8_t *p, unsigned v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void wr32(uint8_t *p, uint32_t v) { wr16(p, v & 0xFFFF); wr16(p + 2, v >> 16); }
static unsigned rd16(const uint8_t *p) { return p[0] | (unsigned)p[1] << 8; }

/* the allowed/denied ACEs of a binary ACL (NULL: none); malloc'ed list */
static Ace *acl_read(const uint8_t *a, int *n)
{
    unsigned cnt = a ? rd16(a + 4) : 0, size = a ? rd16(a + 2) : 0, off = 8;
    Ace *l = calloc(cnt + 1, sizeof *l);
    *n = 0;
    for (unsigned i = 0; i < cnt && off + 8 <= size; i++) {
        const uint8_t *e = a + off;
        unsigned sz = rd16(e + 2);
        if (sz < 8 || off + sz > size) break;
        if (e[0] <= 1 && sz >= 16 && sid_len(e + 8) && 8 + (unsigned)sid_len(e + 8) <= sz) {
            Ace *x = &l[(*n)++];
            x->type = e[0];
            x->flags = e[1];
            x->mask = rd16(e + 4) | (uint32_t)rd16(e + 6) << 16;
            memcpy(x->sid, e + 8, (size_t)sid_len(e + 8));
        }
        off += sz;
    }
    return l;
}

/* malloc'ed block of pre bytes followed by a binary ACL holding l[0..n) */
static uint8_t *acl_build(const Ace *l, int n, size_t pre)
{
    size_t sz = 8;
    for (int i = 0; i < n; i++) sz += 8 + (size_t)sid_len(l[i].sid);
    uint8_t *b = calloc(1, pre + sz), *a = b + pre, *e = a + 8;
    a[0] = 2;
    wr16(a + 2, (unsigned)sz);
    wr16(a + 4, (unsigned)n);
    for (int i = 0; i < n; i++) {
        int sl = sid_len(l[i].sid);
        e[0] = l[i].type;
        e[1] = l[i].flags;
        wr16(e + 2, 8 + (unsigned)sl);
        wr32(e + 4, l[i].mask);
        memcpy(e + 8, l[i].sid, (size_t)sl);
        e += 8 + sl;
    }
    return b;
}

static Ace *ace_ins(Ace *l, int *n, int pos, const Ace *x)
{
    l = realloc(l, (size_t)(*n + 1) * sizeof *l);
    memmove(l + pos + 1, l + pos, (size_t)(*n - pos) * sizeof *l);
    l[pos] = *x;
    (*n)++;
    return l;
}

/* ---- the store file ---- */

static int find_key(const char *p)
{
    for (int i = 0; i < S.nk; i++)
        if (!cmpf(S.k[i].path, p)) return i;
    return -1;
}

/* a and b joined with '\', repeated/leading/trailing separators dropped */
static char *join(const char *a, const char *b)
{
    char *p = malloc(strlen(a) + strlen(b) + 14), *q = p;
    sprintf(p, "%s\\%s", a, b);
    for (char *s = p; *s; s++)
        if (*s != '\\' || (q > p && q[-1] != '\\')) *q++ = *s;
    if (q > p && q[-1] == '\\') q--;
    *q = 0;
    return p;
}

/* makes key p and its ancestors exist (in the case first written); *made = 1 if p was new */
static int ensure_key(const char *p, int *made)
{
    char *t = strdup(p), c;
    int i = -1;
    for (char *s = t;; s++) {
        if (*s && *s != '\\') continue;
        c = *s;
        *s = 0;
        if ((i = find_key(t)) >= 0) memcpy(t, S.k[i].path, strlen(t));
        else {
            S.k = grow(S.k, &S.ck, S.nk, sizeof *S.k);
            memset(&S.k[S.nk], 0, sizeof *S.k);
            S.k[i = S.nk++].path = strdup(t);
            S.dirty = 1;
            if (made) *made = 1;
        }
        if (!(*s = c)) break;
    }
    free(t);
    return i;
}

static Val *find_val(Key *k, const char *name)
{
    for (int i = 0; i < k->nv; i++)
        if (!cmpf(k->v[i].name, name)) return &k->v[i];
    return NULL;
}

/* takes ownership of name and d */
static void set_val(Key *k, char *name, uint32_t type, uint8_t *d, uint32_t len)
{
    Val *v = find_val(k, name);
    if (v) { free(name); free(v->data); }
    else {
        k->v = grow(k->v, &k->cv, k->nv, sizeof *k->v);
        v = &k->v[k->nv++];
        v->name = name;
    }
    v->type = type;
    v->data = d;
    v->len = len;
    S.dirty = 1;
}

static int get_dacl(const char *p, int create)
{
    for (int i = 0; i < S.nd; i++)
        if (!strcmp(S.d[i].path, p)) return i;
    if (!create) return -1;
    S.d = grow(S.d, &S.cd, S.nd, sizeof *S.d);
    memset(&S.d[S.nd], 0, sizeof *S.d);
    S.d[S.nd].path = strdup(p);
    return S.nd++;
}

static void parse_val(Key *k, const char *p)
{
    static const struct { const char *pre; uint32_t type; char kind; } T[] = {
        {"sz:", 1, 's'}, {"expand_sz:", 2, 's'}, {"multi_sz:", 7, 's'}, {"dword:", 4, 'n'},
        {"qword:", 11, 'n'}, {"none:", 0, 'h'}, {"hex:", 3, 'h'}};
    char *name, *s, *e;
    uint8_t *d = NULL;
    uint32_t type = 0, len = 0;
    char kind = 0;
    size_t n;
    if (*p == '@') { name = strdup(""); p++; }
    else if (!(name = unq(&p, NULL))) return;
    if (*p++ != '=') goto bad;
    if (!strncmp(p, "hex(", 4) && isdigit((unsigned char)p[4])) {
        type = (uint32_t)strtoul(p + 4, &e, 10);
        if (strncmp(e, "):", 2)) goto bad;
        p = e + 2;
        kind = 'h';
    }
    for (size_t i = 0; !kind && i < sizeof T / sizeof *T; i++)
        if (!strncmp(p, T[i].pre, strlen(T[i].pre))) p += strlen(T[i].pre), type = T[i].type, kind = T[i].kind;
    if (kind == 's') {
        if (!(s = unq(&p, &n))) goto bad;
        d = (uint8_t *)u8to16(s, n, &n);
        len = (uint32_t)(2 * n + 2);
        free(s);
    } else if (kind == 'n') {
        unsigned long long v;
        if (!isdigit((unsigned char)*p)) goto bad;
        v = strtoull(p, NULL, p[0] == '0' && lc(p[1]) == 'x' ? 16 : 10);
        len = type == 4 ? 4 : 8;
        d = malloc(8);
        for (int i = 0; i < 8; i++) d[i] = (uint8_t)(v >> 8 * i);
    } else if (kind == 'h') {
        d = malloc(strlen(p) / 2 + 1);
        for (;;) {
            p += strspn(p, ", \t");
            if (!*p) break;
            int hi = xd((unsigned char)p[0]), lo = hi < 0 ? -1 : xd((unsigned char)p[1]);
            if (lo < 0) goto bad;
            d[len++] = (uint8_t)(hi * 16 + lo);
            p += 2;
        }
    } else goto bad;
    set_val(k, name, type, d, len);
    return;
bad:
    free(name);
    free(d);
}

static void parse_ace(Dacl *dl, const char *p)
{
    char *s = unq(&p, NULL), *e;
    Ace a = {0};
    if (s && sid_parse(s, a.sid) && (!strncmp(p, "=allow:", 7) || !strncmp(p, "=deny:", 6))) {
        a.type = p[1] == 'd';
        p = strchr(p, ':') + 1;
        a.mask = (uint32_t)strtoul(p, &e, 10);
        a.flags = *e == ',' ? (uint8_t)strtoul(e + 1, NULL, 10) : 0;
        dl->a = grow(dl->a, &dl->c, dl->n, sizeof a);
        dl->a[dl->n++] = a;
    }
    free(s);
}

static void load(char *b)
{
    int cur = -1, dc = -1, seen = 0;
    size_t pn = 0;
    for (char *line = b, *nx; line; line = nx) {
        if ((nx = strchr(line, '\n'))) *nx++ = 0;
        size_t n = strlen(line);
        while (n && (line[n - 1] == '\r' || line[n - 1] == ' ' || line[n - 1] == '\t')) line[--n] = 0;
        char *p = line + strspn(line, " \t"), *e;
        if (!*p || *p == '#' || *p == ';') {
            if (!seen && (*p || nx)) {      /* keep the comments before the first section */
                S.pre = realloc(S.pre, pn + n + 2);
                memcpy(S.pre + pn, line, n);
                pn += n;
                S.pre[pn++] = '\n';
                S.pre[pn] = 0;
            }
            continue;
        }
        seen = 1;
        if (*p == '[') {
            cur = dc = -1;
            if (!(e = strrchr(p, ']'))) continue;
            *e = 0;
            if (!strncmp(p + 1, "DACL ", 5)) dc = get_dacl(p + 6, 1);
            else {
                char *k = join(p + 1, "");
                if (*k) cur = ensure_key(k, NULL);
                free(k);
            }
        } else if (cur >= 0) parse_val(&S.k[cur], p);
        else if (dc >= 0) parse_ace(&S.d[dc], p);
    }
}

static void put_val(FILE *f, const Val *v)
{
    static const char *const sn[8] = {[1] = "sz", [2] = "expand_sz", [7] = "multi_sz"};
    unsigned long long x = 0;
    if (*v->name) put_q(f, v->name, strlen(v->name));
    else fputc('@', f);
    fputc('=', f);
    if ((v->type == 4 && v->len == 4) || (v->type == 11 && v->len == 8)) {
        for (uint32_t i = v->len; i--;) x = x << 8 | v->data[i];
        fprintf(f, "%s:%llu\n", v->type == 4 ? "dword" : "qword", x);
        return;
    }
    if (v->type < 8 && sn[v->type] && v->len >= 2 && !(v->len & 1) && !u16(v->data, v->len / 2 - 1)) {
        int bad = 0;
        size_t n;
        char *s = u16to8(v->data, v->len / 2 - 1, &n, &bad);
        if (!bad) fprintf(f, "%s:", sn[v->type]), put_q(f, s, n), fputc('\n', f);
        free(s);
        if (!bad) return;
    }
    if (v->type) fprintf(f, "hex(%u):", (unsigned)v->type);
    else fputs("none:", f);
    for (uint32_t i = 0; i < v->len; i++) fprintf(f, i ? ",%02x" : "%02x", v->data[i]);
    fputc('\n', f);
}

static int save(void)
{
    char *b = NULL, sid[200];
    size_t n = 0;
    FILE *f = open_memstream(&b, &n);
    fputs(S.pre ? S.pre : "# prisaTix registry and file DACLs (Win32 stand-in, see stubs/win32/advapi32.c)\n\n", f);
    for (int i = 0; i < S.nk; i++) {
        fprintf(f, "[%s]\n", S.k[i].path);
        for (int j = 0; j < S.k[i].nv; j++) put_val(f, &S.k[i].v[j]);
        fputc('\n', f);
    }
    for (int i = 0; i < S.nd; i++) {
        fprintf(f, "[DACL %s]\n", S.d[i].path);
        for (int j = 0; j < S.d[i].n; j++) {
            const Ace *a = &S.d[i].a[j];
            sid_fmt(a->sid, sid);
            fprintf(f, "\"%s\"=%s:%lu,%u\n", sid, a->type ? "deny" : "allow", (unsigned long)a->mask, a->flags);
        }
        fputc('\n', f);
    }
    fclose(f);
    int ok = pwrite(S.fd, b, n, 0) == (ssize_t)n && !ftruncate(S.fd, (off_t)n);
    free(b);
    return ok ? 0 : E_DENIED;
}

/* locks and loads the store; on success end() must follow */
static int begin(void)
{
    const char *path = getenv("PRISATIX_REGISTRY");
    size_t n = 0, cap = 4096;
    ssize_t r;
    char *b;
    pthread_mutex_lock(&mu);
    memset(&S, 0, sizeof S);
    S.fd = open(path && *path ? path : "/tmp/prisatix-registry.txt", O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (S.fd < 0 || flock(S.fd, LOCK_EX)) {
        if (S.fd >= 0) close(S.fd);
        pthread_mutex_unlock(&mu);
        return E_DENIED;
    }
    b = malloc(cap);
    while ((r = read(S.fd, b + n, cap - n - 1)) > 0)
        if ((n += (size_t)r) == cap - 1) b = realloc(b, cap *= 2);
    b[n] = 0;
    ensure_key("HKEY_LOCAL_MACHINE", NULL);
    ensure_key("HKEY_USERS", NULL);
    load(b);
    free(b);
    S.dirty = 0;
    return 0;
}

static int end(int rc)
{
    if (S.dirty) {
        int w = save();
        if (!rc) rc = w;
    }
    for (int i = 0; i < S.nk; i++) {
        for (int j = 0; j < S.k[i].nv; j++) free(S.k[i].v[j].name), free(S.k[i].v[j].data);
        free(S.k[i].v);
        free(S.k[i].path);
    }
    for (int i = 0; i < S.nd; i++) free(S.d[i].a), free(S.d[i].path);
    free(S.k);
    free(S.d);
    free(S.pre);
    flock(S.fd, LOCK_UN);
    close(S.fd);
    pthread_mutex_unlock(&mu);
    return rc;
}

/* ---- handles ---- */

static const char *root(void *h)
{
    uint64_t v = (uint64_t)(uintptr_t)h;
    if (v == 0x80000002u || v == 0xFFFFFFFF80000002ull) return "HKEY_LOCAL_MACHINE";
    if (v == 0x80000003u || v == 0xFFFFFFFF80000003ull) return "HKEY_USERS";
    return NULL;
}

static char **slot(void *h)
{
    uint64_t v = (uint64_t)(uintptr_t)h - 0x1000;
    return v < (uint64_t)nh && H[v] ? &H[v] : NULL;
}

static void *hnew(const char *path)
{
    int i = 0;
    while (i < nh && H[i]) i++;
    if (i == nh) H = realloc(H, (size_t)++nh * sizeof *H);
    H[i] = strdup(path);
    return (void *)(uintptr_t)(0x1000 + i);
}

/* index of the key behind h, or minus the error */
static int hkey(void *h)
{
    const char *p = root(h);
    char **s = slot(h);
    int i;
    if (!p && !s) return -E_HANDLE;
    i = find_key(p ? p : *s);
    return i < 0 ? -E_DELETED : i;
}

/* full path of subkey sub of key i, redirected into Wow6432Node for KEY_WOW64_32KEY */
static char *subpath(int i, const uint16_t *sub, int sam)
{
    static const char pre[] = "HKEY_LOCAL_MACHINE\\SOFTWARE\\";
    const size_t l = sizeof pre - 1;
    char *s = w2u(sub), *p = join(S.k[i].path, s);
    free(s);
    if ((sam & 0x200) && strlen(p) > l && !ncmpf(p, pre, l) &&
        !(!ncmpf(p + l, "Wow6432Node", 11) && (!p[l + 11] || p[l + 11] == '\\'))) {
        memmove(p + l + 12, p + l, strlen(p + l) + 1);
        memcpy(p + l, "Wow6432Node\\", 12);
    }
    return p;
}

/* ---- registry entry points ---- */

int32_t RegOpenKeyExW(void *h, const uint16_t *sub, uint32_t options, int sam, void **res)
{
    int rc, i, j;
    if (!res) return E_PARAM;
    *res = NULL;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    char *p = subpath(i, sub, sam);
    if ((j = find_key(p)) < 0) rc = E_NOTFOUND;
    else *res = hnew(S.k[j].path);
    free(p);
    return end(rc);
}

int32_t RegCreateKeyExW(void *h, const uint16_t *sub, uint32_t reserved, const uint16_t *cls, uint32_t options,
                        int sam, void *sa, void **res, uint32_t *disp)
{
    int rc, i, made = 0;
    if (!res) return E_PARAM;
    *res = NULL;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    char *p = subpath(i, sub, sam);
    for (char *s = p; *s; s++)
        if ((unsigned char)*s < 0x20) rc = E_PARAM;
    if (!rc) {
        int j = ensure_key(p, &made);   /* may move S.k */
        *res = hnew(S.k[j].path);
        if (disp) *disp = made ? 1 : 2;
    }
    free(p);
    return end(rc);
}

int32_t RegQueryValueExW(void *h, const uint16_t *name, void *reserved, uint32_t *type, uint8_t *data, uint32_t *cb)
{
    int rc, i;
    if (data && !cb) return E_PARAM;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    char *n = w2u(name);
    Val *v = find_val(&S.k[i], n);
    free(n);
    if (!v) return end(E_NOTFOUND);
    if (type) *type = v->type;
    if (data && *cb < v->len) rc = E_MORE;
    else if (data && v->len) memcpy(data, v->data, v->len);
    if (cb) *cb = v->len;
    return end(rc);
}

int32_t RegSetValueExW(void *h, const uint16_t *name, uint32_t reserved, uint32_t type, const uint8_t *data,
                       uint32_t cb)
{
    int rc, i;
    if (!data && cb) return E_PARAM;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    uint8_t *d = malloc(cb ? cb : 1);
    if (cb) memcpy(d, data, cb);
    set_val(&S.k[i], w2u(name), type, d, cb);
    return end(0);
}

int32_t RegDeleteValueW(void *h, const uint16_t *name)
{
    int rc, i;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    Key *k = &S.k[i];
    char *n = w2u(name);
    Val *v = find_val(k, n);
    free(n);
    if (!v) return end(E_NOTFOUND);
    free(v->name);
    free(v->data);
    memmove(v, v + 1, (size_t)(k->v + --k->nv - v) * sizeof *v);
    S.dirty = 1;
    return end(0);
}

int32_t RegCloseKey(void *h)
{
    char **s;
    if (root(h)) return 0;
    pthread_mutex_lock(&mu);
    if ((s = slot(h))) { free(*s); *s = NULL; }
    pthread_mutex_unlock(&mu);
    return s ? 0 : E_HANDLE;
}

int32_t RegEnumValueW(void *h, uint32_t index, uint16_t *name, uint32_t *cch, void *reserved, uint32_t *type,
                      uint8_t *data, uint32_t *cb)
{
    int rc, i;
    if (!name || !cch || (data && !cb)) return E_PARAM;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    if (index >= (uint32_t)S.k[i].nv) return end(E_NOMORE);
    const Val *v = &S.k[i].v[index];
    if ((rc = put_name(v->name, name, cch))) return end(rc);
    if (type) *type = v->type;
    if (data && *cb < v->len) rc = E_MORE;
    else if (data && v->len) memcpy(data, v->data, v->len);
    if (cb) *cb = v->len;
    return end(rc);
}

int32_t RegEnumKeyExW(void *h, uint32_t index, uint16_t *name, uint32_t *cch, void *reserved, uint16_t *cls,
                      uint32_t *cchCls, void *lastWrite)
{
    int rc, i;
    if (!name || !cch) return E_PARAM;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    const char *base = S.k[i].path;
    size_t l = strlen(base);
    for (int j = 0; j < S.nk; j++) {
        const char *p = S.k[j].path;
        if (ncmpf(p, base, l) || p[l] != '\\' || strchr(p + l + 1, '\\') || index--) continue;
        if ((rc = put_name(p + l + 1, name, cch))) return end(rc);
        if (cls && cchCls && *cchCls) *cls = 0;
        if (cchCls) *cchCls = 0;
        if (lastWrite) memset(lastWrite, 0, 8);
        return end(0);
    }
    return end(E_NOMORE);
}

int32_t RegDeleteKeyW(void *h, const uint16_t *sub)
{
    int rc, i, j;
    if ((rc = begin())) return rc;
    if ((i = hkey(h)) < 0) return end(-i);
    char *p = subpath(i, sub, 0);
    j = find_key(p);
    free(p);
    if (j < 0) return end(E_NOTFOUND);
    const char *k = S.k[j].path;
    size_t l = strlen(k);
    if (!strchr(k, '\\')) return end(E_DENIED);                 /* a root */
    for (i = 0; i < S.nk; i++)
        if (!ncmpf(S.k[i].path, k, l) && S.k[i].path[l] == '\\') return end(E_DENIED);
    Key *d = &S.k[j];
    for (i = 0; i < d->nv; i++) free(d->v[i].name), free(d->v[i].data);
    free(d->v);
    free(d->path);
    memmove(d, d + 1, (size_t)(S.nk - j - 1) * sizeof *d);
    S.nk--;
    S.dirty = 1;
    return end(0);
}

/* ---- security entry points ---- */

int ConvertStringSidToSidW(const uint16_t *str, uint8_t **sid)
{
    uint8_t b[68];
    char *s;
    int n;
    if (!str || !sid) return 0;
    n = sid_parse(s = w2u(str), b);
    free(s);
    if (!n) return 0;
    *sid = malloc((size_t)n);
    memcpy(*sid, b, (size_t)n);
    return 1;
}

int ConvertSidToStringSidW(const uint8_t *sid, uint16_t **str)
{
    char b[200];
    if (!sid_len(sid) || !str) return 0;
    sid_fmt(sid, b);
    *str = u8to16(b, strlen(b), NULL);
    return 1;
}

uint32_t SetEntriesInAclW(uint32_t count, const EXPLICIT_ACCESS_W *ea, const uint8_t *old, uint8_t **out)
{
    int n, j;
    Ace *l;
    if (!out || (count && !ea)) return E_PARAM;
    l = acl_read(old, &n);
    for (uint32_t i = 0; i < count; i++) {
        const uint8_t *sid = ea[i].Trustee.ptstrName;
        int m = ea[i].grfAccessMode, sl = sid_len(sid);
        Ace x = {m == 3, (uint8_t)ea[i].grfInheritance, ea[i].grfAccessPermissions, {0}};
        if (ea[i].Trustee.TrusteeForm != 0 || !sl) { free(l); return E_PARAM; }
        memcpy(x.sid, sid, (size_t)sl);
        if (m == 2 || m == 4)                           /* SET, REVOKE: drop the trustee's ACEs */
            for (j = n; j--;)
                if (same_sid(l[j].sid, sid)) memmove(l + j, l + j + 1, (size_t)(--n - j) * sizeof *l);
        if (m == 1) {                                   /* GRANT: merge into a matching allowed ACE */
            for (j = 0; j < n && (l[j].type || l[j].flags != x.flags || !same_sid(l[j].sid, sid)); j++);
            if (j < n) l[j].mask |= x.mask;
            else l = ace_ins(l, &n, n, &x);
        } else if (m == 2) l = ace_ins(l, &n, n, &x);
        else if (m == 3) {                              /* DENY: after the other denied ACEs */
            for (j = 0; j < n && l[j].type == 1; j++);
            l = ace_ins(l, &n, j, &x);
        }
    }
    *out = acl_build(l, n, 0);
    free(l);
    return 0;
}

/* the UTF-8 path, or NULL (and *rc set) if it is unusable or the file does not exist */
static char *sec_path(const uint16_t *path, uint32_t *rc)
{
    struct stat st;
    char *p;
    *rc = E_PARAM;
    if (!path) return NULL;
    p = w2u(path);
    if (strpbrk(p, "\r\n")) { free(p); return NULL; }
    *rc = stat(p, &st) ? E_NOTFOUND : 0;
    if (*rc) { free(p); return NULL; }
    return p;
}

uint32_t GetNamedSecurityInfoW(const uint16_t *path, int objType, uint32_t secInfo, void **owner, void **group,
                               uint8_t **dacl, void **sacl, uint8_t **sd)
{
    uint32_t rc;
    int n = 0, k;
    Ace *l = NULL;
    char *p;
    if (!sd) return E_PARAM;
    if (!(p = sec_path(path, &rc))) return rc;
    if ((rc = (uint32_t)begin())) { free(p); return rc; }
    if ((k = get_dacl(p, 0)) >= 0) {
        n = S.d[k].n;
        l = malloc((size_t)(n + 1) * sizeof *l);
        memcpy(l, S.d[k].a, (size_t)n * sizeof *l);
    }
    end(0);
    free(p);
    uint8_t *b = acl_build(l, n, 20);   /* self-relative descriptor: 20-byte header + the DACL */
    free(l);
    b[0] = 1;
    wr16(b + 2, 0x8004);                /* SE_SELF_RELATIVE | SE_DACL_PRESENT */
    wr32(b + 16, 20);                   /* OffsetDacl */
    if (owner) *owner = NULL;
    if (group) *group = NULL;
    if (sacl) *sacl = NULL;
    if (dacl) *dacl = secInfo & 4 ? b + 20 : NULL;
    *sd = b;
    return 0;
}

uint32_t SetNamedSecurityInfoW(const uint16_t *path, int objType, uint32_t secInfo, void *owner, void *group,
                               const uint8_t *dacl, void *sacl)
{
    uint32_t rc;
    char *p;
    if (!(p = sec_path(path, &rc))) return rc;
    if ((secInfo & 4) && !(rc = (uint32_t)begin())) {
        int k = get_dacl(p, 1);         /* may move S.d */
        Dacl *d = &S.d[k];
        free(d->a);
        d->a = acl_read(dacl, &d->n);
        d->c = d->n + 1;
        S.dirty = 1;
        rc = (uint32_t)end(0);
    }
    free(p);
    return rc;
}

uint32_t GetExplicitEntriesFromAclA(const uint8_t *acl, uint32_t *count, EXPLICIT_ACCESS_W **list)
{
    int n;
    size_t sz;
    Ace *l;
    if (!count || !list) return E_PARAM;
    l = acl_read(acl, &n);
    sz = (size_t)n * sizeof **list;
    for (int i = 0; i < n; i++) sz += (size_t)sid_len(l[i].sid);
    EXPLICIT_ACCESS_W *ea = n ? calloc(1, sz) : NULL;
    for (int i = 0; i < n; i++) {
        uint8_t *s = i ? (uint8_t *)ea[i - 1].Trustee.ptstrName + sid_len(l[i - 1].sid) : (uint8_t *)(ea + n);
        ea[i].grfAccessPermissions = l[i].mask;
        ea[i].grfAccessMode = l[i].type ? 3 : 1;        /* DENY_ACCESS : GRANT_ACCESS */
        ea[i].grfInheritance = l[i].flags & 0x1F;
        ea[i].Trustee.ptstrName = memcpy(s, l[i].sid, (size_t)sid_len(l[i].sid));
    }
    free(l);
    *count = (uint32_t)n;
    *list = ea;
    return 0;
}
