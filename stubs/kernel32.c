/* Stand-in for Windows' kernel32 storage calls (drives, volume IOCTLs, raw volume I/O) serving disk image files named by
   REALFAT32_STANDIN_DISKS ("E=/path/usb.img,C=/path/system.img"). Used only under Mono here, mapped for kernel32.dll by a
   <dllmap> in RealFat32.exe.config. Build: gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
typedef uint16_t W; typedef uint32_t U; typedef int64_t Q; typedef uint8_t B;
/* One listed drive: its image, disk number, partition 1 (style 0 MBR, 2 RAW), read-only when no write bit; size<0: image missing */
typedef struct { char path[4096]; int num, style, ro; B type; Q off, len, size; struct stat st; } Disk;
typedef struct { int L, fd, rd, wr, lock; Q pos; Disk d; } H;
static H hs[64];
static int fail(int e) { errno = e; return 0; }
static int ok(void) { errno = 0; return 1; }
static void *bad(int e) { errno = e; return (void *)-1; }
static U le(const B *p) { U v; memcpy(&v, p, 4); return v; }
static Q le64(const B *p) { Q v; memcpy(&v, p, 8); return v; }
static void p32(B *o, U v) { memcpy(o, &v, 4); }
static void p64(B *o, Q v) { memcpy(o, &v, 8); }
static int letter(const W *s) { return s && s[0] < 128 && isalpha(s[0]) && s[1] == ':' ? toupper(s[0]) : 0; }
static int find(int L, Disk *d) {
  const char *e = getenv("REALFAT32_STANDIN_DISKS"); B b[512]; int n = 0, fd;
  for (; e && *e; n++) {
    const char *c = strchr(e, ','); int len = c ? c - e : (int)strlen(e);
    if (len > 2 && e[1] == '=' && toupper(e[0]) == L) {
      memset(d, 0, sizeof *d); snprintf(d->path, sizeof d->path, "%.*s", len - 2, e + 2); d->num = n; d->size = -1;
      if ((fd = open(d->path, O_RDONLY)) < 0) return 1;
      if (!fstat(fd, &d->st)) {
        d->size = d->len = d->st.st_size; d->ro = !(d->st.st_mode & 0222); d->style = 2;
        if (pread(fd, b, 512, 0) == 512 && b[510] == 0x55 && b[511] == 0xAA && !(b[446] & 0x7F) && b[450] && le(b + 458) &&
            ((Q)le(b + 454) + le(b + 458)) * 512 <= d->size) {
          d->style = 0; d->type = b[450]; d->off = (Q)le(b + 454) * 512; d->len = (Q)le(b + 458) * 512; }
      }
      close(fd); return 1; }
    e = c ? c + 1 : NULL; }
  return 0; }
