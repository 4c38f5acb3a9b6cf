/*
 * Stand-in for CalveVia.dll, the native library that links a PC to handheld devices ("targets").
 * Neither the library nor the devices can be had here: each device is a folder below the folder
 * named by the environment variable CALVEVIA_TARGETS (else ./targets), and each service does its
 * work on that folder. stubs/stubs.targets builds it with gcc beside the tests and the example.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

#define CALVEVIA_BASECODE 0xCA10000
enum {
    CALVEVIA_SUCCESS = 0,
    CALVEVIA_FAILURE = 1,
    CALVEVIA_STATUS_NOT_INITIALIZED = CALVEVIA_BASECODE + 0x3,
    CALVEVIA_STATUS_NULL_ARG = CALVEVIA_BASECODE + 0x4,
    CALVEVIA_STATUS_INVALID_ARG = CALVEVIA_BASECODE + 0x5,
    CALVEVIA_LOG_DATANOTAVAILABLE = CALVEVIA_BASECODE + 0x13,
    CALVEVIA_BAD_BTIL_CONNECTION = CALVEVIA_BASECODE + 0x14,
    CALVEVIA_BAD_GW_CONNECTION = CALVEVIA_BASECODE + 0x16,
    CALVEVIA_MODULE_MODULENOTFOUND = CALVEVIA_BASECODE + 0x17,
    CALVEVIA_MODULE_UNINSTALLATIONFAILED = CALVEVIA_BASECODE + 0x18,
    CALVEVIA_MODULE_REGISTERMODULE_FAILED = CALVEVIA_BASECODE + 0x1B,
    CALVEVIA_BAD_PCFILEORFOLDERPATH = CALVEVIA_BASECODE + 0x1F,
    CALVEVIA_MODULE_PACKAGEEXTRACTIONFAILED = CALVEVIA_BASECODE + 0x20,
    CALVEVIA_FILE_BAD_TARGETFILETPATH = CALVEVIA_BASECODE + 0x21,
    CALVEVIA_FILE_BAD_TARGETFOLDERTPATH = CALVEVIA_BASECODE + 0x23,
    CALVEVIA_FILE_BAD_PCFILETPATH = CALVEVIA_BASECODE + 0x24,
    CALVEVIA_FILE_BAD_PCFOLDERPATH = CALVEVIA_BASECODE + 0x25,
    CALVEVIA_FILE_TARGETFILE_ALREADYEXIST = CALVEVIA_BASECODE + 0x26,
    CALVEVIA_FILE_TARGETFOLDER_ALREADYEXIST = CALVEVIA_BASECODE + 0x27,
    CALVEVIA_TARGET_NOT_CONNECTED = CALVEVIA_BASECODE + 0x29,
    CALVEVIA_INVALID_FEATURE_NAME = CALVEVIA_BASECODE + 0x2A,
    CALVEVIA_FEATURE_NOT_INSTALLED = CALVEVIA_BASECODE + 0x2B,
    CALVEVIA_BADTARGETID = 0x93A0C09,
    SYSTEMEXTENSION_STATUS_APPNOTRUNNING = 0x44
};

#define FEATURE_VERSION "1.0.0"
#define EVT_KEY 0x100
#define EVT_KEY_PRESS 0x101
#define EVT_KEY_RELEASE 0x102
#define SCREEN_WIDTH 176
#define SCREEN_HEIGHT 220
#define SCREEN_PITCH 352
#define MAX_TARGETS 64
#define MAX_APPLETS 32
enum { APPLET_RUNNING = 1, APPLET_SUSPENDED = 2 };

typedef int (*progress_callback)(uint32_t target, void *user, uint32_t percent, const char *message);
typedef void (*status_callback)(uint32_t target);
typedef void (*log_callback)(uint32_t target, uint32_t message, uint32_t size, uint32_t user);
typedef void (*screen_callback)(void *user, uint32_t target, uint32_t screen, void *info);

struct applet { uint32_t cls, flags, start, state; unsigned long order; };
struct bitmap_info { uint32_t size, width, height, format, pitch, rotation, byteperpixel; };
struct target {
    char name[NAME_MAX + 1], uid[32];
    int connected, unreported, logging, napplets, nprograms;
    struct applet applets[MAX_APPLETS];
    uint32_t programs[MAX_APPLETS], log_user, nlines;
    char **lines;
    log_callback log;
    screen_callback screen;
    void *screen_user;
};
struct tlv { char *data; uint32_t len, count; };

static int initialized;
static char root[PATH_MAX];
static struct target targets[MAX_TARGETS];
static uint32_t ntargets, target_ids[MAX_TARGETS], connected_ids[MAX_TARGETS];
static status_callback status_report;
static uint32_t *status_target;
static unsigned long ticks;
static uint32_t next_program = 1;
static uint64_t size_below;

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }
static int no_dots(const struct dirent *e) { return strcmp(e->d_name, ".") && strcmp(e->d_name, ".."); }
static int is_dir(const char *path) { struct stat s; return !stat(path, &s) && S_ISDIR(s.st_mode); }
static int is_file(const char *path) { struct stat s; return !stat(path, &s) && S_ISREG(s.st_mode); }
static const char *base_name(const char *path) { const char *s = strrchr(path, '/'); return s ? s + 1 : path; }
static const char *collection_of(const char *collection) { return collection ? collection : "default"; }

/* The children of dir in name order (only its folders when folders_only), or -1. */
static int children(const char *dir, struct dirent ***list, int folders_only)
{
    int n = scandir(dir, list, no_dots, by_name), kept = 0;
    for (int i = 0; i < n; i++) {
        char path[PATH_MAX];
        snprintf(path, sizeof path, "%s/%s", dir, (*list)[i]->d_name);
        if (!folders_only || is_dir(path)) (*list)[kept++] = (*list)[i];
        else free((*list)[i]);
    }
    return n < 0 ? -1 : kept;
}

