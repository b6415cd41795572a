/* Stands in for kernel32.dll and advapi32.dll on the stand-in Windows machine ($BMR_MACHINE, see README.md). */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef intptr_t HANDLE;
#define TOKEN ((HANDLE)-4)
#define P 4096

static int fail(int e) { errno = e; return 0; }

/* UTF-16 to UTF-8 */
static void u8(const WCHAR *w, char *o)
{
    size_t i = 0;
    while (w && *w && i < P - 5) {
        uint32_t c = *w++;
        if (c >= 0xD800 && c < 0xDC00 && *w >= 0xDC00 && *w < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*w++ - 0xDC00);
        if (c < 0x80) o[i++] = c;
        else if (c < 0x800) { o[i++] = 0xC0 | c >> 6; o[i++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { o[i++] = 0xE0 | c >> 12; o[i++] = 0x80 | (c >> 6 & 63); o[i++] = 0x80 | (c & 63); }
        else { o[i++] = 0xF0 | c >> 18; o[i++] = 0x80 | (c >> 12 & 63); o[i++] = 0x80 | (c >> 6 & 63); o[i++] = 0x80 | (c & 63); }
    }
    o[i] = 0;
}

static int pre(const char *s, const char *p) { return strncasecmp(s, p, strlen(p)) == 0; }
static int letter(const char *s) { return isalpha((unsigned char)s[0]) && s[1] == ':'; }

/* Windows name -> path in the machine folder (see README.md) */
static void mpath(const char *s, char *o)
{
    const char *m = getenv("BMR_MACHINE") ? getenv("BMR_MACHINE") : ".";
    char *q = NULL;
    int dev = pre(s, "\\\\.\\") || (pre(s, "\\\\?\\") && (pre(s + 4, "Volume{") || pre(s + 4, "GLOBALROOT\\")));
    if (dev || letter(s)) {
        snprintf(o, P, "%s/%s", m, s + (dev ? 4 : 0));
        q = o + strlen(m) + 1;
    } else
        snprintf(o, P, "%s", pre(s, "\\\\?\\") ? s + 4 : s);
    if (q && pre(q, "PhysicalDrive")) memcpy(q, "PhysicalDrive", 13);
    else if (q && pre(q, "Volume{")) for (memcpy(q, "Volume{", 7), q += 7; *q && *q != '}'; q++) *q = tolower((unsigned char)*q);
    else if (q && letter(q)) *q = toupper((unsigned char)*q);
    for (q = o; *q; q++) if (*q == '\\') *q = '/';
    while (q > o + 1 && q[-1] == '/') *--q = 0;
}

/* `X:\` or `\\?\Volume{GUID}[\]` -> "Volume{guid}" in v; returns 0 or a Win32 error */
static int volname(const WCHAR *w, char *v)
{
    char s[P], p[P];
    ssize_t n;
    u8(w, s);
    if (letter(s) && s[2] == '\\' && !s[3]) {
        s[2] = 0;
        mpath(s, p);
        if ((n = readlink(p, s, P - 1)) < 0) return 2;
        s[n] = 0;
        snprintf(v, P, "%s", strrchr(s, '/') ? strrchr(s, '/') + 1 : s);
        return 0;
    }
    if (!pre(s, "\\\\?\\Volume{")) return 87;
    mpath(s, p);
    snprintf(v, P, "%s", strrchr(p, '/') + 1);
    if (strchr(v, '\\') || v[strlen(v) - 1] != '}') return 87;
    strcat(p, ".ini");
    return access(p, F_OK) ? 2 : 0;
}

HANDLE CreateFile(const WCHAR *name, uint32_t access, uint32_t share, void *sa, uint32_t disp, uint32_t flags, HANDLE tmpl)
{
    char s[P], p[P];
    int fd, e;
    u8(name, s);
    mpath(s, p);
    fd = open(p, ((access & 0x50000002) ? O_RDWR : O_RDONLY) | O_CLOEXEC);
    /* an unformatted volume has no folder: its device opens as its facts file */
    if (fd < 0 && errno == ENOENT && strstr(p, "/Volume{") && !strchr(strstr(p, "/Volume{") + 1, '/')) {
        strcat(p, ".ini");
        fd = open(p, O_RDONLY | O_CLOEXEC);
    }
    if (fd >= 0) return fd;
    e = errno;
    errno = e == ENOENT ? 2 : e == ENOTDIR ? 3 : (e == EACCES || e == EPERM || e == EISDIR) ? 5 : 31;
    return -1;
}

static uint64_t rd(const uint8_t *b, int n) { uint64_t v = 0; memcpy(&v, b, n); return v; }
static void wr(uint8_t *b, uint64_t v, int n) { memcpy(b, &v, n); }

static BOOL layout(int fd, uint8_t *out, uint32_t size, uint32_t *ret)
{
    uint8_t s[512] = {0}, h[512] = {0}, *b, *e, *x;
    uint32_t n = 0, max = 4, i, ents, esz = 128, need;
    uint64_t elba = 0, sum = 0;
    int gpt = 0, mbr;
    if (pread(fd, s, 512, 0) < 0) return fail(1);
    mbr = s[510] == 0x55 && s[511] == 0xAA;
    for (i = 0; i < 4; i++) gpt |= s[446 + 16 * i + 4] == 0xEE;
    gpt = gpt && pread(fd, h, 512, 512) > 0 && !memcmp(h, "EFI PART", 8);
    if (gpt) {
        max = ents = rd(h + 80, 4);
        esz = rd(h + 84, 4);
        elba = rd(h + 72, 8);
        if (esz < 128 || ents > 16384) return fail(1);
    }
    if (!(b = calloc(1, 48 + (size_t)max * 144))) return fail(8);
    if (!(e = malloc(esz))) { free(b); return fail(8); }
    wr(b, gpt ? 1 : mbr ? 0 : 2, 4);
    if (gpt) {
        memcpy(b + 8, h + 56, 16);
        wr(b + 24, rd(h + 40, 8) * 512, 8);
        wr(b + 32, (rd(h + 48, 8) - rd(h + 40, 8) + 1) * 512, 8);
        wr(b + 40, ents, 4);
        for (i = 0; i < ents; i++) {
            if (pread(fd, e, esz, elba * 512 + (uint64_t)i * esz) != (ssize_t)esz) break;
            if (!rd(e, 8) && !rd(e + 8, 8)) continue;
            x = b + 48 + n * 144;
            wr(x, 1, 4);
            wr(x + 8, rd(e + 32, 8) * 512, 8);
            wr(x + 16, (rd(e + 40, 8) - rd(e + 32, 8) + 1) * 512, 8);
            wr(x + 24, ++n, 4);
            memcpy(x + 32, e, 32);
            memcpy(x + 64, e + 48, 80);
        }
    } else if (mbr) {
        for (i = 0; i < 128; i++) sum += rd(s + 4 * i, 4);
        wr(b + 8, rd(s + 440, 4), 4);
        wr(b + 12, -(uint32_t)sum, 4); /* CheckSum: two's complement of the sector's dword sum */
        for (i = 0; i < 4; i++) {
            uint8_t *m = s + 446 + 16 * i;
            x = b + 48 + i * 144;
            if (!m[4]) continue;
            wr(x + 8, rd(m + 8, 4) * 512, 8);
            wr(x + 16, rd(m + 12, 4) * 512, 8);
            wr(x + 24, ++n, 4);
            x[32] = m[4];
            x[33] = m[0] == 0x80;
            x[34] = 1;
            wr(x + 36, rd(m + 8, 4), 4);
        }
        n = 4;
    }
    wr(b + 4, n, 4);
    need = 48 + n * 144;
    if (size >= need) memcpy(out, b, need);
    free(e);
    free(b);
    if (size < need) return fail(122);
    if (ret) *ret = need;
    return 1;
}

static int readini(const char *vol_dir, char *buf, char *path)
{
    FILE *f;
    size_t n;
    snprintf(path, P, "%s.ini", vol_dir);
    if (!(f = fopen(path, "r"))) return -1;
    n = fread(buf, 1, P - 1, f);
    buf[n] = 0;
    fclose(f);
    return 0;
}

static long long fact(const char *ini, const char *key)
{
    size_t k = strlen(key);
    for (const char *l = ini; l; l = strchr(l, '\n') ? strchr(l, '\n') + 1 : NULL)
        if (!strncmp(l, key, k) && l[k] == '=') return atoll(l + k + 1);
    return 0;
}

BOOL DeviceIoControl(HANDLE h, uint32_t code, void *in, uint32_t insize, void *out, uint32_t size, uint32_t *ret, void *ov)
{
    char link[64], p[P], ini[P], ip[P];
    ssize_t n;
    uint8_t *o = out;
    if (code == 0x00070050) return layout((int)h, out, size, ret);
    if (code != 0x00560000) return fail(1);
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    if ((n = readlink(link, p, P - 1)) < 0) return fail(6);
    p[n] = 0;
    if (n > 4 && !strcmp(p + n - 4, ".ini")) p[n - 4] = 0;
    if (readini(p, ini, ip)) return fail(1);
    if (size < 32) return fail(122);
    memset(o, 0, 32);
    wr(o, 1, 4);
    wr(o + 8, fact(ini, "Disk"), 4);
    wr(o + 24, fact(ini, "Capacity"), 8);
    if (ret) *ret = 32;
    return 1;
}

BOOL GetVolumeNameForVolumeMountPoint(const WCHAR *mount, WCHAR *buf, uint32_t cch)
{
    char s[2 * P], v[P];
    int e;
    size_t i;
    u8(mount, s);
    if (!letter(s) || s[2] != '\\' || s[3]) return fail(87);
    if ((e = volname(mount, v))) return fail(e);
    snprintf(s, sizeof s, "\\\\?\\%s\\", v);
    if (!buf || cch < strlen(s) + 1) return fail(122);
    for (i = 0; i <= strlen(s); i++) buf[i] = (unsigned char)s[i];
    return 1;
}

BOOL SetVolumeMountPoint(const WCHAR *mount, const WCHAR *volume)
{
    char s[P], v[P], p[P];
    int e;
    u8(mount, s);
    if (!letter(s) || s[2] != '\\' || s[3]) return fail(87);
    u8(volume, v);
    if (!pre(v, "\\\\?\\")) return fail(87);
    if ((e = volname(volume, v))) return fail(e);
    s[2] = 0;
    mpath(s, p);
    if (symlink(v, p)) return fail(errno == EEXIST ? 85 : 5);
    return 1;
}

BOOL DeleteVolumeMountPoint(const WCHAR *mount)
{
    char s[P], p[P];
    u8(mount, s);
    if (!letter(s) || s[2] != '\\' || s[3]) return fail(87);
    s[2] = 0;
    mpath(s, p);
    if (unlink(p)) return fail(errno == ENOENT ? 2 : 5);
    return 1;
}

BOOL SetVolumeLabel(const WCHAR *root, const WCHAR *label)
{
    char v[P], p[2 * P], ip[P], ini[P], lab[P], *l, *nl;
    FILE *f;
    int e, done = 0;
    if ((e = volname(root, v))) return fail(e);
    snprintf(p, sizeof p, "%s/%s", getenv("BMR_MACHINE") ? getenv("BMR_MACHINE") : ".", v);
    if (readini(p, ini, ip)) return fail(2);
    u8(label, lab);
    if (!(f = fopen(ip, "w"))) return fail(5);
    for (l = ini; *l; l = nl) {
        nl = strchr(l, '\n') ? strchr(l, '\n') + 1 : l + strlen(l);
        if (!strncmp(l, "Label=", 6)) { fprintf(f, "Label=%s\n", lab); done = 1; }
        else fwrite(l, 1, nl - l, f);
    }
    if (!done) fprintf(f, "Label=%s\n", lab);
    fclose(f);
    return 1;
}

HANDLE GetCurrentProcess(void) { return -1; }

BOOL CloseHandle(HANDLE h)
{
    if (h == TOKEN || h == -1) return 1;
    return close((int)h) ? fail(6) : 1;
}

BOOL OpenProcessToken(HANDLE proc, uint32_t access, HANDLE *token)
{
    *token = TOKEN;
    return 1;
}

static const uint8_t SYSTEM_SID[12] = {1, 1, 0, 0, 0, 0, 0, 5, 18, 0, 0, 0};

BOOL GetTokenInformation(HANDLE token, int cls, void *buf, uint32_t len, uint32_t *ret)
{
    uint8_t sid[28] = {1, 5, 0, 0, 0, 0, 0, 5, 21};
    uint32_t uid = geteuid(), hdr = 2 * sizeof(void *), need;
    if (token != TOKEN) return fail(6);
    if (cls != 1 && cls != 12) return fail(87);
    if (!uid) memcpy(sid, SYSTEM_SID, 12);
    else { wr(sid + 12, uid, 4); wr(sid + 24, uid, 4); }
    need = cls == 12 ? 4 : hdr + 8 + 4 * sid[1];
    if (ret) *ret = need;
    if (len < need || !buf) return fail(122);
    memset(buf, 0, need);
    if (cls == 12) wr(buf, uid ? 1 : 0, 4);
    else { *(void **)buf = (uint8_t *)buf + hdr; memcpy((uint8_t *)buf + hdr, sid, need - hdr); }
    return 1;
}

BOOL IsWellKnownSid(const void *sid, int type)
{
    return type == 22 && sid && !memcmp(sid, SYSTEM_SID, 12);
}