/* Reads the volume's boot sector: 1 FAT32, 2 NTFS, 3 exFAT, 0 other; label (<=11 chars), serial, total and free bytes (-1 unknown) */
static int probe(Disk *d, W *label, U *serial, Q *total, Q *avail) {
  B b[512], c[32768], m[4096]; int fs = 0, fd = open(d->path, O_RDONLY), i, k; Q cb, at, r;
  *total = *avail = -1; *serial = 0; memset(label, 0, 24);
  if (fd < 0 || pread(fd, b, 512, d->off) != 512) goto out;
  if (!memcmp(b + 82, "FAT32   ", 8)) {
    U bps = b[11] | b[12] << 8, res = b[14] | b[15] << 8, fats = b[16] * le(b + 36);
    fs = 1; cb = (Q)bps * b[13]; *serial = le(b + 67); if (!cb) goto out;
    *total = (le(b + 32) - res - fats) / b[13] * cb;
    r = cb < (Q)sizeof c ? cb : (Q)sizeof c;
    if (pread(fd, c, r, d->off + (Q)(res + fats) * bps + (le(b + 44) - 2) * cb) == r) {
      for (i = 0; i < r && c[i]; i += 32) if (c[i] != 0xE5 && (c[i + 11] & 0x1F) == 0x08) { for (k = 0; k < 11; k++) label[k] = c[i + k]; break; }
    } else if (memcmp(b + 71, "NO NAME    ", 11)) for (i = 0; i < 11; i++) label[i] = b[71 + i];
    for (i = 11; i-- && (label[i] == ' ' || !label[i]);) label[i] = 0;
    if (pread(fd, c, 512, d->off + (Q)(b[48] | b[49] << 8) * bps) == 512 && le(c) == 0x41615252 && le(c + 488) != 0xFFFFFFFF)
      *avail = le(c + 488) * cb;
  } else if (!memcmp(b + 3, "NTFS    ", 8)) { fs = 2; *serial = le(b + 72); *total = le64(b + 40) * (b[11] | b[12] << 8); }
  else if (!memcmp(b + 3, "EXFAT   ", 8)) {
    Q heap = d->off + ((Q)le(b + 88) << b[108]); U n = le(b + 92);
    fs = 3; cb = 1LL << (b[108] + b[109]); *serial = le(b + 100); *total = n * cb; r = cb < (Q)sizeof c ? cb : (Q)sizeof c;
    if (pread(fd, c, r, heap + (le(b + 96) - 2) * cb) == r) for (i = 0; i < r && c[i]; i += 32) {
      if (c[i] == 0x83) for (k = 0; k < c[i + 1] && k < 11; k++) label[k] = c[i + 2 + 2 * k] | c[i + 3 + 2 * k] << 8;
      if (c[i] == 0x81 && !(c[i + 1] & 1)) {
        Q left = le64(c + i + 24), used = 0, s; at = heap + (le(c + i + 20) - 2) * cb;
        for (; left > 0; left -= s, at += s) { s = left < (Q)sizeof m ? left : (Q)sizeof m; if (pread(fd, m, s, at) != s) break; for (k = 0; k < s; k++) used += __builtin_popcount(m[k]); }
        if (left <= 0) *avail = (n - used) * cb; }
    }
  }
out: if (fd >= 0) close(fd); return fs; }
static int wput(W *o, U size, const W *s) { U i = 0; for (; s[i]; i++) if (i + 1 >= size) return 0; else o[i] = s[i]; o[i] = 0; return 1; }
U GetLogicalDrives(void) { Disk d; U m = 0; for (int L = 'A'; L <= 'Z'; L++) if (find(L, &d)) m |= 1u << (L - 'A'); errno = 0; return m; }
U GetDriveTypeW(const W *root) { Disk d; int L = letter(root); errno = 0; return L && find(L, &d) ? (L == 'C' ? 3 : 2) : 1; }
U GetWindowsDirectoryW(W *o, U size) { static const W w[] = {'C', ':', '\\', 'W', 'i', 'n', 'd', 'o', 'w', 's', 0}; errno = 0; return o && wput(o, size, w) ? 10 : 11; }
static int volume(const W *root, Disk *d, W *label, U *serial, Q *total, Q *avail) {
  int L = letter(root), fs;
  if (!L || !find(L, d)) return fail(3);
  if (d->size < 0) return fail(21);
  if (!(fs = probe(d, label, serial, total, avail))) return fail(1005);
  return fs; }
int GetVolumeInformationW(const W *root, W *name, U nsize, U *serial, U *maxlen, U *flags, W *fsname, U fsize) {
  static const W names[][6] = {{0}, {'F', 'A', 'T', '3', '2', 0}, {'N', 'T', 'F', 'S', 0}, {'e', 'x', 'F', 'A', 'T', 0}};
  Disk d; W label[12]; U ser; Q t, a; int fs = volume(root, &d, label, &ser, &t, &a);
  if (!fs) return 0;
  if ((name && !wput(name, nsize, label)) || (fsname && !wput(fsname, fsize, names[fs]))) return fail(24);
  if (serial) *serial = ser;
  if (maxlen) *maxlen = 255;
  if (flags) *flags = 0;
  return ok(); }
int GetDiskFreeSpaceExW(const W *root, Q *caller, Q *total, Q *free) {
  Disk d; W label[12]; U ser; Q t, a;
  if (!volume(root, &d, label, &ser, &t, &a)) return 0;
  if (t < 0 || a < 0) return fail(50);
  if (caller) *caller = a;
  if (total) *total = t;
  if (free) *free = a;
  return ok(); }
void *CreateFileW(const W *p, U access, U share, void *sa, U disp, U flags, void *tmpl) {
  Disk d; int i, L, fd, rd = (access & 0x80000001) != 0, wr = (access & 0x40000002) != 0;
  if (!p || p[0] != '\\' || p[1] != '\\' || p[2] != '.' || p[3] != '\\' || !(L = letter(p + 4)) || p[6] || !find(L, &d)) return bad(2);
  if (d.size < 0) return bad(21);
  if ((rd || wr) && geteuid()) return bad(5);
  if (wr && d.ro) return bad(19);
  for (i = 0; i < 64 && hs[i].L; i++);
  if (i == 64) return bad(4);
  if ((fd = open(d.path, wr ? O_RDWR : O_RDONLY)) < 0) return bad(errno == EACCES ? 5 : 21);
  hs[i] = (H){.L = L, .fd = fd, .rd = rd, .wr = wr, .d = d}; errno = 0;
  return (void *)(intptr_t)(i + 1); }
