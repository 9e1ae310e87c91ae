/* Stand-in for the kernel32.dll calls of the device library's NativeMethods (GetDiskFreeSpaceEx,
 * CopyFileEx, GetVolumeNameForVolumeMountPoint, CreateFile, DeviceIoControl, CloseHandle) over POSIX.
 * Paths take '\' or '/' and are matched without regard to case, as on Windows. A folder holding a
 * file ".capacity" (decimal bytes) is a volume of that size: its free space is the size less the
 * files under it. Eject renames the volume folder to "<folder>.ejected" (the unit leaves its drive).
 * Errors are returned through errno, which Mono reads as the last Win32 error. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_WRITE_FAULT 29
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_INVALID_NAME 123
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_REQUEST_ABORTED 1235
#define ERROR_NOT_A_REPARSE_POINT 4390
#define FSCTL_LOCK_VOLUME 0x00090018
#define FSCTL_DISMOUNT_VOLUME 0x00090020
#define IOCTL_STORAGE_MEDIA_REMOVAL 0x002D4804
#define IOCTL_STORAGE_EJECT_MEDIA 0x002D4808
#define VOLUME_PREFIX "\\\\?\\Volume{"

typedef uint32_t (*progress_routine)(int64_t, int64_t, int64_t, int64_t, uint32_t, uint32_t, void *, void *, void *);
static int fail(int code) { errno = code; return 0; }

/* Windows path -> POSIX path, each existing component matched ignoring case. */
static void fix_path(const char *in, char *out)
{
    char tmp[PATH_MAX];
    snprintf(tmp, sizeof tmp, "%s", in);
    for (char *p = tmp; *p; p++) if (*p == '\\') *p = '/';
    out[0] = 0;
    if (tmp[0] == '/') strcpy(out, "/");
    for (char *save, *part = strtok_r(tmp, "/", &save); part; part = strtok_r(NULL, "/", &save)) {
        size_t n = strlen(out);
        snprintf(out + n, PATH_MAX - n, "%s%s", (n && out[n - 1] != '/') ? "/" : "", part);
        struct stat st;
        if (stat(out, &st) == 0) continue;
        out[n] = 0;
        DIR *d = opendir(n ? out : ".");
        struct dirent *e;
        const char *name = part;
        while (d && (e = readdir(d))) if (!strcasecmp(e->d_name, part)) { name = e->d_name; break; }
        snprintf(out + n, PATH_MAX - n, "%s%s", (n && out[n - 1] != '/') ? "/" : "", name);
        if (d) closedir(d);
    }
}

/* The nearest folder at or above path holding ".capacity"; its size, or -1. */
static long long volume_of(const char *path, char *root)
{
    char p[PATH_MAX], f[PATH_MAX + 16];
    if (!realpath(path, p)) return -1;
    for (;;) {
        snprintf(f, sizeof f, "%s/.capacity", p);
        FILE *c = fopen(f, "r");
        if (c) {
            long long size = -1;
            if (fscanf(c, "%lld", &size) != 1) size = -1;
            fclose(c);
            if (root) strcpy(root, p);
            return size;
        }
        char *slash = strrchr(p, '/');
        if (!slash || slash == p) return -1;
        *slash = 0;
    }
}

static long long used_bytes(const char *dir)
{
    long long sum = 0;
    DIR *d = opendir(dir);
    struct dirent *e;
    char p[PATH_MAX];
    struct stat st;
    while (d && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..") || !strcmp(e->d_name, ".capacity")) continue;
        snprintf(p, sizeof p, "%s/%s", dir, e->d_name);
        if (lstat(p, &st)) continue;
        sum += S_ISDIR(st.st_mode) ? used_bytes(p) : st.st_size;
    }
    if (d) closedir(d);
    return sum;
}

/* Free bytes of the volume holding path, or -1 when the path does not exist. */
static long long free_bytes(const char *path, unsigned long long *total)
{
    char root[PATH_MAX];
    struct statvfs v;
    long long cap = volume_of(path, root);
    if (cap >= 0) {
        long long left = cap - used_bytes(root);
        if (total) *total = cap;
        return left < 0 ? 0 : left;
    }
    if (statvfs(path, &v)) return -1;
    if (total) *total = (unsigned long long)v.f_blocks * v.f_frsize;
    return (long long)v.f_bavail * v.f_frsize;
}

