/*
 * Stand-in for the Windows print spooler (winspool.drv) that ZenviRel.Printing's RawPrinterHelper
 * calls. Mono maps "winspool.drv" to this library through a <dllmap> (ZenviRel.Printing.dll.config).
 * Each RAW document is written, byte for byte, to a file NNNN-<printer>.prn in the folder named by
 * ZENVIREL_IMPRESORA_DIR, and a line "NNNN <printer> <document> <bytes>" is added to impresora.log
 * there. The default printer is ZENVIREL_IMPRESORA (or "Termica"). Without the folder setting there
 * is no printer: the calls fail as the spooler does for an unknown printer.
 * Build: gcc -shared -fPIC -o stubs/Impresora/libwinspool.so stubs/Impresora/winspool.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef struct { WCHAR *pDocName; WCHAR *pOutputFile; WCHAR *pDatatype; } DOC_INFO_1W;

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_HANDLE = 6, ERROR_INSUFFICIENT_BUFFER = 122,
       ERROR_INVALID_DATATYPE = 1804, ERROR_INVALID_PRINTER_NAME = 1801 };

typedef struct {
    char nombre[256];
    char documento[256];
    char ruta[1024];
    int trabajo;
    long bytes;
    FILE *f;
} Impresora;

static const char *Carpeta(void)
{
    const char *dir = getenv("ZENVIREL_IMPRESORA_DIR");
    return dir && *dir ? dir : NULL;
}

static const char *Predeterminada(void)
{
    const char *n = getenv("ZENVIREL_IMPRESORA");
    return n && *n ? n : "Termica";
}

/* UTF-16 (as Mono marshals LPWStr) to UTF-8; characters outside the BMP become '?'. */
static void Utf8(const WCHAR *w, char *out, size_t n)
{
    size_t i = 0;
    for (; w && *w && i + 4 < n; w++) {
        unsigned c = *w;
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = (char)(0xC0 | c >> 6); out[i++] = (char)(0x80 | (c & 0x3F)); }
        else if (c >= 0xD800 && c < 0xE000) out[i++] = '?';
        else { out[i++] = (char)(0xE0 | c >> 12); out[i++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[i++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[i] = 0;
}

int OpenPrinterW(const WCHAR *nombre, void **h, void *predeterminados)
{
    (void)predeterminados;
    if (h) *h = NULL;
    if (!Carpeta() || !nombre || !*nombre || !h) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    Impresora *p = calloc(1, sizeof *p);
    Utf8(nombre, p->nombre, sizeof p->nombre);
    *h = p;
    return 1;
}

uint32_t StartDocPrinterW(void *h, uint32_t nivel, DOC_INFO_1W *info)
{
    Impresora *p = h;
    if (!p || p->f || nivel != 1 || !info) { errno = ERROR_INVALID_HANDLE; return 0; }
    char tipo[32];
    Utf8(info->pDatatype, tipo, sizeof tipo);
    if (strcmp(tipo, "RAW") != 0) { errno = ERROR_INVALID_DATATYPE; return 0; }
    Utf8(info->pDocName, p->documento, sizeof p->documento);

    char limpio[256];
    size_t i = 0;
    for (const char *c = p->nombre; *c && i + 1 < sizeof limpio; c++)
        limpio[i++] = (*c == '/' || *c == '\\' || *c == ' ') ? '_' : *c;
    limpio[i] = 0;
    mkdir(Carpeta(), 0777);
    struct stat st;
    for (int n = 1; n < 100000; n++) {
        snprintf(p->ruta, sizeof p->ruta, "%s/%04d-%s.prn", Carpeta(), n, limpio);
        if (stat(p->ruta, &st) != 0) { p->trabajo = n; break; }
    }
    p->f = p->trabajo ? fopen(p->ruta, "wb") : NULL;
    if (!p->f) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    p->bytes = 0;
    return (uint32_t)p->trabajo;
}

int StartPagePrinter(void *h) { if (!h || !((Impresora *)h)->f) { errno = ERROR_INVALID_HANDLE; return 0; } return 1; }

int EndPagePrinter(void *h) { return StartPagePrinter(h); }

int WritePrinter(void *h, const void *datos, uint32_t n, uint32_t *escritos)
{
    Impresora *p = h;
    if (escritos) *escritos = 0;
    if (!p || !p->f) { errno = ERROR_INVALID_HANDLE; return 0; }
    size_t w = fwrite(datos, 1, n, p->f);
    p->bytes += (long)w;
    if (escritos) *escritos = (uint32_t)w;
    return w == n;
}

int EndDocPrinter(void *h)
{
    Impresora *p = h;
    if (!p || !p->f) { errno = ERROR_INVALID_HANDLE; return 0; }
    fclose(p->f);
    p->f = NULL;
    char log[1100];
    snprintf(log, sizeof log, "%s/impresora.log", Carpeta());
    FILE *l = fopen(log, "a");
    if (l) { fprintf(l, "%04d %s \"%s\" %ld bytes\n", p->trabajo, p->nombre, p->documento, p->bytes); fclose(l); }
    fprintf(stderr, "[impresora] %s: \"%s\", %ld bytes -> %s\n", p->nombre, p->documento, p->bytes, p->ruta);
    return 1;
}

int ClosePrinter(void *h)
{
    Impresora *p = h;
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->f) fclose(p->f);
    free(p);
    return 1;
}

int GetDefaultPrinterW(WCHAR *buffer, uint32_t *tamano)
{
    if (!tamano) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    if (!Carpeta()) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    const char *n = Predeterminada();
    uint32_t largo = (uint32_t)strlen(n) + 1;
    if (!buffer || *tamano < largo) { *tamano = largo; errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (uint32_t i = 0; i < largo; i++) buffer[i] = (WCHAR)(unsigned char)n[i];
    *tamano = largo;
    return 1;
}
