/*
 * Stand-in, not part of the program: the Windows USB calls that Module1 makes (kernel32,
 * setupapi, user32) and the bit Play HD device itself, for running bitTUNE under Mono off
 * Windows. bitTUNE.exe.config maps those DLLs here with os="!windows".
 *
 * The simulated device keeps its own state: mode, flash, serial number and Realtek switches.
 * It answers the 65-byte reports of the protocol in ../../shared/NOTES.md from that state, and
 * on a re-enumeration posts DBT_DEVICEREMOVECOMPLETE, then DBT_DEVICEARRIVAL in its new mode,
 * to the window given to RegisterDeviceNotificationW (through Mono's XplatUI.PostMessage).
 *
 * Setting, read when a program registers its window: BITPLAY_DEVICE = absent | application |
 * bootloader (default application). The bootloader is a PIC18 one with program memory at
 * 0x1000 (0x7000 bytes) and EEPROM at 0xF00000 (0x100 bytes); the application's version is
 * the 4 bytes at 0x1010 of its flash.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef struct { uintptr_t Internal, InternalHigh; DWORD Offset, OffsetHigh; HANDLE hEvent; } OVERLAPPED;
typedef struct { DWORD cbSize; uint8_t InterfaceClassGuid[16]; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

#define REPORT 65
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_FILE_NOT_FOUND 2

/* The present HID interfaces: a keyboard that is always there, and the device while attached. */
static const char *paths[] = {
    "\\\\?\\hid#vid_1a2c&pid_0e24&mi_00#7&1f0c2a4&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
    "\\\\?\\hid#vid_04d8&pid_003c#6&2b61e7c9&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
};

enum { FREE, DEVINFO, FILEH, EVENT };
static struct {
    int kind, generation, present, manual, signaled;
    OVERLAPPED *pending;
    uint8_t *buffer;
} handles[64];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread DWORD last_error;
static void *window;
static int mode;        /* 0 absent, 1 application, 2 bootloader */
static int generation;  /* bumped when the device goes; the handles opened before are dead */
static uint8_t program[0x7000], eeprom[0x100], serial[14], board, upgrade;
static double erase_until;
static uint8_t reply[REPORT];
static double reply_at = -1;  /* when the pending reply can be read; -1 none */

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static BOOL fail(DWORD error) { last_error = error; return 0; }

static HANDLE new_handle(int kind)
{
    for (int i = 0; i < 64; i++)
        if (handles[i].kind == FREE) {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].kind = kind;
            return (HANDLE)(uintptr_t)(0x100 + i);
        }
    return NULL;
}

static int slot(HANDLE h, int kind)
{
    uintptr_t i = (uintptr_t)h - 0x100;
    return i < 64 && handles[i].kind == kind ? (int)i : -1;
}

/* Device memory at a bootloader address, or NULL outside the regions. */
static uint8_t *flash(uint32_t address)
{
    if (address >= 0x1000 && address < 0x8000) return &program[address - 0x1000];
    if (address >= 0xF00000 && address < 0xF00100) return &eeprom[address - 0xF00000];
    return NULL;
}

/* Hands a pending read its reply once the device has one ready. Called with the lock held. */
static void complete_reads(void)
{
    for (int i = 0; i < 64; i++) {
        if (handles[i].kind != FILEH || !handles[i].pending || reply_at < 0 || now() < reply_at) continue;
        memcpy(handles[i].buffer, reply, REPORT);
        handles[i].pending->Internal = 0;
        handles[i].pending->InternalHigh = REPORT;
        int e = slot(handles[i].pending->hEvent, EVENT);
        if (e >= 0) handles[e].signaled = 1;
        handles[i].pending = NULL;
        reply_at = -1;
    }
}

