/* Stand-in for the phone's native diagnostic library QMSL_MSVC10R.dll: the QLIB_* functions
   src/QLIB.cs declares, talking async-HDLC diagnostic packets (see stubs/PROTOCOL.md) with the
   phone over ./COM<n> (raw, 115200 8N1). Handles are slot index + 1; slots are never freed. */
#define _DEFAULT_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define MAXH 32
#define NVLEN 128
#define FRMAX 300

struct nvrec { unsigned short id; unsigned char data[NVLEN]; };
struct slot {
    int used, fd;
    unsigned long tmo[3];           /* ms; ids 1 and 2 are the read timeouts */
    struct nvrec *nv;               /* NV items read/written in this session */
    int nnv;
};
static struct slot S[MAXH];
static int next_slot;

static struct slot *get(void *h)
{
    size_t i = (size_t)h;
    return (i >= 1 && i <= MAXH && S[i - 1].used) ? &S[i - 1] : NULL;
}

static unsigned short crc16(const unsigned char *p, int n)
{
    unsigned short c = 0xFFFF;
    while (n-- > 0) {
        c ^= *p++;
        for (int i = 0; i < 8; i++)
            c = (c & 1) ? (c >> 1) ^ 0x8408 : c >> 1;
    }
    return (unsigned short)~c;
}

static void put(unsigned char *f, int *k, unsigned char b)
{
    if (b == 0x7E || b == 0x7D) {
        f[(*k)++] = 0x7D;
        f[(*k)++] = b ^ 0x20;
    } else
        f[(*k)++] = b;
}

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* Sends req, waits for a good frame starting with req[0]; returns its length (CRC stripped)
   or -1 on timeout / error. */
static int xact(struct slot *s, const unsigned char *req, int n, unsigned char *rsp)
{
    unsigned char f[2 * FRMAX + 8], in[512];
    unsigned short fcs = crc16(req, n);
    int k = 0, m = 0, gathering = 0, esc = 0;
    unsigned long t = s->tmo[1] > s->tmo[2] ? s->tmo[1] : s->tmo[2];
    long end;

    if (s->fd < 0 || n > FRMAX)
        return -1;
    tcflush(s->fd, TCIFLUSH);
    while (read(s->fd, in, sizeof in) > 0)
        ;
    f[k++] = 0x7E;
    for (int i = 0; i < n; i++)
        put(f, &k, req[i]);
    put(f, &k, fcs & 0xFF);
    put(f, &k, fcs >> 8);
    f[k++] = 0x7E;
    end = now_ms() + (long)(t ? t : 2000);
    for (int off = 0; off < k;) {
        struct pollfd p = { s->fd, POLLOUT, 0 };
        long left = end - now_ms();
        ssize_t w;
        if (left <= 0 || poll(&p, 1, (int)left) <= 0)
            return -1;
        w = write(s->fd, f + off, k - off);
        if (w < 0 && errno != EAGAIN && errno != EINTR)
            return -1;
        if (w > 0)
            off += w;
    }
    for (;;) {
        struct pollfd p = { s->fd, POLLIN, 0 };
        long left = end - now_ms();
        ssize_t r;
        if (left <= 0)
            return -1;
        r = poll(&p, 1, (int)left);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0)
            return -1;
        r = read(s->fd, in, sizeof in);
        if (r < 0 && (errno == EAGAIN || errno == EINTR))
            continue;
        if (r <= 0)
            return -1;              /* EIO: the other side is gone */
        for (int i = 0; i < r; i++) {
            unsigned char c = in[i];
            if (c == 0x7E) {
                if (gathering && m >= 3 && rsp[0] == req[0] &&
                    crc16(rsp, m - 2) == (rsp[m - 2] | rsp[m - 1] << 8))
                    return m - 2;
                gathering = 1;
                m = esc = 0;
            } else if (!gathering) {
                continue;
            } else if (c == 0x7D) {
                esc = 1;
            } else if (m >= FRMAX) {
                gathering = 0;      /* too long: drop it */
            } else {
                rsp[m++] = esc ? c ^ 0x20 : c;
                esc = 0;
            }
        }
    }
}

