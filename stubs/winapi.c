/*
 * Stand-in for the Windows API functions that NativeMethods declares (kernel32.dll and
 * shell32.dll), built as libfestplattenwarner-winapi.so and mapped by Mono's <dllmap> in
 * Festplattenwarner.exe.config. It does the real work on this system:
 *   GetStdHandle            the process's stdout (-11) or stderr (-12), NULL when that fd is closed
 *   AttachConsole/AllocConsole  success when stdin, stdout or stderr is a terminal or a pipe
 *   QueryDosDevice          the device mounted at the given mount point (from /proc/self/mounts)
 *   SHQueryRecycleBin       size and item count of the user's freedesktop trash (Trash/files)
 *   SHEmptyRecycleBin       empties that trash (files/ and info/)
 * Strings come in as UTF-16, as CharSet.Unicode marshals them.
 */
#define _XOPEN_SOURCE 700
#include <fcntl.h>
#include <ftw.h>
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static void to_utf8(const uint16_t *in, char *out, size_t max)
{
    size_t n = 0;
    for (; in && *in && n + 4 < max; in++) {
        uint16_t c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

void *GetStdHandle(int which)
{
    int fd = which == -11 ? 1 : which == -12 ? 2 : which == -10 ? 0 : -1;
    if (fd < 0 || fcntl(fd, F_GETFD) == -1) return NULL;
    return (void *)(intptr_t)(fd + 1);
}

static int has_console(void)
{
    for (int fd = 0; fd < 3; fd++) {
        struct stat st;
        if (isatty(fd) || (fstat(fd, &st) == 0 && S_ISFIFO(st.st_mode))) return 1;
    }
    return 0;
}

int AttachConsole(int process_id) { (void)process_id; return has_console(); }
int AllocConsole(void) { return has_console(); }

/* A drive name such as "/home:" or "/home" is looked up as a mount point; the answer is the mounted
 * device followed by two NULs, and the count of characters written, as on Windows. */
unsigned int QueryDosDevice(const uint16_t *device_name, uint16_t *target, int max)
{
    char name[4096];
    to_utf8(device_name, name, sizeof name);
    size_t len = strlen(name);
    if (len > 1 && name[len - 1] == ':') name[--len] = 0;
    FILE *mounts = setmntent("/proc/self/mounts", "r");
    if (!mounts) return 0;
    struct mntent *entry;
    char found[4096] = "";
    while ((entry = getmntent(mounts)) != NULL) {
        if (strcmp(entry->mnt_dir, name) == 0) snprintf(found, sizeof found, "%s", entry->mnt_fsname);
    }
    endmntent(mounts);
    int n = (int)strlen(found);
    if (n == 0 || n + 2 > max) return 0;
    for (int i = 0; i < n; i++) target[i] = (unsigned char)found[i];
    target[n] = 0;
    target[n + 1] = 0;
    return (unsigned int)(n + 2);
}

typedef struct { int cbSize; long long i64Size; long long i64NumItems; } ShQueryRbInfo;

static void trash_dir(char *out, size_t max, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(out, max, "%s/Trash/%s", data, sub);
    else snprintf(out, max, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static long long trash_bytes;
static long long trash_items;

static int count_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)path; (void)flag;
    if (ftw->level == 1) trash_items++;
    if (S_ISREG(st->st_mode) || S_ISLNK(st->st_mode)) trash_bytes += st->st_size;
    return 0;
}

int SHQueryRecycleBin(const uint16_t *root_path, ShQueryRbInfo *info)
{
    (void)root_path;
    char dir[4096];
    trash_dir(dir, sizeof dir, "files");
    trash_bytes = 0;
    trash_items = 0;
    struct stat st;
    if (stat(dir, &st) == 0 && nftw(dir, count_entry, 16, FTW_PHYS) != 0) return -1;
    info->i64Size = trash_bytes;
    info->i64NumItems = trash_items;
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st; (void)flag;
    return ftw->level == 0 ? 0 : remove(path);
}

int SHEmptyRecycleBin(void *hwnd, const uint16_t *root_path, unsigned int flags)
{
    (void)hwnd; (void)root_path; (void)flags;
    const char *subs[] = { "files", "info" };
    for (int i = 0; i < 2; i++) {
        char dir[4096];
        struct stat st;
        trash_dir(dir, sizeof dir, subs[i]);
        if (stat(dir, &st) == 0 && nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS) != 0) return -1;
    }
    return 0;
}
