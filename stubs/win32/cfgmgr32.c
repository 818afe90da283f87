/* Stands in for Windows' cfgmgr32.dll (the device list and plug notifications) on the stand-in key
 * bus (keybus.h): each USB stand-in key is a HID interface on the FIDO usage page 0xF1D0 whose
 * device reports the key's product name; NFC keys are not HID devices and don't appear. */
#include "keybus.h"
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25
#define CR_NO_SUCH_DEVICE_INTERFACE 0x37
#define DEVPROP_TYPE_UINT16 5
#define DEVPROP_TYPE_STRING 18

typedef struct { uint8_t guid[16]; uint32_t pid; } devpropkey;

/* {cbf38310-4a17-4310-a1eb-247f0b67593b} pid 2: HID usage page */
static const uint8_t UsagePageGuid[16] = {0x10,0x83,0xf3,0xcb,0x17,0x4a,0x10,0x43,0xa1,0xeb,0x24,0x7f,0x0b,0x67,0x59,0x3b};
/* {78c34fc8-104a-4aca-9ea4-524d52996e57} pid 256: device instance id */
static const uint8_t InstanceIdGuid[16] = {0xc8,0x4f,0xc3,0x78,0x4a,0x10,0xca,0x4a,0x9e,0xa4,0x52,0x4d,0x52,0x99,0x6e,0x57};
/* {540b947e-8b40-45bc-a8a2-6a0b894cbda2} pid 4: bus-reported device description */
static const uint8_t BusDescGuid[16] = {0x7e,0x94,0x0b,0x54,0x40,0x8b,0xbc,0x45,0xa8,0xa2,0x6a,0x0b,0x89,0x4c,0xbd,0xa2};

static void link_of(const standin_key *k, char *out, size_t n)
{
    snprintf(out, n, "\\\\?\\HID#STANDIN&%s#1&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", k->name);
}

static void instance_of(const standin_key *k, char *out, size_t n)
{
    snprintf(out, n, "HID\\STANDIN&%s\\1&0000", k->name);
}

/* USB keys only: the HID interfaces present now. */
static int usb_keys(standin_key *keys)
{
    standin_key all[KEYBUS_MAX];
    int n = keybus_list(all, KEYBUS_MAX), m = 0;
    for (int i = 0; i < n; i++) if (all[i].usb) keys[m++] = all[i];
    return m;
}

static size_t list_text(uint16_t *buf)
{
    standin_key keys[KEYBUS_MAX];
    int n = usb_keys(keys);
    size_t len = 0;
    char link[400];
    for (int i = 0; i < n; i++) {
        link_of(&keys[i], link, sizeof link);
        len += buf ? u16from(buf + len, link) : strlen(link) + 1;
    }
    if (buf) buf[len] = 0;
    return len + 1;
}

int CM_Get_Device_Interface_List_Size(uint32_t *len, const void *guid, const uint16_t *device_id, uint32_t flags)
{
    if (!len) return CR_INVALID_POINTER;
    *len = (uint32_t)list_text(NULL);
    return CR_SUCCESS;
}

int CM_Get_Device_Interface_List(const void *guid, const uint16_t *device_id, uint16_t *buffer, uint32_t len, uint32_t flags)
{
    if (!buffer) return CR_INVALID_POINTER;
    uint16_t tmp[KEYBUS_MAX * 400 + 1];
    size_t need = list_text(tmp);
    if (need > len) return CR_BUFFER_SMALL;
    memcpy(buffer, tmp, need * 2);
    return CR_SUCCESS;
}

static int put(uint32_t type, const void *value, uint32_t size, uint32_t *out_type, void *buf, uint32_t *buf_size)
{
    *out_type = type;
    uint32_t have = *buf_size;
    *buf_size = size;
    if (!buf || have < size) return CR_BUFFER_SMALL;
    memcpy(buf, value, size);
    return CR_SUCCESS;
}

static int put_string(const char *text, uint32_t *out_type, void *buf, uint32_t *buf_size)
{
    uint16_t w[400];
    size_t n = u16from(w, text);
    return put(DEVPROP_TYPE_STRING, w, (uint32_t)(n * 2), out_type, buf, buf_size);
}

int CM_Get_Device_Interface_PropertyW(const uint16_t *iface, const devpropkey *key, uint32_t *type, void *buf, uint32_t *size, uint32_t flags)
{
    char want[400], link[400], text[400];
    u16to(want, sizeof want, iface);
    standin_key keys[KEYBUS_MAX];
    int n = usb_keys(keys);
    for (int i = 0; i < n; i++) {
        link_of(&keys[i], link, sizeof link);
        if (strcmp(link, want)) continue;
        if (!memcmp(key->guid, UsagePageGuid, 16) && key->pid == 2) {
            uint16_t page = 0xF1D0;
            return put(DEVPROP_TYPE_UINT16, &page, 2, type, buf, size);
        }
        if (!memcmp(key->guid, InstanceIdGuid, 16) && key->pid == 256) {
            instance_of(&keys[i], text, sizeof text);
            return put_string(text, type, buf, size);
        }
        return CR_NO_SUCH_VALUE;
    }
    return CR_NO_SUCH_DEVICE_INTERFACE;
}

