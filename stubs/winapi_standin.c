/*
 * Stand-in for the Windows display and shell API (user32, gdi32, shell32) that SaludVisual
 * imports, so the program runs under Mono on Linux. It is not Windows: it reports one attached
 * adapter with one attached monitor and records the gamma ramps it is given.
 *
 * Settings (environment variables):
 *   SALUDVISUAL_STUB_ADAPTER       the adapter's DeviceString (default "Stub Display Adapter")
 *   SALUDVISUAL_STUB_GAMMA_LOG     file that gets one line per accepted ramp:
 *                                  "R128 G128 B128 R255 G255 B255"
 *   SALUDVISUAL_STUB_REFUSE_GAMMA  "1": every ramp is refused, as on displays without gamma
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* DISPLAY_DEVICEW */
typedef struct {
    int32_t cb;
    wchar16 DeviceName[32];
    wchar16 DeviceString[128];
    uint32_t StateFlags;
    wchar16 DeviceID[128];
    wchar16 DeviceKey[128];
} DisplayDevice;

enum { AttachedToDesktop = 0x1, PrimaryDevice = 0x4 };

static void *const ScreenDc = (void *)0x5c1;
static void *const MonitorDc = (void *)0x5c2;
static const char AdapterName[] = "\\\\.\\DISPLAY1";
static const char MonitorName[] = "\\\\.\\DISPLAY1\\Monitor0";

static void put(wchar16 *dst, size_t cap, const char *src)
{
    size_t i = 0;
    for (; src[i] && i + 1 < cap; i++)
        dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

static int equals(const wchar16 *a, const char *b)
{
    for (; *a && *b; a++, b++)
        if (*a != (unsigned char)*b)
            return 0;
    return *a == 0 && *b == 0;
}

int EnumDisplayDevices(const wchar16 *device, uint32_t index, DisplayDevice *out, uint32_t flags)
{
    (void)flags;
    if (index != 0)
        return 0;
    if (device == NULL) {
        const char *adapter = getenv("SALUDVISUAL_STUB_ADAPTER");
        put(out->DeviceName, 32, AdapterName);
        put(out->DeviceString, 128, adapter && *adapter ? adapter : "Stub Display Adapter");
        out->StateFlags = AttachedToDesktop | PrimaryDevice;
    } else if (equals(device, AdapterName)) {
        put(out->DeviceName, 32, MonitorName);
        put(out->DeviceString, 128, "Stub Monitor");
        out->StateFlags = AttachedToDesktop;
    } else {
        return 0;
    }
    put(out->DeviceID, 128, "");
    put(out->DeviceKey, 128, "");
    return 1;
}

void *CreateDCW(const wchar16 *driver, const wchar16 *device, const wchar16 *output, void *init)
{
    (void)driver; (void)output; (void)init;
    return device && equals(device, MonitorName) ? MonitorDc : NULL;
}

int DeleteDC(void *dc) { return dc == MonitorDc; }

void *GetDC(void *window) { (void)window; return ScreenDc; }

int ReleaseDC(void *window, void *dc) { (void)window; return dc == ScreenDc; }

/* RAMP: 256 red, then 256 green, then 256 blue values. */
int SetDeviceGammaRamp(void *dc, const uint16_t *ramp)
{
    const char *refuse = getenv("SALUDVISUAL_STUB_REFUSE_GAMMA");
    if ((dc != MonitorDc && dc != ScreenDc) || (refuse && strcmp(refuse, "1") == 0))
        return 0;
    const char *path = getenv("SALUDVISUAL_STUB_GAMMA_LOG");
    if (path && *path) {
        FILE *f = fopen(path, "a");
        if (!f)
            return 0;
        fprintf(f, "%u %u %u %u %u %u\n", ramp[128], ramp[256 + 128], ramp[512 + 128],
                ramp[255], ramp[256 + 255], ramp[512 + 255]);
        fclose(f);
    }
    return 1;
}

typedef int (*MonitorEnumProc)(void *monitor, void *dc, void *rect, intptr_t data);

int EnumDisplayMonitors(void *dc, void *clip, MonitorEnumProc callback, intptr_t data)
{
    (void)clip;
    /* One monitor; as on Windows, its DC is the one passed in (none for a null DC). */
    callback((void *)1, dc, NULL, data);
    return 1;
}

int GetDpiForSystem(void) { return 96; }

int DestroyIcon(void *icon) { (void)icon; return 1; }

int32_t SetCurrentProcessExplicitAppUserModelID(const wchar16 *id) { (void)id; return 0; }

void SHChangeNotify(uint32_t event, uint32_t flags, const void *item1, const void *item2)
{
    (void)event; (void)flags; (void)item1; (void)item2;
}
