/* Stand-in for the Windows spooler (winspool.drv), just the calls BrivoVel makes.
   Printers are folders in the spool directory named by SPOOL_DIR; each RAW job's bytes land in a
   file of that printer's folder named by the job id, and the last id is kept in SPOOL_DIR/last-job.
   Built as stubs/build/winspool.drv by stubs/setup.sh; Mono finds it through LD_LIBRARY_PATH. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_HANDLE 6

typedef struct { char folder[4096]; char job[4200]; FILE *file; int id; } Printer;

/* Converts a UTF-16 name to UTF-8 (characters of the Basic Multilingual Plane). */
static void utf8(const uint16_t *name, char *out, size_t size)
{
    size_t n = 0;
    for (; *name && n + 4 < size; name++) {
        if (*name < 0x80) out[n++] = (char)*name;
        else if (*name < 0x800) { out[n++] = 0xC0 | *name >> 6; out[n++] = 0x80 | (*name & 0x3F); }
        else { out[n++] = 0xE0 | *name >> 12; out[n++] = 0x80 | (*name >> 6 & 0x3F); out[n++] = 0x80 | (*name & 0x3F); }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, Printer **handle, void *defaults)
{
    char printer[1600];
    struct stat info;
    const char *spool = getenv("SPOOL_DIR");
    *handle = NULL;
    if (!name || !spool) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    Printer *p = calloc(1, sizeof *p);
    utf8(name, printer, sizeof printer);
    snprintf(p->folder, sizeof p->folder, "%s/%s", spool, printer);
    if (stat(p->folder, &info) != 0 || !S_ISDIR(info.st_mode)) {
        free(p);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *handle = p;
    return 1;
}

int StartDocPrinterW(Printer *p, int level, void *info)
{
    char counter[4200];
    FILE *last;
    if (!p || p->file) { errno = ERROR_INVALID_HANDLE; return 0; }
    snprintf(counter, sizeof counter, "%s/../last-job", p->folder);
    p->id = 0;
    if ((last = fopen(counter, "r"))) { if (fscanf(last, "%d", &p->id) != 1) p->id = 0; fclose(last); }
    p->id++;
    if (!(last = fopen(counter, "w"))) return 0;
    fprintf(last, "%d\n", p->id);
    fclose(last);
    snprintf(p->job, sizeof p->job, "%s/%d", p->folder, p->id);
    return (p->file = fopen(p->job, "wb")) ? p->id : 0;
}

int StartPagePrinter(Printer *p) { if (!p || !p->file) { errno = ERROR_INVALID_HANDLE; return 0; } return 1; }

int EndPagePrinter(Printer *p) { return StartPagePrinter(p); }

int WritePrinter(Printer *p, const void *data, int length, int *written)
{
    *written = 0;
    if (!StartPagePrinter(p)) return 0;
    *written = (int)fwrite(data, 1, length, p->file);
    return *written == length;
}

int EndDocPrinter(Printer *p)
{
    if (!StartPagePrinter(p)) return 0;
    int ok = fclose(p->file) == 0;
    p->file = NULL;
    return ok;
}

int AbortPrinter(Printer *p)
{
    if (!StartPagePrinter(p)) return 0;
    fclose(p->file);
    p->file = NULL;
    return remove(p->job) == 0;
}

int ClosePrinter(Printer *p)
{
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->file) AbortPrinter(p);
    free(p);
    return 1;
}