static void free_list(struct dirent **list, int n)
{
    for (int i = 0; i < n; i++) free(list[i]);
    if (n >= 0) free(list);
}

static int remove_one(const char *path, const struct stat *s, int flag, struct FTW *f) { return remove(path); }
static int remove_tree(const char *path) { return nftw(path, remove_one, 16, FTW_DEPTH | FTW_PHYS); }
static int add_size(const char *path, const struct stat *s, int flag, struct FTW *f)
{
    if (flag == FTW_F) size_below += s->st_size;
    return 0;
}

/* Makes the folder path and its parents; nonzero when it can't. */
static int make_dirs(char *path)
{
    for (char *s = strchr(path + 1, '/'); s; s = strchr(s + 1, '/')) {
        *s = 0;
        mkdir(path, 0777);
        *s = '/';
    }
    return mkdir(path, 0777) && errno != EEXIST;
}

static int find(uint32_t id, int must_be_connected, struct target **t)
{
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    if (id < 1 || id > ntargets) return CALVEVIA_BADTARGETID;
    *t = &targets[id - 1];
    return must_be_connected && !(*t)->connected ? CALVEVIA_TARGET_NOT_CONNECTED : CALVEVIA_SUCCESS;
}

static void on_device(struct target *t, const char *path, char *out)
{
    snprintf(out, PATH_MAX, "%s/%s/%s", root, t->name, path + (path[0] == '/'));
}

/* Finds a connected target and puts the PC path of its device path into out. */
static int device_path(uint32_t id, const char *path, char *out)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (!status) on_device(t, path, out);
    return status;
}

/* Copies len bytes into the caller's buffer of *size bytes; *size gets the size needed or used. */
static int put(void *buffer, uint32_t *size, const void *data, uint32_t len)
{
    if (!size) return CALVEVIA_STATUS_NULL_ARG;
    int status = !buffer || *size < len ? CALVEVIA_STATUS_INVALID_ARG : CALVEVIA_SUCCESS;
    if (!status && len) memcpy(buffer, data, len);
    *size = len;
    return status;
}

static int put_text(void *buffer, uint32_t *size, const char *text) { return put(buffer, size, text, strlen(text) + 1); }

static void add(struct tlv *list, uint32_t type, const void *value, uint32_t len)
{
    list->data = realloc(list->data, list->len + 8 + len);
    memcpy(list->data + list->len, &type, 4);
    memcpy(list->data + list->len + 4, &len, 4);
    memcpy(list->data + list->len + 8, value, len);
    list->len += 8 + len;
    list->count++;
}

static void add_text(struct tlv *list, uint32_t type, const char *text) { add(list, type, text, strlen(text) + 1); }

static int put_list(struct tlv *list, void *buffer, uint32_t *size, uint32_t *count)
{
    int status = count ? put(buffer, size, list->data, list->len) : CALVEVIA_STATUS_NULL_ARG;
    if (count) *count = list->count;
    free(list->data);
    return status;
}

/* Session */

int CalveVia_UninitializeTargetManagement(void)
{
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    for (uint32_t i = 0; i < ntargets; i++) {
        for (uint32_t j = 0; j < targets[i].nlines; j++) free(targets[i].lines[j]);
        free(targets[i].lines);
    }
    memset(targets, 0, sizeof targets);
    ntargets = 0;
    initialized = 0;
    status_report = NULL;
    status_target = NULL;
    return CALVEVIA_SUCCESS;
}

int CalveVia_InitializeTargetManagement(void)
{
    struct dirent **list;
    const char *dir = getenv("CALVEVIA_TARGETS");
    CalveVia_UninitializeTargetManagement();
    int n = realpath(dir ? dir : "targets", root) ? children(root, &list, 1) : -1;
    if (n < 0) return CALVEVIA_FAILURE;
    for (ntargets = 0; ntargets < (uint32_t)n && ntargets < MAX_TARGETS; ntargets++) {
        snprintf(targets[ntargets].name, sizeof targets[ntargets].name, "%s", list[ntargets]->d_name);
        snprintf(targets[ntargets].uid, sizeof targets[ntargets].uid, "%llx", (unsigned long long)list[ntargets]->d_ino);
        target_ids[ntargets] = ntargets + 1;
    }
    free_list(list, n);
    initialized = 1;
    return CALVEVIA_SUCCESS;
}

/* Find targets */