/* A device node is the 1-based position of the key among the present USB keys. */
int CM_Locate_DevNodeW(uint32_t *devinst, const uint16_t *device_id, uint32_t flags)
{
    char want[400], id[400];
    u16to(want, sizeof want, device_id);
    standin_key keys[KEYBUS_MAX];
    int n = usb_keys(keys);
    for (int i = 0; i < n; i++) {
        instance_of(&keys[i], id, sizeof id);
        if (!strcmp(id, want)) { *devinst = (uint32_t)i + 1; return CR_SUCCESS; }
    }
    return CR_NO_SUCH_DEVNODE;
}

int CM_Get_DevNode_PropertyW(uint32_t devinst, const devpropkey *key, uint32_t *type, void *buf, uint32_t *size, uint32_t flags)
{
    standin_key keys[KEYBUS_MAX];
    int n = usb_keys(keys);
    if (devinst < 1 || (int)devinst > n) return CR_NO_SUCH_DEVNODE;
    if (memcmp(key->guid, BusDescGuid, 16) || key->pid != 4) return CR_NO_SUCH_VALUE;
    return put_string(keys[devinst - 1].product, type, buf, size);
}

/* The stand-in device tree is flat: a key's node has no parent. */
int CM_Get_Parent(uint32_t *parent, uint32_t devinst, uint32_t flags)
{
    return CR_NO_SUCH_DEVNODE;
}

typedef int (*cm_callback)(void *notify, void *context, int action, void *event_data, uint32_t size);

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    volatile int stop;
    cm_callback callback;
    void *context;
    char links[KEYBUS_MAX][400];
    int count;
} watch;

static void notify(watch *w, int action, const char *link)
{
    uint8_t data[24 + 800] = {0};
    size_t n = u16from((uint16_t *)(data + 24), link);
    w->callback(w, w->context, action, data, (uint32_t)(24 + n * 2));
}

static void snapshot(char links[][400], int *count)
{
    standin_key keys[KEYBUS_MAX];
    *count = usb_keys(keys);
    for (int i = 0; i < *count; i++) link_of(&keys[i], links[i], 400);
}

static int contains(char links[][400], int count, const char *link)
{
    for (int i = 0; i < count; i++) if (!strcmp(links[i], link)) return 1;
    return 0;
}

/* Polls the keys folder and reports arrivals (0) and removals (1) from this thread. */
static void *watch_loop(void *arg)
{
    watch *w = arg;
    while (!w->stop) {
        struct timespec pause = {0, 100 * 1000 * 1000};
        nanosleep(&pause, NULL);
        char now[KEYBUS_MAX][400];
        int count;
        snapshot(now, &count);
        pthread_mutex_lock(&w->lock);
        for (int i = 0; i < w->count && !w->stop; i++)
            if (!contains(now, count, w->links[i])) notify(w, 1, w->links[i]);
        for (int i = 0; i < count && !w->stop; i++)
            if (!contains(w->links, w->count, now[i])) notify(w, 0, now[i]);
        memcpy(w->links, now, sizeof now);
        w->count = count;
        pthread_mutex_unlock(&w->lock);
    }
    return NULL;
}

int CM_Register_Notification(const void *filter, void *context, cm_callback callback, void **handle)
{
    if (!callback || !handle) return CR_INVALID_POINTER;
    watch *w = calloc(1, sizeof *w);
    w->callback = callback;
    w->context = context;
    pthread_mutex_init(&w->lock, NULL);
    snapshot(w->links, &w->count);
    pthread_create(&w->thread, NULL, watch_loop, w);
    *handle = w;
    return CR_SUCCESS;
}

/* Blocks until a callback in flight has returned. */
int CM_Unregister_Notification(void *handle)
{
    watch *w = handle;
    if (!w) return CR_INVALID_POINTER;
    w->stop = 1;
    pthread_join(w->thread, NULL);
    pthread_mutex_destroy(&w->lock);
    free(w);
    return CR_SUCCESS;
}

/* CharSet.Unicode imports may be looked up under their W names. */
int CM_Get_Device_Interface_List_SizeW(uint32_t *, const void *, const uint16_t *, uint32_t) __attribute__((alias("CM_Get_Device_Interface_List_Size")));
int CM_Get_Device_Interface_ListW(const void *, const uint16_t *, uint16_t *, uint32_t, uint32_t) __attribute__((alias("CM_Get_Device_Interface_List")));
