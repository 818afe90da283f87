/* Stands in for the Dokan user-mode library and file-system driver (dokan2.dll), which need
 * Windows. It keeps the bookkeeping DokanNet relies on: a file system is "mounted" at a free
 * drive letter (a letter in use is a mount error), the operations' Mounted callback is called
 * as the driver does, and the instance runs until it is closed, unmounted or its mount point
 * removed, which calls Unmounted and wakes every waiter. No file-system request reaches the
 * operations: there is no Windows I/O manager here to send one. Also serves DokanNet's msvcrt
 * wcslen (Windows' 2-byte wchar_t; glibc's is 4 bytes), mapped in DokanNet.dll.config. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define DOKAN_SUCCESS 0
#define DOKAN_MOUNT_ERROR -5
#define DOKAN_MOUNT_POINT_ERROR -6
#define DOKAN_VERSION_ERROR -7
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define INFINITE 0xFFFFFFFFu

#pragma pack(push, 4)
typedef struct {
    uint16_t version;
    uint8_t single_thread;
    uint32_t options;
    uint64_t global_context;
    const uint16_t *mount_point;
    const uint16_t *unc_name;
    uint32_t timeout;
    /* allocation unit, sector size and security descriptor follow; not read */
} dokan_options;
#pragma pack(pop)

typedef struct {
    uint64_t context, dokan_context;
    dokan_options *options;
    void *processing_context;
    uint32_t process_id;
    uint8_t is_directory, delete_pending, paging_io, synchronous_io, no_cache, write_to_end_of_file;
} dokan_file_info;

typedef int32_t (*mounted_fn)(const uint16_t *mount_point, dokan_file_info *info);
typedef int32_t (*unmounted_fn)(dokan_file_info *info);
/* DOKAN_OPERATIONS: 25 function pointers; Mounted and Unmounted are the 21st and 22nd. */
typedef struct { void *before[20]; mounted_fn mounted; unmounted_fn unmounted; void *after[3]; } dokan_operations;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t closed;
    int running;
    char letter;
    dokan_operations *ops;
    dokan_file_info info;
} instance;

typedef struct { instance *inst; void (*callback)(void *context, int timed_out); void *context; uint32_t ms; pthread_t thread; int cancelled; } waiter;

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static instance *mounted_at[26];

