/* Host glue, not part of the program: sits between Mono's System.Data.Odbc and unixODBC (Mono's
 * dllmap for odbc32.dll points here; every other ODBC call resolves to libodbc.so.2, which this
 * library links). Debian 12's MariaDB Connector/ODBC 3.1.15 measures UTF-16 text by taking a code
 * unit whose low byte is D8-DB (进 U+8FDB, 毛 U+6BDB...) for the start of a surrogate pair, so
 * statements holding such a character fail with HY001 and text read back loses its tail. Passing
 * the statement's length, and measuring what SQLGetData wrote, avoids that count; a text parameter
 * is handed over as SQL_C_CHAR in the connection's charset (its connection string's charset=). */
#include <dlfcn.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <iconv.h>

typedef short SQLRETURN, SQLSMALLINT;
typedef unsigned short SQLUSMALLINT, SQLWCHAR;
typedef int SQLINTEGER;
typedef long SQLLEN;
typedef unsigned long SQLULEN;
typedef void *SQLHANDLE, *SQLHSTMT, *SQLHDBC, *SQLPOINTER;
#define SQL_NTS (-3)
#define SQL_NO_TOTAL (-4)
#define SQL_C_WCHAR (-8)
#define SQL_C_CHAR 1

static void *real(const char *name)
{
    static void *h;
    if (!h) h = dlopen("libodbc.so.2", RTLD_NOW | RTLD_GLOBAL);
    return h ? dlsym(h, name) : NULL;
}

static SQLINTEGER u16len(const SQLWCHAR *s) { SQLINTEGER n = 0; if (s) while (s[n]) n++; return n; }

SQLRETURN SQLExecDirectW(SQLHSTMT st, SQLWCHAR *text, SQLINTEGER len)
{
    SQLRETURN (*f)(SQLHSTMT, SQLWCHAR *, SQLINTEGER) = real("SQLExecDirectW");
    return f(st, text, len == SQL_NTS ? u16len(text) : len);
}

SQLRETURN SQLPrepareW(SQLHSTMT st, SQLWCHAR *text, SQLINTEGER len)
{
    SQLRETURN (*f)(SQLHSTMT, SQLWCHAR *, SQLINTEGER) = real("SQLPrepareW");
    return f(st, text, len == SQL_NTS ? u16len(text) : len);
}

SQLRETURN SQLGetData(SQLHSTMT st, SQLUSMALLINT col, SQLSMALLINT ctype, SQLPOINTER val, SQLLEN buflen, SQLLEN *ind)
{
    SQLRETURN (*f)(SQLHSTMT, SQLUSMALLINT, SQLSMALLINT, SQLPOINTER, SQLLEN, SQLLEN *) = real("SQLGetData");
    SQLRETURN r = f(st, col, ctype, val, buflen, ind);
    if (ctype == SQL_C_WCHAR && val && ind && *ind >= 0 && buflen >= 2) {
        if (r == 0) {                       /* all of it fit: its length is up to the terminator */
            SQLLEN units = buflen / 2, i = 0;
            const SQLWCHAR *w = val;
            while (i < units && w[i]) i++;
            if (i < units && 2 * i > *ind) *ind = 2 * i;
        } else if (r == 1) *ind = SQL_NO_TOTAL;   /* truncated: the rest follows in the next call */
    }
    return r;
}

/* connection -> charset (from its connection string), statement -> connection, bound text buffers */
#define MAXH 512
static struct { void *h, *dbc; char cs[24]; } hs[MAXH];
static struct { void *st; int n; char *buf; } bufs[MAXH];

static int slot(void *h) { int i, free = -1; for (i = 0; i < MAXH; i++) { if (hs[i].h == h) return i; if (free < 0 && !hs[i].h) free = i; } return free < 0 ? 0 : free; }