static H *get(void *h) { intptr_t i = (intptr_t)h - 1; return i >= 0 && i < 64 && hs[i].L ? &hs[i] : NULL; }
int CloseHandle(void *h) { H *x = get(h); if (!x) return fail(6); close(x->fd); x->L = 0; return ok(); }
int DeviceIoControl(void *h, U code, B *in, U isz, B *out, U osz, U *ret, void *ov) {
  B o[1024] = {0}; H *x = get(h); Disk *d; U n = 0; int i; const char *base;
  if (!x) return fail(6);
  d = &x->d;
  switch (code) {
  case 0x2D1080: p32(o, 7); p32(o + 4, d->num); p32(o + 8, d->style == 0); n = 12; break;
  case 0x70048: p32(o, d->style); p64(o + 8, d->off); p64(o + 16, d->len); p32(o + 24, d->style == 0);
    if (!d->style) { o[32] = d->type; o[34] = 1; p32(o + 36, d->off / 512); }
    n = 144; break;
  case 0x700A0: p64(o, d->size / (255 * 63 * 512)); p32(o + 8, x->L == 'C' ? 12 : 11); p32(o + 12, 255); p32(o + 16, 63); p32(o + 20, 512); p64(o + 24, d->size); n = 32; break;
  case 0x2D1400:
    if (isz < 12 || le(in) || le(in + 4)) return fail(87);
    base = strrchr(d->path, '/'); base = base ? base + 1 : d->path;
    n = 40; p32(o + 12, n); n += sprintf((char *)o + n, "Standin") + 1;
    p32(o + 16, n); n += sprintf((char *)o + n, "Disk %.200s", base) + 1;
    p32(o + 24, n); n += sprintf((char *)o + n, "%lx%lx", (unsigned long)d->st.st_dev, (unsigned long)d->st.st_ino) + 1;
    p32(o, 40); p32(o + 4, n); o[10] = x->L != 'C'; p32(o + 28, x->L == 'C' ? 11 : 7); break;
  case 0x70024: if (d->ro) return fail(19); break;
  case 0x90018: for (i = 0; i < 64; i++) if (hs[i].L == x->L && hs[i].lock) return fail(5);
    x->lock = 1; break;
  case 0x9001C: if (!x->lock) return fail(158);
    x->lock = 0; break;
  case 0x90020: case 0x70140: break;
  case 0x7C008:
    if (!x->wr) return fail(5);
    if (d->style || isz < 1) return fail(87);
    if (pwrite(x->fd, in, 1, 450) != 1) return fail(1117);
    d->type = in[0]; break;
  default: return fail(1); }
  if (osz < n) return fail(122);
  if (n) memcpy(out, o, n);
  if (ret) *ret = n;
  return ok(); }
int SetFilePointerEx(void *h, Q dist, Q *pos, U method) {
  H *x = get(h); Q p;
  if (!x) return fail(6);
  if (method > 2) return fail(87);
  p = (method == 1 ? x->pos : method == 2 ? x->d.len : 0) + dist;
  if (p < 0) return fail(131);
  x->pos = p; if (pos) *pos = p;
  return ok(); }
static int rw(void *h, B *buf, U n, U *done, int w) {
  H *x = get(h); ssize_t r;
  if (done) *done = 0;
  if (!x) return fail(6);
  if (!(w ? x->wr : x->rd)) return fail(5);
  if (x->pos % 512 || n % 512 || x->pos + n > x->d.len) return fail(87);
  r = w ? pwrite(x->fd, buf, n, x->d.off + x->pos) : pread(x->fd, buf, n, x->d.off + x->pos);
  if (r != (ssize_t)n) return fail(1117);
  x->pos += n; if (done) *done = n;
  return ok(); }
int ReadFile(void *h, B *buf, U n, U *done, void *ov) { return rw(h, buf, n, done, 0); }
int WriteFile(void *h, B *buf, U n, U *done, void *ov) { return rw(h, buf, n, done, 1); }