size_t wcslen(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

void DokanInit(void) {}
void DokanShutdown(void) {}
uint32_t DokanVersion(void) { return 200; }
uint32_t DokanDriverVersion(void) { return 400; }

int32_t DokanNtStatusFromWin32(int32_t error)
{
    switch (error) {
    case 0: return 0;                              /* STATUS_SUCCESS */
    case 2: return (int32_t)0xC0000034;            /* STATUS_OBJECT_NAME_NOT_FOUND */
    case 3: return (int32_t)0xC000003A;            /* STATUS_OBJECT_PATH_NOT_FOUND */
    case 5: return (int32_t)0xC0000022;            /* STATUS_ACCESS_DENIED */
    case 80: case 183: return (int32_t)0xC0000035; /* STATUS_OBJECT_NAME_COLLISION */
    default: return (int32_t)0xC0000001;           /* STATUS_UNSUCCESSFUL */
    }
}

/* "X", "X:" or "X:\" → the upper-case letter, else 0. */
static char letter_of(const uint16_t *mp)
{
    if (!mp) return 0;
    uint16_t c = mp[0] & ~0x20;
    if (c < 'A' || c > 'Z') return 0;
    if (mp[1] == 0 || (mp[1] == ':' && (mp[2] == 0 || ((mp[2] == '\\' || mp[2] == '/') && mp[3] == 0)))) return (char)c;
    return 0;
}

int DokanCreateFileSystem(dokan_options *options, dokan_operations *ops, instance **handle)
{
    if (options->version < 200) return DOKAN_VERSION_ERROR;
    char letter = letter_of(options->mount_point);
    if (!letter) return DOKAN_MOUNT_POINT_ERROR;
    pthread_mutex_lock(&table_lock);
    if (mounted_at[letter - 'A']) {
        pthread_mutex_unlock(&table_lock);
        return DOKAN_MOUNT_ERROR;
    }
    instance *inst = calloc(1, sizeof *inst);
    pthread_mutex_init(&inst->lock, NULL);
    pthread_cond_init(&inst->closed, NULL);
    inst->running = 1;
    inst->letter = letter;
    inst->ops = ops;
    inst->info.options = options;
    inst->info.process_id = (uint32_t)getpid();
    mounted_at[letter - 'A'] = inst;
    pthread_mutex_unlock(&table_lock);

    uint16_t mp[4] = {(uint16_t)letter, ':', '\\', 0};
    if (ops->mounted) ops->mounted(mp, &inst->info);
    *handle = inst;
    return DOKAN_SUCCESS;
}

/* Ends the instance once: frees its letter, calls Unmounted, wakes the waiters. The instance
 * itself stays allocated, as waiters may still hold it. */
static int stop(instance *inst)
{
    pthread_mutex_lock(&table_lock);
    int was = inst->running;
    if (was) {
        inst->running = 0;
        mounted_at[inst->letter - 'A'] = NULL;
    }
    pthread_mutex_unlock(&table_lock);
    if (!was) return 0;
    if (inst->ops->unmounted) inst->ops->unmounted(&inst->info);
    pthread_mutex_lock(&inst->lock);
    pthread_cond_broadcast(&inst->closed);
    pthread_mutex_unlock(&inst->lock);
    return 1;
}

void DokanCloseHandle(instance *inst) { if (inst) stop(inst); }

int DokanIsFileSystemRunning(instance *inst)
{
    pthread_mutex_lock(&table_lock);
    int running = inst && inst->running;
    pthread_mutex_unlock(&table_lock);
    return running;
}

static int wait_closed(instance *inst, uint32_t ms, volatile int *cancelled)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000;
    if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
    int result = WAIT_OBJECT_0;
    pthread_mutex_lock(&inst->lock);
    while (DokanIsFileSystemRunning(inst) && !(cancelled && *cancelled)) {
        if (ms == INFINITE) pthread_cond_wait(&inst->closed, &inst->lock);
        else if (pthread_cond_timedwait(&inst->closed, &inst->lock, &until) == ETIMEDOUT) { result = WAIT_TIMEOUT; break; }
    }
    pthread_mutex_unlock(&inst->lock);
    return result;
}

uint32_t DokanWaitForFileSystemClosed(instance *inst, uint32_t ms) { return (uint32_t)wait_closed(inst, ms, NULL); }

static void *waiter_loop(void *arg)
{
    waiter *w = arg;
    int result = wait_closed(w->inst, w->ms, &w->cancelled);
    if (!w->cancelled) w->callback(w->context, result == WAIT_TIMEOUT);
    return NULL;
}

int DokanRegisterWaitForFileSystemClosed(instance *inst, waiter **handle, void (*callback)(void *, int), void *context, uint32_t ms)
{
    if (!inst || !callback) return 0;
    waiter *w = calloc(1, sizeof *w);
    *w = (waiter){inst, callback, context, ms};
    pthread_create(&w->thread, NULL, waiter_loop, w);
    *handle = w;
    return 1;
}

int DokanUnregisterWaitForFileSystemClosed(waiter *w, int wait_for_callbacks)
{
    if (!w) return 0;
    w->cancelled = 1;
    pthread_mutex_lock(&w->inst->lock);
    pthread_cond_broadcast(&w->inst->closed);
    pthread_mutex_unlock(&w->inst->lock);
    if (pthread_equal(w->thread, pthread_self())) pthread_detach(w->thread);
    else pthread_join(w->thread, NULL);
    free(w);
    return 1;
}

int DokanUnmount(uint16_t drive_letter)
{
    uint16_t mp[2] = {drive_letter, 0};
    char letter = letter_of(mp);
    if (!letter) return 0;
    pthread_mutex_lock(&table_lock);
    instance *inst = mounted_at[letter - 'A'];
    pthread_mutex_unlock(&table_lock);
    return inst ? stop(inst) : 0;
}

int DokanRemoveMountPoint(const uint16_t *mount_point)
{
    char letter = letter_of(mount_point);
    return letter ? DokanUnmount((uint16_t)letter) : 0;
}
