/* Stand-in for usb_lib.dll: a Dorleren-mode unit on the USB bus. The device path given to USB_pwrp is a folder
   holding the unit's state as plain files: product_id, firmware_version, unit_id (decimal), descriptions (one a line),
   protocols (e.g. "A902 A905 A908"), unlocks (one code a line), regions/<n>.pn (part number, then the region's
   description on a second line), regions/<n>.size (bytes the region holds), regions/<n>.bin (its contents).
   A missing folder or a file named noanswer in it means the unit does not answer. */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define BUF 4096
#define DATA 4084
#define CHUNK 4080 /* 12-byte header, 4-byte offset and the chunk fill one 4096-byte packet */
#define QMAX 128

static char dev[1024];
static unsigned char q[QMAX][BUF];
static int qhead, qcount, xfer = -1;

/* The path of a file of the unit's folder; out holds 1200 chars. */
static char *at(char *out, const char *name)
{
    snprintf(out, 1200, "%s/%s", dev, name);
    return out;
}

static FILE *open_in(const char *name, const char *mode)
{
    char p[1200];
    return fopen(at(p, name), mode);
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static unsigned long num(const char *name)
{
    unsigned long v = 0;
    FILE *f = open_in(name, "r");
    if (f) { if (fscanf(f, "%lu", &v) != 1) v = 0; fclose(f); }
    return v;
}

static int line(FILE *f, char *s, int n)
{
    if (!f || !fgets(s, n, f)) return -1;
    s[strcspn(s, "\r\n")] = 0;
    return (int)strlen(s);
}

static int answering(void)
{
    char p[1200];
    struct stat st;
    return stat(dev, &st) == 0 && stat(at(p, "noanswer"), &st) != 0;
}

static void put(int id, const unsigned char *d, uint32_t n)
{
    if (qcount == QMAX) return;
    unsigned char *p = q[(qhead + qcount++) % QMAX];
    memset(p, 0, 12);
    p[0] = 20; p[4] = id & 255; p[5] = id >> 8;
    p[8] = n; p[9] = n >> 8; p[10] = n >> 16; p[11] = n >> 24;
    memcpy(p + 12, d, n);
}

static void put2(int id, int v) { unsigned char d[2] = { v & 255, v >> 8 }; put(id, d, 2); }

static void region_path(char *p, int r, const char *ext) { snprintf(p, 64, "regions/%d.%s", r, ext); }

static void product(void)
{
    unsigned char d[DATA];
    char s[1024], t[16];
    unsigned long pid = num("product_id"), ver = num("firmware_version");
    uint32_t n = 4;
    int len;
    d[0] = pid; d[1] = pid >> 8; d[2] = ver; d[3] = ver >> 8;
    FILE *f = open_in("descriptions", "r");
    while ((len = line(f, s, sizeof s)) >= 0)
        if (len > 0 && n + len + 1 <= DATA) { memcpy(d + n, s, len + 1); n += len + 1; }
    if (f) fclose(f);
    put(255, d, n);
    n = 0;
    f = open_in("protocols", "r");
    while (f && n + 3 <= DATA && fscanf(f, "%15s", t) == 1)
    {
        int v = atoi(t + 1);
        d[n] = t[0]; d[n + 1] = v & 255; d[n + 2] = v >> 8; n += 3;
    }
    if (f) fclose(f);
    put(253, d, n);
}

static void regions(void)
{
    unsigned char d[DATA];
    char p[64], pn[64], desc[1024];
    uint32_t n = 0;
    for (int r = 0; r < 256; r++)
    {
        region_path(p, r, "pn");
        FILE *f = open_in(p, "r");
        if (!f) continue;
        int pl = line(f, pn, sizeof pn), dl = line(f, desc, sizeof desc);
        fclose(f);
        if (pl < 0) pl = 0;
        if (dl < 0) { dl = 0; desc[0] = 0; }
        if (n + 35 + dl > DATA) break;
        memset(d + n, 0, 34);
        d[n] = r;
        memcpy(d + n + 21, pn, pl > 12 ? 12 : pl);
        memcpy(d + n + 34, desc, dl + 1);
        n += 35 + dl;
    }
    put(247, d, n);
}

static void unlocks(void)
{
    char s[256];
    int count = 0, len;
    FILE *f = open_in("unlocks", "r");
    while (line(f, s, sizeof s) >= 0) count++;
    put2(27, count);
    if (f) rewind(f);
    while ((len = line(f, s, sizeof s)) >= 0) put(560, (unsigned char *)s, len + 1);
    if (f) fclose(f);
    put2(12, 112);
}

static void command(int cmd)
{
    if (cmd == 14) /* unit id, 4 bytes LSB first */
    {
        unsigned long id = num("unit_id");
        unsigned char d[4] = { id & 255, (id >> 8) & 255, (id >> 16) & 255, (id >> 24) & 255 };
        put(38, d, 4);
    }
    else if (cmd == 151) regions();
    else if (cmd == 112) unlocks();
}

static void region_size(int r)
{
    char p[64];
    unsigned char d[9];
    region_path(p, r, "size");
    unsigned long long v = num(p);
    for (int i = 0; i < 8; i++) d[i] = (v >> (8 * i)) & 255;
    d[8] = r;
    put(981, d, 9);
}

static void erase(int r)
{
    char p[64], f[1200];
    mkdir(at(f, "regions"), 0777);
    region_path(p, r, "bin");
    unlink(at(f, p));
    region_path(p, r, "part");
    FILE *h = open_in(p, "wb");
    if (h) fclose(h);
    xfer = r;
}

static void chunk(const unsigned char *d, uint32_t n)
{
    char p[64];
    if (xfer < 0 || n < 4) return;
    region_path(p, xfer, "part");
    FILE *f = open_in(p, "r+b");
    if (!f) return;
    fseek(f, le32(d), SEEK_SET);
    fwrite(d + 4, 1, n - 4, f);
    fclose(f);
}

static void complete(int r)
{
    char a[64], b[64], pa[1200], pb[1200];
    if (r != xfer) return;
    region_path(a, r, "part");
    region_path(b, r, "bin");
    rename(at(pa, a), at(pb, b));
    xfer = -1;
}

unsigned char USB_pwrp(const char *path)
{
    if (strcmp(dev, path ? path : "")) xfer = -1; /* an erased region awaits its data across reopening */
    snprintf(dev, sizeof dev, "%s", path ? path : "");
    qcount = 0;
    return answering();
}

void USB_pwdn(void) { qcount = 0; }

unsigned char USB_send_data(const unsigned char *p, unsigned long long size)
{
    /* a unit that does not answer lets the write time out after 5 s */
    for (int i = 0; !answering(); i++) { if (i == 50) return 0; usleep(100000); }
    if (size < 12) return 0;
    int type = p[0], id = p[4] | p[5] << 8;
    uint32_t n = le32(p + 8);
    const unsigned char *d = p + 12;
    if (n > size - 12) n = size - 12;
    if (type == 0 && id == 16) qcount = 0; /* reset: pending replies dropped */
    if (type != 20) return 1;
    switch (id)
    {
    case 254: product(); break;
    case 10: if (n >= 2) command(d[0] | d[1] << 8); break;
    case 108: put2(109, 0); break; /* unlock codes are licence checks: the stand-in refuses every one */
    case 980: if (n >= 1) region_size(d[0]); break;
    case 75: if (n >= 2) erase(d[0] | d[1] << 8); break;
    case 36: chunk(d, n); break;
    case 45: if (n >= 2) complete(d[0] | d[1] << 8); break;
    }
    return 1;
}

void USB_get_info(unsigned char *isData, uint32_t *size)
{
    *isData = qcount > 0;
    *size = qcount > 0 ? 12 + le32(q[qhead] + 8) : 0;
}

void USB_get_data(unsigned char *buf)
{
    if (qcount == 0) return;
    memcpy(buf, q[qhead], 12 + le32(q[qhead] + 8));
    qhead = (qhead + 1) % QMAX;
    qcount--;
}

uint32_t USB_get_max_sz(void) { return CHUNK; }