int CalveVia_GetTargets(uint32_t **ids, uint32_t *count)
{
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    if (!ids || !count) return CALVEVIA_STATUS_NULL_ARG;
    *ids = target_ids;
    *count = ntargets;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetConnectedTargets(uint32_t **ids, uint32_t *count)
{
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    if (!ids || !count) return CALVEVIA_STATUS_NULL_ARG;
    *count = 0;
    for (uint32_t i = 0; i < ntargets; i++)
        if (targets[i].connected) connected_ids[(*count)++] = i + 1;
    *ids = connected_ids;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetTargetsInfo(void *buffer, uint32_t *size)
{
    struct tlv list = {0};
    uint32_t count;
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    for (uint32_t i = 0; i < ntargets; i++) add_text(&list, i + 1, targets[i].name);
    return put_list(&list, buffer, size, &count);
}

int CalveVia_GetTargetInfo(uint32_t id, void *buffer, uint32_t *size)
{
    struct target *t;
    struct tlv list = {0};
    uint32_t count;
    int status = find(id, 0, &t);
    if (status) return status;
    add_text(&list, id, t->name);
    return put_list(&list, buffer, size, &count);
}

int CalveVia_GetTargetName(uint32_t id, char *buffer, uint32_t *size)
{
    struct target *t;
    int status = find(id, 0, &t);
    return status ? status : put_text(buffer, size, t->name);
}

int CalveVia_GetTargetUniqueIdentifier(uint32_t id, char *buffer, uint32_t *size)
{
    struct target *t;
    int status = find(id, 0, &t);
    return status ? status : put_text(buffer, size, t->uid);
}

static int target_from(const char *text, int by_uid, uint32_t *handle)
{
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    if (!handle) return CALVEVIA_STATUS_NULL_ARG;
    for (uint32_t i = 0; i < ntargets; i++)
        if (text && !strcmp(text, by_uid ? targets[i].uid : targets[i].name)) {
            *handle = i + 1;
            return CALVEVIA_SUCCESS;
        }
    return CALVEVIA_BADTARGETID;
}

int CalveVia_GetTargetHandleFromName(const char *name, uint32_t *handle) { return target_from(name, 0, handle); }
int CalveVia_GetTargetHandleFromUniqueId(const char *uid, uint32_t *handle) { return target_from(uid, 1, handle); }

/* Connect */

static int set_connection(uint32_t id, int connected, int reset)
{
    struct target *t;
    int status = find(id, 0, &t);
    if (status) return status;
    t->connected = connected;
    if (reset) t->napplets = t->nprograms = 0;
    if (!t->unreported) {
        if (status_target) *status_target = id;
        if (status_report) status_report(id);
    }
    return CALVEVIA_SUCCESS;
}

int CalveVia_EstablishConnection(uint32_t id) { return set_connection(id, 1, 0); }
int CalveVia_ReleaseTarget(uint32_t id) { return set_connection(id, 0, 0); }
int CalveVia_ResetTarget(uint32_t id) { return set_connection(id, 0, 1); }

static int connection_handle(uint32_t id, uint32_t *handle, uint32_t base, int bad_connection)
{
    struct target *t;
    int status = find(id, 0, &t);
    if (status) return status;
    if (!t->connected) return bad_connection;
    if (!handle) return CALVEVIA_STATUS_NULL_ARG;
    *handle = base + id;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetGatewayHandle(uint32_t id, uint32_t *handle) { return connection_handle(id, handle, 0x1000, CALVEVIA_BAD_GW_CONNECTION); }
int CalveVia_GetBTILHandle(uint32_t id, uint32_t *handle) { return connection_handle(id, handle, 0x2000, CALVEVIA_BAD_BTIL_CONNECTION); }

int CalveVia_RegisterTargetStatusCallback(status_callback callback, uint32_t *target)
{
    if (!initialized) return CALVEVIA_STATUS_NOT_INITIALIZED;
    status_report = callback;
    status_target = target;
    for (uint32_t i = 0; i < ntargets; i++) targets[i].unreported = 0;
    return CALVEVIA_SUCCESS;
}

int CalveVia_UnregisterTargetStatusCallback(uint32_t id)
{
    struct target *t;
    int status = find(id, 0, &t);
    if (!status) t->unreported = 1;
    return status;
}

/* Move files */

/* Copies a file, reporting the percent done after each block; nonzero when it fails. */
static int copy_file(uint32_t id, const char *from, const char *to, progress_callback progress, void *user)
{
    struct stat s;
    char block[65536];
    size_t n, done = 0;
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    int failed = !out || fstat(fileno(in), &s);
    while (!failed) {
        n = fread(block, 1, sizeof block, in);
        failed = fwrite(block, 1, n, out) != n;
        done += n;
        if (progress) progress(id, user, s.st_size ? done * 100 / s.st_size : 100, base_name(from));
        if (n < sizeof block) break;
    }
    if (out && fclose(out)) failed = 1;
    if (in) fclose(in);
    return failed;
}

static int copy_dir(uint32_t id, const char *from, const char *to, progress_callback progress, void *user)
{
    struct dirent **list;
    int n = children(from, &list, 0), failed = n < 0 || (mkdir(to, 0777) && errno != EEXIST);
    for (int i = 0; i < n && !failed; i++) {
        char source[PATH_MAX], dest[PATH_MAX];
        snprintf(source, sizeof source, "%s/%s", from, list[i]->d_name);
        snprintf(dest, sizeof dest, "%s/%s", to, list[i]->d_name);
        failed = (is_dir(source) ? copy_dir : copy_file)(id, source, dest, progress, user);
    }
    free_list(list, n);
    return failed;
}

/* Copies or moves a file or folder between the PC and a device, or within the device. */
static int transfer(uint32_t id, const char *from, int from_device, const char *to, int to_device,
                    int folder, int move, int overwrite, progress_callback progress, void *user)
{
    struct target *t;
    char source[PATH_MAX], dest[PATH_MAX];
    int status = find(id, 1, &t);
    if (status) return status;
    if (from_device) on_device(t, from, source);
    else snprintf(source, sizeof source, "%s", from);
    if (to_device) on_device(t, to, dest);
    else snprintf(dest, sizeof dest, "%s", to);
    if (folder ? !is_dir(source) : !is_file(source))
        return from_device ? (folder ? CALVEVIA_FILE_BAD_TARGETFOLDERTPATH : CALVEVIA_FILE_BAD_TARGETFILETPATH)
                           : (folder ? CALVEVIA_FILE_BAD_PCFOLDERPATH : CALVEVIA_FILE_BAD_PCFILETPATH);
    if (!overwrite && !access(dest, F_OK))
        return folder ? CALVEVIA_FILE_TARGETFOLDER_ALREADYEXIST : CALVEVIA_FILE_TARGETFILE_ALREADYEXIST;
    if (!move) return (folder ? copy_dir : copy_file)(id, source, dest, progress, user) ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
    if (folder) remove_tree(dest);
    if (rename(source, dest)) return CALVEVIA_FAILURE;
    if (progress) progress(id, user, 100, base_name(source));
    return CALVEVIA_SUCCESS;
}

#define TRANSFER(name, from_device, to_device, folder, move) \
    int CalveVia_##name(uint32_t id, const char *from, const char *to, int overwrite, progress_callback progress, void *user) \
    { \
        return transfer(id, from, from_device, to, to_device, folder, move, overwrite, progress, user); \
    }
TRANSFER(CopyFileToTarget, 0, 1, 0, 0)
TRANSFER(CopyFileFromTarget, 1, 0, 0, 0)
TRANSFER(CopyFileWithInTarget, 1, 1, 0, 0)
TRANSFER(MoveFile, 1, 1, 0, 1)
TRANSFER(CopyDirToTarget, 0, 1, 1, 0)
TRANSFER(CopyDirFromTarget, 1, 0, 1, 0)
TRANSFER(CopyDirWithInTarget, 1, 1, 1, 0)
TRANSFER(MoveDir, 1, 1, 1, 1)

/* Work on the device's files */

int CalveVia_CreateDir(uint32_t id, const char *path)
{
    char p[PATH_MAX];
    int status = device_path(id, path, p);
    return status ? status : mkdir(p, 0777) ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
}

int CalveVia_DeleteDir(uint32_t id, const char *path, int recursive)
{
    char p[PATH_MAX];
    int status = device_path(id, path, p);
    if (status) return status;
    if (!is_dir(p)) return CALVEVIA_FILE_BAD_TARGETFOLDERTPATH;
    return (recursive ? remove_tree(p) : rmdir(p)) ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
}

int CalveVia_DeleteFile(uint32_t id, const char *path)
{
    char p[PATH_MAX];
    int status = device_path(id, path, p);
    if (status) return status;
    if (!is_file(p)) return CALVEVIA_FILE_BAD_TARGETFILETPATH;
    return unlink(p) ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
}

static int rename_on_device(uint32_t id, const char *from, const char *to, int folder)
{
    char source[PATH_MAX], dest[PATH_MAX];
    int status = device_path(id, from, source);
    if (status) return status;
    device_path(id, to, dest);
    if (folder ? !is_dir(source) : !is_file(source))
        return folder ? CALVEVIA_FILE_BAD_TARGETFOLDERTPATH : CALVEVIA_FILE_BAD_TARGETFILETPATH;
    return rename(source, dest) ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
}

int CalveVia_RenameFile(uint32_t id, const char *from, const char *to) { return rename_on_device(id, from, to, 0); }
int CalveVia_RenameDir(uint32_t id, const char *from, const char *to) { return rename_on_device(id, from, to, 1); }

int CalveVia_GetFileSize(uint32_t id, const char *path, uint32_t *size)
{
    char p[PATH_MAX];
    struct stat s;
    int status = device_path(id, path, p);
    if (status) return status;
    if (stat(p, &s) || !S_ISREG(s.st_mode)) return CALVEVIA_FILE_BAD_TARGETFILETPATH;
    if (!size) return CALVEVIA_STATUS_NULL_ARG;
    *size = s.st_size;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetDirSize(uint32_t id, const char *path, uint32_t *size)
{
    char p[PATH_MAX];
    int status = device_path(id, path, p);
    if (status) return status;
    if (!is_dir(p)) return CALVEVIA_FILE_BAD_TARGETFOLDERTPATH;
    if (!size) return CALVEVIA_STATUS_NULL_ARG;
    size_below = 0;
    if (nftw(p, add_size, 16, FTW_PHYS)) return CALVEVIA_FAILURE;
    *size = size_below;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetFileAttributes(uint32_t id, const char *path, uint64_t *attributes)
{
    char p[PATH_MAX];
    struct stat s;
    int status = device_path(id, path, p);
    if (status) return status;
    if (stat(p, &s)) return CALVEVIA_FILE_BAD_TARGETFILETPATH;
    if (!attributes) return CALVEVIA_STATUS_NULL_ARG;
    attributes[0] = S_ISDIR(s.st_mode);
    attributes[1] = s.st_size;
    attributes[2] = s.st_mtime;
    return CALVEVIA_SUCCESS;
}

static int exists(uint32_t id, const char *path, int *answer, int folder)
{
    char p[PATH_MAX];
    int status = device_path(id, path, p);
    if (status) return status;
    if (!answer) return CALVEVIA_STATUS_NULL_ARG;
    *answer = folder ? is_dir(p) : is_file(p);
    return CALVEVIA_SUCCESS;
}

int CalveVia_FileExists(uint32_t id, const char *path, int *answer) { return exists(id, path, answer, 0); }
int CalveVia_DirExists(uint32_t id, const char *path, int *answer) { return exists(id, path, answer, 1); }

int CalveVia_GetDirList(uint32_t id, const char *path, void *buffer, uint32_t *size, uint32_t *count)
{
    char p[PATH_MAX], child[PATH_MAX];
    struct dirent **list;
    struct tlv entries = {0};
    int status = device_path(id, path, p), n;
    if (status) return status;
    if ((n = children(p, &list, 0)) < 0) return CALVEVIA_FILE_BAD_TARGETFOLDERTPATH;
    for (int i = 0; i < n; i++) {
        snprintf(child, sizeof child, "%s/%s", p, list[i]->d_name);
        add_text(&entries, is_dir(child) ? 2 : 1, list[i]->d_name);
    }
    free_list(list, n);
    return put_list(&entries, buffer, size, count);
}

int CalveVia_GetEFSInfo(uint32_t id, const char *path, void *buffer, uint32_t *size, uint32_t *count)
{
    char p[PATH_MAX];
    struct statvfs s;
    struct tlv entries = {0};
    int status = device_path(id, path, p);
    if (status) return status;
    if (statvfs(p, &s)) return CALVEVIA_FAILURE;
    uint64_t total = (uint64_t)s.f_blocks * s.f_frsize, free_bytes = (uint64_t)s.f_bavail * s.f_frsize;
    add(&entries, 1, &total, 8);
    add(&entries, 2, &free_bytes, 8);
    return put_list(&entries, buffer, size, count);
}

/* Modules: <volume>/mod/<collection>/<module>/ on the device */

/* Puts the name of the device's volume number volume into name; zero when there is none. */
static int volume_name(struct target *t, int volume, char *name)
{
    char p[PATH_MAX];
    struct dirent **list;
    on_device(t, "", p);
    int n = children(p, &list, 1), found = volume >= 0 && volume < n;
    if (found) snprintf(name, NAME_MAX + 1, "%s", list[volume]->d_name);
    free_list(list, n);
    return found;
}

/* Puts the PC path of the module, on whichever volume holds it, into out; zero when none does. */
static int find_module(struct target *t, const char *module, const char *collection, char *out)
{
    char p[PATH_MAX];
    struct dirent **list;
    on_device(t, "", p);
    int n = children(p, &list, 1), found = 0;
    for (int i = 0; i < n && !found; i++) {
        snprintf(out, PATH_MAX, "%s%s/mod/%s/%s", p, list[i]->d_name, collection_of(collection), module);
        found = is_dir(out);
    }
    free_list(list, n);
    return found;
}

int CalveVia_GetVolumes(uint32_t id, void *buffer, uint32_t *count, uint32_t *size)
{
    char p[PATH_MAX];
    struct dirent **list;
    struct tlv entries = {0};
    int status = device_path(id, "", p), n;
    if (status) return status;
    if ((n = children(p, &list, 1)) < 0) return CALVEVIA_FAILURE;
    for (int i = 0; i < n; i++) add_text(&entries, i, list[i]->d_name);
    free_list(list, n);
    return put_list(&entries, buffer, size, count);
}

int CalveVia_GetCollections(uint32_t id, void *buffer, uint32_t *count, uint32_t *size)
{
    char p[PATH_MAX], mod[PATH_MAX];
    struct dirent **volumes, **collections;
    struct tlv entries = {0};
    int status = device_path(id, "", p), n;
    if (status) return status;
    if ((n = children(p, &volumes, 1)) < 0) return CALVEVIA_FAILURE;
    for (int i = 0; i < n; i++) {
        snprintf(mod, sizeof mod, "%s%s/mod", p, volumes[i]->d_name);
        int m = children(mod, &collections, 1);
        for (int j = 0; j < m; j++) {
            int seen = 0;
            for (uint32_t at = 0; at < entries.len && !seen; at += 8 + *(uint32_t *)(entries.data + at + 4))
                seen = !strcmp(entries.data + at + 8, collections[j]->d_name);
            if (!seen) add_text(&entries, entries.count, collections[j]->d_name);
        }
        free_list(collections, m);
    }
    free_list(volumes, n);
    return put_list(&entries, buffer, size, count);
}

int CalveVia_InstallPackage(uint32_t id, const char *package, int volume, const char *collection,
                            progress_callback progress, void *user)
{
    struct target *t;
    char name[NAME_MAX + 1], module[PATH_MAX], p[PATH_MAX];
    int status = find(id, 1, &t);
    if (status) return status;
    if (!package || !is_dir(package)) return CALVEVIA_BAD_PCFILEORFOLDERPATH;
    if (!volume_name(t, volume, name)) return CALVEVIA_STATUS_INVALID_ARG;
    snprintf(module, sizeof module, "%s/mod/%s/%s", name, collection_of(collection), base_name(package));
    on_device(t, module, p);
    return make_dirs(p) || copy_dir(id, package, p, progress, user) ? CALVEVIA_MODULE_PACKAGEEXTRACTIONFAILED : CALVEVIA_SUCCESS;
}

int CalveVia_RegisterMod(uint32_t id, const char *mif, const char *mod, const char *collection)
{
    char mif_path[PATH_MAX], mod_path[PATH_MAX], module[PATH_MAX], p[PATH_MAX], dest[PATH_MAX];
    int status = device_path(id, mif, mif_path);
    if (status) return status;
    device_path(id, mod, mod_path);
    if (!is_file(mif_path) || !is_file(mod_path)) return CALVEVIA_FILE_BAD_TARGETFILETPATH;
    const char *volume = mod + (mod[0] == '/'), *slash = strchr(volume, '/'), *name = base_name(mod), *dot = strrchr(name, '.');
    if (!slash) return CALVEVIA_MODULE_REGISTERMODULE_FAILED;
    snprintf(module, sizeof module, "%.*s/mod/%s/%.*s", (int)(slash - volume), volume, collection_of(collection),
             (int)(dot ? dot - name : (long)strlen(name)), name);
    device_path(id, module, p);
    int failed = make_dirs(p);
    snprintf(dest, sizeof dest, "%s/%s", p, base_name(mif));
    failed = failed || copy_file(id, mif_path, dest, NULL, NULL);
    snprintf(dest, sizeof dest, "%s/%s", p, name);
    failed = failed || copy_file(id, mod_path, dest, NULL, NULL);
    return failed ? CALVEVIA_MODULE_REGISTERMODULE_FAILED : CALVEVIA_SUCCESS;
}

int CalveVia_ModuleExists(uint32_t id, const char *module, const char *collection, int *answer)
{
    struct target *t;
    char p[PATH_MAX];
    int status = find(id, 1, &t);
    if (status) return status;
    if (!answer) return CALVEVIA_STATUS_NULL_ARG;
    *answer = find_module(t, module, collection, p);
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetModVersion(uint32_t id, const char *module, const char *collection, char *buffer, uint32_t *size)
{
    struct target *t;
    char p[PATH_MAX], mif[PATH_MAX], line[256] = "";
    int status = find(id, 1, &t);
    if (status) return status;
    if (!find_module(t, module, collection, p)) return CALVEVIA_MODULE_MODULENOTFOUND;
    snprintf(mif, sizeof mif, "%s/%s.mif", p, module);
    FILE *f = fopen(mif, "r");
    if (!f) return CALVEVIA_FAILURE;
    fgets(line, sizeof line, f);
    fclose(f);
    line[strcspn(line, "\r\n")] = 0;
    return put_text(buffer, size, line);
}

int CalveVia_UninstallModule(uint32_t id, const char *module, int volume, const char *collection,
                             progress_callback progress, void *user)
{
    struct target *t;
    char name[NAME_MAX + 1], path[PATH_MAX], p[PATH_MAX];
    int status = find(id, 1, &t);
    if (status) return status;
    if (!volume_name(t, volume, name)) return CALVEVIA_MODULE_MODULENOTFOUND;
    snprintf(path, sizeof path, "%s/mod/%s/%s", name, collection_of(collection), module);
    on_device(t, path, p);
    if (!is_dir(p)) return CALVEVIA_MODULE_MODULENOTFOUND;
    if (remove_tree(p)) return CALVEVIA_MODULE_UNINSTALLATIONFAILED;
    if (progress) progress(id, user, 100, module);
    return CALVEVIA_SUCCESS;
}

/* Features: the device file features/<collection>/<feature> holds the installed version */

static int feature_path(uint32_t id, const char *feature, const char *collection, char *out)
{
    char path[PATH_MAX];
    snprintf(path, sizeof path, "features/%s/%s", collection_of(collection), feature);
    int status = device_path(id, path, out);
    return status ? status : !*feature || strchr(feature, '/') ? CALVEVIA_INVALID_FEATURE_NAME : CALVEVIA_SUCCESS;
}

int CalveVia_InstallFeature(uint32_t id, const char *feature, const char *collection)
{
    char p[PATH_MAX];
    int status = feature_path(id, feature, collection, p);
    if (status) return status;
    *strrchr(p, '/') = 0;
    int failed = make_dirs(p);
    p[strlen(p)] = '/';
    FILE *f = failed ? NULL : fopen(p, "w");
    if (!f) return CALVEVIA_FAILURE;
    failed = fputs(FEATURE_VERSION, f) < 0;
    return fclose(f) || failed ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
}

int CalveVia_IsFeatureInstalled(uint32_t id, const char *feature, int *answer, const char *collection)
{
    char p[PATH_MAX];
    int status = feature_path(id, feature, collection, p);
    if (status) return status;
    if (!answer) return CALVEVIA_STATUS_NULL_ARG;
    *answer = is_file(p);
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetFeatureVersion(uint32_t id, const char *feature, char *version, uint32_t *size, const char *collection)
{
    char p[PATH_MAX], text[256] = "";
    int status = feature_path(id, feature, collection, p);
    if (status) return status;
    FILE *f = fopen(p, "r");
    if (!f) return CALVEVIA_FEATURE_NOT_INSTALLED;
    text[fread(text, 1, sizeof text - 1, f)] = 0;
    fclose(f);
    return put_text(version, size, text);
}

int CalveVia_UninstallFeature(uint32_t id, const char *feature, const char *collection)
{
    char p[PATH_MAX];
    int status = feature_path(id, feature, collection, p);
    if (status) return status;
    if (!is_file(p)) return CALVEVIA_FEATURE_NOT_INSTALLED;
    return unlink(p) ? CALVEVIA_FAILURE : CALVEVIA_SUCCESS;
}

/* Applets and programs */

static struct applet *applet_of(struct target *t, uint32_t cls)
{
    for (int i = 0; i < t->napplets; i++)
        if (t->applets[i].cls == cls) return &t->applets[i];
    return NULL;
}

/* The applet in state that was started, brought forward, suspended or resumed last. */
static struct applet *last_applet(struct target *t, uint32_t state)
{
    struct applet *found = NULL;
    for (int i = 0; i < t->napplets; i++)
        if (t->applets[i].state == state && (!found || t->applets[i].order > found->order)) found = &t->applets[i];
    return found;
}

int CalveVia_StartApplet(uint32_t id, uint32_t cls, const char *args, uint32_t flags)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    struct applet *a = applet_of(t, cls);
    if (!a) {
        if (t->napplets == MAX_APPLETS) return CALVEVIA_FAILURE;
        a = &t->applets[t->napplets++];
        *a = (struct applet){ cls, flags, time(NULL) };
    }
    a->state = APPLET_RUNNING;
    a->order = ++ticks;
    return CALVEVIA_SUCCESS;
}

int CalveVia_StopApplet(uint32_t id, uint32_t cls)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    struct applet *a = applet_of(t, cls);
    if (!a) return SYSTEMEXTENSION_STATUS_APPNOTRUNNING;
    *a = t->applets[--t->napplets];
    return CALVEVIA_SUCCESS;
}

int CalveVia_IsAppletRunning(uint32_t id, uint32_t cls, int *answer)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    if (!answer) return CALVEVIA_STATUS_NULL_ARG;
    *answer = applet_of(t, cls) != NULL;
    return CALVEVIA_SUCCESS;
}

int CalveVia_SuspendApplet(uint32_t id, uint32_t *cls)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    struct applet *a = last_applet(t, APPLET_RUNNING);
    if (!a) return SYSTEMEXTENSION_STATUS_APPNOTRUNNING;
    if (!cls) return CALVEVIA_STATUS_NULL_ARG;
    a->state = APPLET_SUSPENDED;
    a->order = ++ticks;
    *cls = a->cls;
    return CALVEVIA_SUCCESS;
}

int CalveVia_ResumeApplet(uint32_t id)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    struct applet *a = last_applet(t, APPLET_SUSPENDED);
    if (!a) return SYSTEMEXTENSION_STATUS_APPNOTRUNNING;
    a->state = APPLET_RUNNING;
    a->order = ++ticks;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetForegroundAppId(uint32_t id, uint32_t *cls)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    if (!cls) return CALVEVIA_STATUS_NULL_ARG;
    struct applet *a = last_applet(t, APPLET_RUNNING);
    *cls = a ? a->cls : 0;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetRunningAppletInfo(uint32_t id, uint32_t cls, uint32_t *info)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    struct applet *a = applet_of(t, cls);
    if (!a) return SYSTEMEXTENSION_STATUS_APPNOTRUNNING;
    if (!info) return CALVEVIA_STATUS_NULL_ARG;
    uint32_t fields[7] = { a->state, a->start, 0, 0, 0, a->flags, a->cls };
    memcpy(info, fields, sizeof fields);
    return CALVEVIA_SUCCESS;
}

int CalveVia_StartCSProgram(uint32_t id, const char *program, const char *args, uint32_t *handle)
{
    char p[PATH_MAX];
    int status = device_path(id, program, p);
    if (status) return status;
    if (!is_file(p)) return CALVEVIA_FILE_BAD_TARGETFILETPATH;
    if (!handle) return CALVEVIA_STATUS_NULL_ARG;
    struct target *t = &targets[id - 1];
    if (t->nprograms == MAX_APPLETS) return CALVEVIA_FAILURE;
    t->programs[t->nprograms++] = *handle = next_program++;
    return CALVEVIA_SUCCESS;
}

/* The place of the program in the target's list, or -1. */
static int program_of(struct target *t, uint32_t handle)
{
    for (int i = 0; i < t->nprograms; i++)
        if (t->programs[i] == handle) return i;
    return -1;
}

int CalveVia_StopCSProgram(uint32_t id, uint32_t handle)
{
    struct target *t;
    int status = find(id, 1, &t), i;
    if (status) return status;
    if ((i = program_of(t, handle)) < 0) return CALVEVIA_STATUS_INVALID_ARG;
    t->programs[i] = t->programs[--t->nprograms];
    return CALVEVIA_SUCCESS;
}

int CalveVia_IsCSProgramRunning(uint32_t id, uint32_t handle, int *answer)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    if (!answer) return CALVEVIA_STATUS_NULL_ARG;
    *answer = program_of(t, handle) >= 0;
    return CALVEVIA_SUCCESS;
}

/* Screen: screen 0 shows the bytes of the device file "screen" */

static struct bitmap_info screen_info = { SCREEN_PITCH * SCREEN_HEIGHT, SCREEN_WIDTH, SCREEN_HEIGHT, 0, SCREEN_PITCH, 0, 2 };

int CalveVia_EnableScreenUpdate(uint32_t id, screen_callback callback, void *user)
{
    struct target *t;
    int status = find(id, 0, &t);
    if (status) return status;
    t->screen = callback;
    t->screen_user = user;
    if (callback) callback(user, id, 0, &screen_info);
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetScreenUpdate(uint32_t id, uint32_t screen, void *pixels, struct bitmap_info *info)
{
    struct target *t;
    char p[PATH_MAX];
    int status = find(id, 0, &t);
    if (status) return status;
    if (screen) return CALVEVIA_STATUS_INVALID_ARG;
    if (!pixels || !info) return CALVEVIA_STATUS_NULL_ARG;
    *info = screen_info;
    memset(pixels, 0, screen_info.size);
    on_device(t, "screen", p);
    FILE *f = fopen(p, "rb");
    if (f) {
        fread(pixels, 1, screen_info.size, f);
        fclose(f);
    }
    return CALVEVIA_SUCCESS;
}

int CalveVia_CancelScreenUpdate(uint32_t id, uint32_t screen)
{
    struct target *t;
    int status = find(id, 0, &t);
    if (status) return status;
    if (screen) return CALVEVIA_STATUS_INVALID_ARG;
    t->screen = NULL;
    return CALVEVIA_SUCCESS;
}

/* Keys and events: each event that the device takes becomes a line of its log */

static int send_event(uint32_t id, int to_foreground, uint32_t cls, uint16_t event, uint16_t param16, uint32_t param32, const char *text, uint32_t size)
{
    struct target *t;
    char line[1024];
    int status = find(id, 1, &t);
    if (status) return status;
    if (to_foreground) {
        struct applet *a = last_applet(t, APPLET_RUNNING);
        cls = a ? a->cls : 0;
    } else if (!applet_of(t, cls)) return SYSTEMEXTENSION_STATUS_APPNOTRUNNING;
    if (text) snprintf(line, sizeof line, "class 0x%08X event 0x%04X text %.*s", cls, event, (int)size, text);
    else snprintf(line, sizeof line, "class 0x%08X event 0x%04X param 0x%04X 0x%08X", cls, event, param16, param32);
    if (t->logging) {
        t->lines = realloc(t->lines, (t->nlines + 1) * sizeof *t->lines);
        t->lines[t->nlines++] = strdup(line);
        if (t->log) t->log(id, t->nlines, strlen(line) + 1, t->log_user);
    }
    if (t->screen) t->screen(t->screen_user, id, 0, &screen_info);
    return CALVEVIA_SUCCESS;
}

int CalveVia_SendKeyPress(uint32_t id, uint16_t key, uint32_t wait) { return send_event(id, 1, 0, EVT_KEY, key, wait, NULL, 0); }
int CalveVia_SendKeyDown(uint32_t id, uint16_t key, uint32_t param) { return send_event(id, 1, 0, EVT_KEY_PRESS, key, param, NULL, 0); }
int CalveVia_SendKeyUp(uint32_t id, uint16_t key, uint32_t param) { return send_event(id, 1, 0, EVT_KEY_RELEASE, key, param, NULL, 0); }

int CalveVia_SendBrewEvent(uint32_t id, uint32_t cls, uint16_t event, uint16_t param16, uint32_t param32)
{
    return send_event(id, 0, cls, event, param16, param32, NULL, 0);
}

int CalveVia_PostEvent(uint32_t id, uint32_t cls, uint16_t event, uint16_t param16, uint32_t param32)
{
    return CalveVia_SendBrewEvent(id, cls, event, param16, param32);
}

int CalveVia_SendBrewStringEvent(uint32_t id, uint32_t cls, uint16_t event, const char *text, uint32_t size)
{
    return send_event(id, 0, cls, event, 0, 0, text ? text : "", size);
}

/* Logging */

int CalveVia_EnableLogging(uint32_t id, log_callback callback, uint32_t user)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    t->logging = 1;
    t->log = callback;
    t->log_user = user;
    return CALVEVIA_SUCCESS;
}

int CalveVia_GetLogMessage(uint32_t id, uint32_t message, char *buffer)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    if (message < 1 || message > t->nlines) return CALVEVIA_LOG_DATANOTAVAILABLE;
    if (!buffer) return CALVEVIA_STATUS_NULL_ARG;
    strcpy(buffer, t->lines[message - 1]);
    return CALVEVIA_SUCCESS;
}

int CalveVia_StopLogging(uint32_t id)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (!status) t->logging = 0;
    return status;
}

int CalveVia_DeRegisterLogging(uint32_t id, log_callback callback)
{
    struct target *t;
    int status = find(id, 1, &t);
    if (status) return status;
    if (callback != t->log) return CALVEVIA_STATUS_INVALID_ARG;
    t->log = NULL;
    return CALVEVIA_SUCCESS;
}
