/* Stand-in for Windows' winspool.drv (NOT the real spooler): the seven raw-printing calls Drawer.cs
   makes. Mono loads it in winspool.drv's place through the <dllmap> in FenlaLor.exe.config.
   Each job's bytes are appended to <dir>/<printer name>.prn, where <dir> is $WINSPOOL_DIR or else
   the folder printer-out/ beside this library. Strings come in as UTF-16 (CharSet.Unicode). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char name[512]; FILE *f; } Ptr;
typedef struct { unsigned short *doc, *out, *type; } DocInfo1;

static void utf8(const unsigned short *w, char *o, size_t n)
{
    size_t i = 0;
    for (; w && *w && i + 4 < n; w++) {
        unsigned c = *w;
        if (c < 0x80) o[i++] = (c == '/' || c == '\\') ? '_' : c;
        else if (c < 0x800) { o[i++] = 0xC0 | c >> 6; o[i++] = 0x80 | (c & 63); }
        else { o[i++] = 0xE0 | c >> 12; o[i++] = 0x80 | (c >> 6 & 63); o[i++] = 0x80 | (c & 63); }
    }
    o[i] = 0;
}

static void outdir(char *d, size_t n)
{
    const char *e = getenv("WINSPOOL_DIR");
    Dl_info di;
    if (e && *e) snprintf(d, n, "%s", e);
    else if (dladdr((void *)outdir, &di) && di.dli_fname) {
        snprintf(d, n, "%s", di.dli_fname);
        char *s = strrchr(d, '/');
        if (s) *s = 0; else strcpy(d, ".");
        strncat(d, "/printer-out", n - strlen(d) - 1);
    } else snprintf(d, n, "printer-out");
    mkdir(d, 0777);
}

int OpenPrinter(const unsigned short *name, void **h, void *pd)
{
    if (!name || !*name) return 0;
    Ptr *p = calloc(1, sizeof(Ptr));
    utf8(name, p->name, sizeof p->name);
    *h = p;
    return 1;
}

int ClosePrinter(void *h) { Ptr *p = h; if (!p) return 0; if (p->f) fclose(p->f); free(p); return 1; }

int StartDocPrinter(void *h, int level, DocInfo1 *di)
{
    Ptr *p = h;
    char d[1024], path[1600];
    if (!p || p->f) return 0;
    outdir(d, sizeof d);
    snprintf(path, sizeof path, "%s/%s.prn", d, p->name);
    p->f = fopen(path, "ab");
    return p->f ? 1 : 0;
}

int StartPagePrinter(void *h) { return h && ((Ptr *)h)->f; }
int EndPagePrinter(void *h) { return h && ((Ptr *)h)->f; }

int WritePrinter(void *h, const void *buf, int n, int *written)
{
    Ptr *p = h;
    if (!p || !p->f) return 0;
    *written = (int)fwrite(buf, 1, n, p->f);
    return *written == n;
}

int EndDocPrinter(void *h)
{
    Ptr *p = h;
    if (!p || !p->f) return 0;
    fclose(p->f);
    p->f = NULL;
    return 1;
}