static void post_device_change(intptr_t event)
{
    void *(*root)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *(*attach)(void *) = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_attach");
    void (*detach)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_detach");
    void *(*image_loaded)(const char *) = (void *(*)(const char *))dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = (void *(*)(void *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = (void *(*)(void *, const char *, int))dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = (void *(*)(void *, void *, void **, void **))dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    if (!root || !attach || !detach || !image_loaded || !class_from_name || !method_from_name || !invoke || !window) return;
    void *thread = attach(root());
    void *image = image_loaded("System.Windows.Forms");
    void *klass = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
    void *method = klass ? method_from_name(klass, "PostMessage", 4) : NULL;
    int32_t message = 0x219; /* WM_DEVICECHANGE */
    intptr_t hwnd = (intptr_t)window, lparam = 0;
    void *args[] = { &hwnd, &message, &event, &lparam };
    if (method) invoke(method, NULL, args, NULL);
    detach(thread);
}

/* The device drops off the bus and comes back in its new mode, as a real re-enumeration does. */
static void *reenumerate(void *new_mode)
{
    usleep(100 * 1000);
    pthread_mutex_lock(&lock);
    mode = 0;
    generation++;
    reply_at = -1;
    pthread_mutex_unlock(&lock);
    post_device_change(0x8004);
    usleep(300 * 1000);
    pthread_mutex_lock(&lock);
    mode = (int)(intptr_t)new_mode;
    pthread_mutex_unlock(&lock);
    post_device_change(0x8000);
    return NULL;
}

static void restart(int new_mode)
{
    pthread_t thread;
    pthread_create(&thread, NULL, reenumerate, (void *)(intptr_t)new_mode);
    pthread_detach(thread);
}

/* One report from the host. Called with the lock held. */
static void device_command(const uint8_t *in)
{
    uint8_t out[REPORT] = { 0, in[1] };
    uint32_t address = in[2] | in[3] << 8 | in[4] << 16 | (uint32_t)in[5] << 24;
    uint8_t count = in[6] > REPORT - 7 ? REPORT - 7 : in[6];
    int answer = 1;
    if (in[1] == 0x81) {
        out[2] = mode;
        if (mode == 1) memcpy(out + 3, flash(0x1010), 4);
    } else if (in[1] == 0x08) {
        restart(1);
        answer = 0;
    } else if (mode == 1 && in[1] == 0x82) {
        restart(2);
        answer = 0;
    } else if (mode == 1 && in[1] == 0x83) {
        memcpy(out + 2, serial, 14);
    } else if (mode == 1 && in[1] == 0x84) {
        memcpy(serial, in + 2, 14);
    } else if (mode == 1 && (in[1] == 0x85 || in[1] == 0x86)) {
        *(in[1] == 0x85 ? &board : &upgrade) = in[2] != 0;
        answer = 0;
    } else if (mode == 1 && in[1] == 0x87) {
        out[2] = board;
        out[3] = upgrade;
    } else if (mode == 2 && in[1] == 0x02) {
        static const uint8_t regions[] = { 1, 0x00, 0x10, 0, 0, 0x00, 0x70, 0, 0,
                                           2, 0x00, 0x00, 0xF0, 0, 0x00, 0x01, 0, 0, 0xFF };
        out[2] = 56;  /* bytes per packet */
        out[3] = 1;   /* PIC18 */
        memcpy(out + 4, regions, sizeof regions);
    } else if (mode == 2 && in[1] == 0x04) {
        memset(program, 0xFF, sizeof program);
        memset(eeprom, 0xFF, sizeof eeprom);
        erase_until = now() + 1500;
        answer = 0;
    } else if (mode == 2 && (in[1] == 0x05 || in[1] == 0x07)) {
        memcpy(out + 2, in + 2, 5);
        for (int i = 0; i < count; i++) {
            uint8_t *cell = flash(address + i);
            if (cell && in[1] == 0x05) *cell = in[7 + i];
            if (cell && in[1] == 0x07) out[7 + i] = *cell;
        }
        answer = in[1] == 0x07;
    } else {
        answer = 0;  /* PROGRAM_COMPLETE, and commands the mode does not know */
    }
    if (answer) {
        memcpy(reply, out, REPORT);
        reply_at = now() > erase_until ? now() : erase_until;  /* nothing is answered while erasing */
    }
}

static BOOL transfer(HANDLE h, uint8_t *buffer, DWORD size, DWORD *done, OVERLAPPED *ov, int write)
{
    if (write) usleep(1000);  /* the interrupt endpoint takes one report a millisecond */
    pthread_mutex_lock(&lock);
    int i = slot(h, FILEH);
    BOOL ok = 0;
    if (i < 0) fail(ERROR_INVALID_HANDLE);
    else if (handles[i].generation != generation || mode == 0) fail(ERROR_DEVICE_NOT_CONNECTED);
    else if (size != REPORT || !ov || handles[i].pending) fail(87);
    else {
        int e = slot(ov->hEvent, EVENT);
        if (e >= 0) handles[e].signaled = 0;
        if (write) {
            device_command(buffer);
            ov->Internal = 0;
            ov->InternalHigh = REPORT;
            if (e >= 0) handles[e].signaled = 1;
        } else {
            ov->Internal = STATUS_PENDING;
            handles[i].pending = ov;
            handles[i].buffer = buffer;
            complete_reads();
        }
        ok = ov->Internal == 0;
        if (ok && done) *done = REPORT;
        if (!ok) fail(ERROR_IO_PENDING);
        else last_error = 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL WriteFile(HANDLE h, uint8_t *buffer, DWORD size, DWORD *written, OVERLAPPED *ov) { return transfer(h, buffer, size, written, ov, 1); }
BOOL ReadFile(HANDLE h, uint8_t *buffer, DWORD size, DWORD *read, OVERLAPPED *ov) { return transfer(h, buffer, size, read, ov, 0); }

DWORD GetLastError(void) { return last_error; }

HANDLE CreateEventW(void *attributes, BOOL manual, BOOL initial, const WCHAR *name)
{
    pthread_mutex_lock(&lock);
    HANDLE h = new_handle(EVENT);
    int i = slot(h, EVENT);
    handles[i].manual = manual;
    handles[i].signaled = initial;
    pthread_mutex_unlock(&lock);
    return h;
}

DWORD WaitForSingleObject(HANDLE h, DWORD milliseconds)
{
    double end = now() + milliseconds;
    for (;;) {
        pthread_mutex_lock(&lock);
        complete_reads();
        int i = slot(h, EVENT);
        int signaled = i >= 0 && handles[i].signaled;
        if (signaled && !handles[i].manual) handles[i].signaled = 0;
        pthread_mutex_unlock(&lock);
        if (i < 0) return 0xFFFFFFFF;
        if (signaled) return 0;
        if (now() >= end) return 258; /* WAIT_TIMEOUT */
        usleep(1000);
    }
}

BOOL GetOverlappedResult(HANDLE h, OVERLAPPED *ov, DWORD *done, BOOL wait)
{
    if (ov->Internal == STATUS_PENDING) return fail(ERROR_IO_INCOMPLETE);
    *done = (DWORD)ov->InternalHigh;
    return ov->Internal == 0 ? 1 : fail(ERROR_OPERATION_ABORTED);
}

BOOL CancelIo(HANDLE h)
{
    pthread_mutex_lock(&lock);
    int i = slot(h, FILEH);
    if (i >= 0 && handles[i].pending) {
        handles[i].pending->Internal = STATUS_CANCELLED;
        handles[i].pending->InternalHigh = 0;
        handles[i].pending = NULL;
    }
    pthread_mutex_unlock(&lock);
    return i >= 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template_file)
{
    const char *path = paths[1];
    size_t n = 0;
    while (name[n] && path[n] && (name[n] | 0x20) == (path[n] | 0x20)) n++;
    pthread_mutex_lock(&lock);
    HANDLE h = (HANDLE)(intptr_t)-1;
    if (mode == 0 || name[n] || path[n]) fail(ERROR_FILE_NOT_FOUND);
    else {
        h = new_handle(FILEH);
        handles[slot(h, FILEH)].generation = generation;
        last_error = 0;
    }
    pthread_mutex_unlock(&lock);
    return h;
}

BOOL CloseHandle(HANDLE h)
{
    pthread_mutex_lock(&lock);
    uintptr_t i = (uintptr_t)h - 0x100;
    BOOL ok = i < 64 && handles[i].kind != FREE;
    if (ok) handles[i].kind = FREE;
    pthread_mutex_unlock(&lock);
    return ok ? 1 : fail(ERROR_INVALID_HANDLE);
}

HANDLE SetupDiGetClassDevsW(const void *guid, const WCHAR *enumerator, HANDLE parent, DWORD flags)
{
    pthread_mutex_lock(&lock);
    HANDLE h = new_handle(DEVINFO);
    handles[slot(h, DEVINFO)].present = mode != 0;
    pthread_mutex_unlock(&lock);
    return h;
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *info, const void *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    int i = slot(set, DEVINFO);
    if (i < 0) return fail(ERROR_INVALID_HANDLE);
    if (index >= 1u + handles[i].present) return fail(ERROR_NO_MORE_ITEMS);
    memcpy(data->InterfaceClassGuid, guid, 16);
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = index;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, SP_DEVICE_INTERFACE_DATA *data, void *detail, DWORD size, DWORD *required, void *info)
{
    if (slot(set, DEVINFO) < 0) return fail(ERROR_INVALID_HANDLE);
    const char *path = paths[data->Reserved];
    DWORD need = 4 + 2 * (strlen(path) + 1);
    if (required) *required = need;
    if (!detail || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    WCHAR *out = (WCHAR *)((uint8_t *)detail + 4);
    for (size_t n = 0; n <= strlen(path); n++) out[n] = (uint8_t)path[n];
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set) { return CloseHandle(set); }

/* A program starts: the device is plugged in as the setting says. */
void *RegisterDeviceNotificationW(void *recipient, const void *filter, DWORD flags)
{
    const char *setting = getenv("BITPLAY_DEVICE");
    pthread_mutex_lock(&lock);
    window = recipient;
    mode = !setting ? 1 : !strcmp(setting, "absent") ? 0 : !strcmp(setting, "bootloader") ? 2 : 1;
    pthread_mutex_unlock(&lock);
    return recipient;
}

/* The factory image: blank memory but for version 1.0.0.0 at 0x1010. */
__attribute__((constructor)) static void factory(void)
{
    memset(program, 0xFF, sizeof program);
    memset(eeprom, 0xFF, sizeof eeprom);
    memcpy(flash(0x1010), "\1\0\0\0", 4);
}