int GetDiskFreeSpaceEx(const char *dir, uint64_t *avail, uint64_t *total, uint64_t *totalFree)
{
    char p[PATH_MAX];
    unsigned long long t = 0;
    fix_path(dir ? dir : ".", p);
    long long f = free_bytes(p, &t);
    if (f < 0) return fail(ERROR_PATH_NOT_FOUND);
    if (avail) *avail = f;
    if (total) *total = t;
    if (totalFree) *totalFree = f;
    return 1;
}

int CopyFileEx(const char *src, const char *dst, progress_routine progress, void *data, int32_t *cancel, uint32_t flags)
{
    char s[PATH_MAX], d[PATH_MAX], dir[PATH_MAX];
    struct stat ss, ds;
    fix_path(src, s);
    fix_path(dst, d);
    int in = open(s, O_RDONLY);
    if (in < 0 || fstat(in, &ss) || S_ISDIR(ss.st_mode)) {
        if (in >= 0) close(in);
        return fail(ERROR_FILE_NOT_FOUND);
    }
    int exists = stat(d, &ds) == 0;
    snprintf(dir, sizeof dir, "%s", d);
    char *slash = strrchr(dir, '/');
    if (slash) *(slash == dir ? slash + 1 : slash) = 0; else strcpy(dir, ".");
    long long room = free_bytes(dir, NULL);
    if (room < 0) { close(in); return fail(ERROR_PATH_NOT_FOUND); }
    if (room + (exists ? ds.st_size : 0) < ss.st_size) { close(in); return fail(ERROR_DISK_FULL); }
    int out = open(d, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    if (out < 0) { close(in); return fail(ERROR_ACCESS_DENIED); }
    int64_t done = 0, total = ss.st_size;
    uint32_t reason = 1, result = 0; /* CALLBACK_STREAM_SWITCH first, then CALLBACK_CHUNK_FINISHED */
    char buf[65536];
    ssize_t n = 0;
    for (;;) {
        if (progress && result != 3) {
            result = progress(total, done, total, done, 1, reason, (void *)(intptr_t)in, (void *)(intptr_t)out, data);
            reason = 0;
        }
        if ((cancel && *cancel) || result == 1 || result == 2) {
            close(in); close(out);
            if (result != 2) unlink(d);
            return fail(ERROR_REQUEST_ABORTED);
        }
        if (done == total) break;
        n = read(in, buf, sizeof buf);
        if (n <= 0 || write(out, buf, n) != n) { close(in); close(out); unlink(d); return fail(ERROR_WRITE_FAULT); }
        done += n;
    }
    close(in);
    close(out);
    return 1;
}

int GetVolumeNameForVolumeMountPoint(const char *mount, char *name, int size)
{
    char p[PATH_MAX], parent[PATH_MAX + 4];
    struct stat st, pst;
    size_t len = strlen(mount);
    if (!len || (mount[len - 1] != '\\' && mount[len - 1] != '/')) return fail(ERROR_INVALID_NAME);
    fix_path(mount, p);
    if (stat(p, &st) || !S_ISDIR(st.st_mode)) return fail(ERROR_FILE_NOT_FOUND);
    snprintf(parent, sizeof parent, "%s/..", p);
    char root[PATH_MAX], real[PATH_MAX];
    int isVolume = (volume_of(p, root) >= 0 && realpath(p, real) && !strcmp(root, real))
                   || stat(parent, &pst) || pst.st_dev != st.st_dev || pst.st_ino == st.st_ino;
    if (!isVolume) return fail(ERROR_NOT_A_REPARSE_POINT);
    if (!realpath(p, real)) return fail(ERROR_PATH_NOT_FOUND);
    if (snprintf(name, size, "%s%s}\\", VOLUME_PREFIX, real) >= size) return fail(ERROR_FILENAME_EXCED_RANGE);
    return 1;
}

/* Open handles: a descriptor, its path, and the volume state set through DeviceIoControl. */
#define MAX_HANDLES 64
#define HANDLE_BASE 0x100
static struct { int fd, locked, prevent; char path[PATH_MAX]; } handles[MAX_HANDLES];
static int used[MAX_HANDLES];

static int slot_of(void *h)
{
    intptr_t i = (intptr_t)h - HANDLE_BASE;
    return (i >= 0 && i < MAX_HANDLES && used[i]) ? (int)i : -1;
}

void *CreateFile(const char *name, int access, int share, void *sa, int disposition, int flags, void *tmpl)
{
    char p[PATH_MAX];
    size_t pre = strlen(VOLUME_PREFIX), len = strlen(name);
    /* Only the volume names of GetVolumeNameForVolumeMountPoint are opened. */
    if (strncmp(name, VOLUME_PREFIX, pre) || len <= pre || name[len - 1] != '}') {
        errno = ERROR_INVALID_PARAMETER;
        return (void *)(intptr_t)-1;
    }
    snprintf(p, sizeof p, "%.*s", (int)(len - pre - 1), name + pre);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (used[i]) continue;
        int fd = open(p, O_RDONLY);
        if (fd < 0) { errno = ERROR_FILE_NOT_FOUND; return (void *)(intptr_t)-1; }
        used[i] = 1;
        handles[i].fd = fd;
        handles[i].locked = handles[i].prevent = 0;
        snprintf(handles[i].path, PATH_MAX, "%s", p);
        return (void *)(intptr_t)(HANDLE_BASE + i);
    }
    errno = ERROR_ACCESS_DENIED;
    return (void *)(intptr_t)-1;
}

