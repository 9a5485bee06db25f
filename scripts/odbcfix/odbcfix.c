/* Host glue, not part of the program: sits between Mono's System.Data.Odbc and unixODBC (Mono's
 * dllmap for odbc32.dll points here; every other ODBC call resolves to libodbc.so.2, which this
 * library links). Debian 12's MariaDB Connector/ODBC 3.1.15 measures UTF-16 text by taking a code
 * unit whose low byte is D8-DB (进 U+8FDB, 毛 U+6BDB...) for the start of a surrogate pair, so
 * statements holding such a character fail with HY001 and text read back loses its tail. Passing
 * the statement's length, and measuring what SQLGetData wrote, avoids that count. (A bound
 * parameter made only of such text can still fail: the driver counts it whatever length it gets.) */
#include <dlfcn.h>
#include <stddef.h>

typedef short SQLRETURN, SQLSMALLINT;
typedef unsigned short SQLUSMALLINT, SQLWCHAR;
typedef int SQLINTEGER;
typedef long SQLLEN;
typedef void *SQLHSTMT, *SQLPOINTER;
#define SQL_NTS (-3)
#define SQL_NO_TOTAL (-4)
#define SQL_C_WCHAR (-8)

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