void *QLIB_ConnectServer(unsigned int comPort)
{
    char path[32];
    struct termios tio;
    int fd, i = 0;

    snprintf(path, sizeof path, "./COM%u", comPort);
    fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0)
        return NULL;
    if (tcgetattr(fd, &tio) == 0) {
        cfmakeraw(&tio);
        cfsetispeed(&tio, B115200);
        cfsetospeed(&tio, B115200);
        tio.c_cflag |= CLOCAL | CREAD;
        tcsetattr(fd, TCSANOW, &tio);
    }
    for (int k = 0; k < MAXH; k++) {   /* round robin, so a closed handle stays valid a while */
        i = (next_slot + k) % MAXH;
        if (!S[i].used || S[i].fd < 0)
            break;
    }
    if (S[i].used && S[i].fd >= 0) {
        close(fd);
        return NULL;
    }
    free(S[i].nv);
    memset(&S[i], 0, sizeof S[i]);
    S[i].used = 1;
    S[i].fd = fd;
    next_slot = i + 1;
    return (void *)(size_t)(i + 1);
}

unsigned char QLIB_ConfigureTimeOut(void *h, unsigned long id, unsigned long ms)
{
    struct slot *s = get(h);
    id &= 0xFFFFFFFFu;              /* the app passes 32-bit uints */
    ms &= 0xFFFFFFFFu;
    if (!s)
        return 0;
    if (id < 3)
        s->tmo[id] = ms;
    return 1;
}

void QLIB_DisconnectServer(void *h)
{
    struct slot *s = get(h);
    if (s && s->fd >= 0) {
        close(s->fd);
        s->fd = -1;
    }
}

unsigned char QLIB_NV_ClearNVDefinition(void *h)
{
    struct slot *s = get(h);
    if (!s)
        return 0;
    free(s->nv);
    s->nv = NULL;
    s->nnv = 0;
    return 1;
}

unsigned char QLIB_NV_ClearNVValues(void *h)
{
    struct slot *s = get(h);
    if (!s)
        return 0;
    for (int i = 0; i < s->nnv; i++)
        memset(s->nv[i].data, 0, NVLEN);
    return 1;
}

unsigned char QLIB_IsPhoneConnected(void *h)
{
    struct slot *s = get(h);
    unsigned char req[1] = { 0x00 }, rsp[FRMAX];
    return s && xact(s, req, 1, rsp) >= 1;
}

unsigned char QLIB_DIAG_SPC_F(void *h, unsigned char *spc6, unsigned char *result)
{
    struct slot *s = get(h);
    unsigned char req[7] = { 0x41 }, rsp[FRMAX];
    if (!s || !spc6)
        return 0;
    memcpy(req + 1, spc6, 6);
    if (xact(s, req, 7, rsp) < 2)
        return 0;
    if (result)
        *result = rsp[1];
    return 1;
}

unsigned char QLIB_DIAG_CONTROL_F(void *h, int mode)
{
    struct slot *s = get(h);
    unsigned char req[3] = { 0x29, mode & 0xFF, (mode >> 8) & 0xFF }, rsp[FRMAX];
    return s && xact(s, req, 3, rsp) >= 3 && rsp[1] == req[1] && rsp[2] == req[2];
}

static unsigned char nv(void *h, unsigned char cmd, unsigned short item, unsigned char *data,
                        int len, unsigned short *status)
{
    struct slot *s = get(h);
    unsigned char req[5 + NVLEN] = { cmd, item & 0xFF, item >> 8 }, rsp[FRMAX];
    struct nvrec *r = NULL;

    if (!s || len < 0 || len > NVLEN || (len && !data))
        return 0;
    if (len)
        memcpy(req + 3, data, len);
    if (xact(s, req, sizeof req, rsp) < (int)sizeof req || rsp[1] != req[1] || rsp[2] != req[2])
        return 0;
    if (len)
        memcpy(data, rsp + 3, len);
    if (status)
        *status = rsp[3 + NVLEN] | rsp[4 + NVLEN] << 8;
    for (int i = 0; i < s->nnv && !r; i++)
        if (s->nv[i].id == item)
            r = &s->nv[i];
    if (!r && (r = realloc(s->nv, (s->nnv + 1) * sizeof *r))) {
        s->nv = r;
        r = &s->nv[s->nnv++];
        r->id = item;
    }
    if (r)
        memcpy(r->data, rsp + 3, NVLEN);
    return 1;
}

unsigned char QLIB_DIAG_NV_READ_F(void *h, unsigned short item, unsigned char *data, int len,
                                  unsigned short *status)
{
    return nv(h, 0x26, item, data, len, status);
}

unsigned char QLIB_DIAG_NV_WRITE_F(void *h, unsigned short item, unsigned char *data, int len,
                                   unsigned short *status)
{
    return nv(h, 0x27, item, data, len, status);
}