SQLRETURN SQLDriverConnectW(SQLHDBC dbc, void *wnd, SQLWCHAR *in, SQLSMALLINT inlen, SQLWCHAR *out, SQLSMALLINT outmax, SQLSMALLINT *outlen, SQLUSMALLINT how)
{
    SQLRETURN (*f)(SQLHDBC, void *, SQLWCHAR *, SQLSMALLINT, SQLWCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT) = real("SQLDriverConnectW");
    char a[1024]; int i, n = inlen == SQL_NTS ? u16len(in) : inlen / 1;
    for (i = 0; i < n && i < 1023; i++) a[i] = in[i] < 128 ? (char)in[i] : '?';
    a[i] = 0;
    int k = slot(dbc); hs[k].h = dbc; hs[k].dbc = dbc; strcpy(hs[k].cs, "UTF-8");
    for (char *p = a; *p; p++)
        if (!strncasecmp(p, "charset=", 8)) {
            char v[16]; int j = 0; p += 8;
            while (*p && *p != ';' && j < 15) v[j++] = *p++;
            v[j] = 0;
            if (!strcasecmp(v, "gb2312")) strcpy(hs[k].cs, "GB2312");
            else if (!strcasecmp(v, "gbk")) strcpy(hs[k].cs, "GBK");
            else if (!strcasecmp(v, "latin1")) strcpy(hs[k].cs, "CP1252");
            break;
        }
    return f(dbc, wnd, in, inlen, out, outmax, outlen, how);
}

SQLRETURN SQLAllocHandle(SQLSMALLINT type, SQLHANDLE in, SQLHANDLE *out)
{
    SQLRETURN (*f)(SQLSMALLINT, SQLHANDLE, SQLHANDLE *) = real("SQLAllocHandle");
    SQLRETURN r = f(type, in, out);
    if (type == 3 && (r == 0 || r == 1) && out) {          /* statement: remember its connection */
        int k = slot(*out); hs[k].h = *out; hs[k].dbc = in; hs[k].cs[0] = 0;
    }
    return r;
}

SQLRETURN SQLBindParameter(SQLHSTMT st, SQLUSMALLINT n, SQLSMALLINT io, SQLSMALLINT ctype, SQLSMALLINT sqltype,
                           SQLULEN size, SQLSMALLINT digits, SQLPOINTER val, SQLLEN buflen, SQLLEN *ind)
{
    SQLRETURN (*f)(SQLHSTMT, SQLUSMALLINT, SQLSMALLINT, SQLSMALLINT, SQLSMALLINT, SQLULEN, SQLSMALLINT, SQLPOINTER, SQLLEN, SQLLEN *) = real("SQLBindParameter");
    if (ctype == SQL_C_WCHAR && io == 1 && val && ind && *ind >= 0) {
        const char *cs = "UTF-8"; int i;
        for (i = 0; i < MAXH; i++) if (hs[i].h == st) { int j; for (j = 0; j < MAXH; j++) if (hs[j].h == hs[i].dbc && hs[j].cs[0]) cs = hs[j].cs; break; }
        char to[40]; strcpy(to, cs); strcat(to, "//TRANSLIT");
        iconv_t cv = iconv_open(to, "UTF-16LE");
        if (cv != (iconv_t)-1) {
            size_t inl = (size_t)*ind, outl = 4 * (size_t)*ind + 4;
            char *buf = malloc(outl + 1), *ip = val, *op = buf;
            while (inl > 0 && iconv(cv, &ip, &inl, &op, &outl) == (size_t)-1 && inl >= 2 && outl > 0) { *op++ = '?'; outl--; ip += 2; inl -= 2; }
            iconv_close(cv);
            int k = -1;
            for (i = 0; i < MAXH; i++) if (bufs[i].st == st && bufs[i].n == n) { k = i; break; }
            for (i = 0; k < 0 && i < MAXH; i++) if (!bufs[i].st) k = i;
            if (k < 0) k = n % MAXH;
            free(bufs[k].buf); bufs[k].st = st; bufs[k].n = n; bufs[k].buf = buf;
            *ind = op - buf; *op = 0;
            return f(st, n, io, SQL_C_CHAR, sqltype, size, digits, buf, *ind + 1, ind);
        }
    }
    return f(st, n, io, ctype, sqltype, size, digits, val, buflen, ind);
}

SQLRETURN SQLFreeHandle(SQLSMALLINT type, SQLHANDLE h)
{
    SQLRETURN (*f)(SQLSMALLINT, SQLHANDLE) = real("SQLFreeHandle");
    int i;
    for (i = 0; i < MAXH; i++) {
        if (hs[i].h == h) hs[i].h = NULL;
        if (bufs[i].st == h) { free(bufs[i].buf); bufs[i].buf = NULL; bufs[i].st = NULL; }
    }
    return f(type, h);
}
