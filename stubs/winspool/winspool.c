/*
 * Stand-in for the Windows print spooler calls (winspool.drv) ZalteRio and its device library
 * make, for running under Mono on Linux. Mono loads it in place of winspool.drv through the
 * <dllmap> in 002_ZalteRio/App.config.
 *
 * The spooler's queues are the lines of the file named by the WINSPOOL_QUEUES environment
 * variable (none when it is unset): "name<TAB>driver<TAB>port", where port is "host:port", a
 * raw TCP printer port (Windows' Standard TCP/IP port in RAW mode). A RAW job written to a
 * queue goes to its port as it is, one connection per document, as the port monitor sends it.
 * EnumPrintersW lists the queues (level 2), OpenPrinterW opens one by name; queues cannot be
 * added here (AddPrinterW is absent, as on a machine where the user may not add printers).
 */
#include <errno.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct { char name[256], driver[256], port[256]; } Queue;

typedef struct { Queue q; int fd; } Printer;

/* UTF-16 (as Mono passes CharSet.Unicode strings) to UTF-8. */
static void to_utf8(const WCHAR *w, char *out, size_t max)
{
    size_t n = 0;
    for (; w && *w && n + 4 < max; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 into out (room for max units); returns the units written with the 0. */
static size_t to_utf16(const char *s, WCHAR *out, size_t max)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 3 < max) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (WCHAR)(0xD800 + (c >> 10)); out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else out[n++] = (WCHAR)c;
    }
    out[n++] = 0;
    return n;
}

/* The queues of the table; returns how many (at most max). */
static int load_queues(Queue *qs, int max)
{
    const char *path = getenv("WINSPOOL_QUEUES");
    if (!path || !*path) return 0;
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char line[1024];
    int n = 0;
    while (n < max && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#') continue;
        char *name = line, *driver = strchr(name, '\t');
        if (!driver) continue;
        *driver++ = 0;
        char *port = strchr(driver, '\t');
        if (!port) continue;
        *port++ = 0;
        snprintf(qs[n].name, sizeof qs[n].name, "%s", name);
        snprintf(qs[n].driver, sizeof qs[n].driver, "%s", driver);
        snprintf(qs[n].port, sizeof qs[n].port, "%s", port);
        n++;
    }
    fclose(f);
    return n;
}

int EnumPrintersW(uint32_t flags, WCHAR *name, uint32_t level, unsigned char *buf, uint32_t size, uint32_t *needed, uint32_t *returned)
{
    Queue qs[32];
    int n = load_queues(qs, 32);
    *needed = 0; *returned = 0;
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return 0; }
    size_t total = n * sizeof(PRINTER_INFO_2W);
    WCHAR tmp[512];
    for (int i = 0; i < n; i++) {
        total += to_utf16(qs[i].name, tmp, 512) * 2 + to_utf16(qs[i].driver, tmp, 512) * 2
               + to_utf16(qs[i].port, tmp, 512) * 2 + to_utf16("winprint", tmp, 512) * 2 + to_utf16("RAW", tmp, 512) * 2;
    }
    *needed = (uint32_t)total;
    if (total == 0) { errno = 0; return 1; }
    if (!buf || size < total) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buf, 0, total);
    WCHAR *text = (WCHAR *)(buf + n * sizeof(PRINTER_INFO_2W));
    for (int i = 0; i < n; i++) {
        PRINTER_INFO_2W *pi = (PRINTER_INFO_2W *)buf + i;
        pi->pPrinterName = text; text += to_utf16(qs[i].name, text, 512);
        pi->pDriverName = text; text += to_utf16(qs[i].driver, text, 512);
        pi->pPortName = text; text += to_utf16(qs[i].port, text, 512);
        pi->pPrintProcessor = text; text += to_utf16("winprint", text, 512);
        pi->pDatatype = text; text += to_utf16("RAW", text, 512);
        pi->Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
        pi->Priority = pi->DefaultPriority = 1;
    }
    *returned = (uint32_t)n;
    errno = 0;
    return 1;
}

int OpenPrinterW(WCHAR *name, void **handle, void *defaults)
{
    char want[256];
    to_utf8(name, want, sizeof want);
    *handle = NULL;
    Queue qs[32];
    int n = load_queues(qs, 32);
    for (int i = 0; i < n; i++) {
        if (strcasecmp(qs[i].name, want) != 0) continue;
        Printer *p = calloc(1, sizeof(Printer));
        p->q = qs[i];
        p->fd = -1;
        *handle = p;
        errno = 0;
        return 1;
    }
    errno = ERROR_INVALID_PRINTER_NAME;
    return 0;
}

/* A document starts: the connection to the queue's port opens. Returns the job id (0 = failed). */
uint32_t StartDocPrinterW(void *handle, uint32_t level, void *docInfo)
{
    Printer *p = handle;
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    char host[256];
    snprintf(host, sizeof host, "%s", p->q.port);
    char *colon = strrchr(host, ':');
    const char *port = colon ? colon + 1 : "9100";
    if (colon) *colon = 0;
    struct addrinfo hints = { 0 }, *res = NULL;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0 || !res) { errno = EHOSTUNREACH; return 0; }
    int fd = socket(res->ai_family, res->ai_socktype, res->ai_protocol);
    if (fd < 0 || connect(fd, res->ai_addr, res->ai_addrlen) != 0) {
        int e = errno;
        if (fd >= 0) close(fd);
        freeaddrinfo(res);
        errno = e;
        return 0;
    }
    freeaddrinfo(res);
    p->fd = fd;
    errno = 0;
    return 1;
}

int StartPagePrinter(void *handle) { errno = 0; return handle != NULL; }
int EndPagePrinter(void *handle) { errno = 0; return handle != NULL; }

int WritePrinter(void *handle, const void *bytes, uint32_t count, uint32_t *written)
{
    Printer *p = handle;
    *written = 0;
    if (!p || p->fd < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    const char *b = bytes;
    while (*written < count) {
        ssize_t n = send(p->fd, b + *written, count - *written, MSG_NOSIGNAL);
        if (n <= 0) return 0;
        *written += (uint32_t)n;
    }
    errno = 0;
    return 1;
}

int EndDocPrinter(void *handle)
{
    Printer *p = handle;
    if (!p || p->fd < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    close(p->fd);
    p->fd = -1;
    errno = 0;
    return 1;
}

int AbortPrinter(void *handle)
{
    Printer *p = handle;
    if (p && p->fd >= 0) { shutdown(p->fd, SHUT_RDWR); close(p->fd); p->fd = -1; }
    errno = 0;
    return p != NULL;
}

int ClosePrinter(void *handle)
{
    Printer *p = handle;
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->fd >= 0) close(p->fd);
    free(p);
    errno = 0;
    return 1;
}