/* True when this process holds a file open under dir (other than the handle's own descriptor). */
static int files_open_under(const char *dir, int own)
{
    DIR *d = opendir("/proc/self/fd");
    struct dirent *e;
    char link[300], target[PATH_MAX];
    size_t n = strlen(dir);
    int found = 0;
    while (d && !found && (e = readdir(d))) {
        int fd = atoi(e->d_name);
        if (e->d_name[0] == '.' || fd == own || fd == dirfd(d)) continue;
        snprintf(link, sizeof link, "/proc/self/fd/%s", e->d_name);
        ssize_t len = readlink(link, target, sizeof target - 1);
        if (len <= 0) continue;
        target[len] = 0;
        found = !strncmp(target, dir, n) && (target[n] == '/' || target[n] == 0);
    }
    if (d) closedir(d);
    return found;
}

int DeviceIoControl(void *h, int code, void *in, int inSize, void **out, int outSize, int *returned, void *overlapped)
{
    int i = slot_of(h);
    if (i < 0) return fail(ERROR_INVALID_HANDLE);
    if (returned) *returned = 0;
    switch (code) {
    case FSCTL_LOCK_VOLUME:
        if (files_open_under(handles[i].path, handles[i].fd) || flock(handles[i].fd, LOCK_EX | LOCK_NB))
            return fail(ERROR_ACCESS_DENIED);
        handles[i].locked = 1;
        return 1;
    case FSCTL_DISMOUNT_VOLUME:
        return handles[i].locked ? 1 : fail(ERROR_ACCESS_DENIED);
    case IOCTL_STORAGE_MEDIA_REMOVAL:
        if (!in || inSize < 1) return fail(ERROR_INVALID_PARAMETER);
        handles[i].prevent = *(unsigned char *)in != 0;
        return 1;
    case IOCTL_STORAGE_EJECT_MEDIA: {
        char gone[PATH_MAX + 16];
        if (handles[i].prevent || !handles[i].locked) return fail(ERROR_ACCESS_DENIED);
        snprintf(gone, sizeof gone, "%s.ejected", handles[i].path);
        return rename(handles[i].path, gone) ? fail(ERROR_ACCESS_DENIED) : 1;
    }
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

int CloseHandle(void *h)
{
    int i = slot_of(h);
    if (i < 0) return fail(ERROR_INVALID_HANDLE);
    flock(handles[i].fd, LOCK_UN);
    close(handles[i].fd);
    used[i] = 0;
    return 1;
}
