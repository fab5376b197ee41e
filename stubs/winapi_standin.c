/*
 * Stand-in for the Windows display and shell API (user32, gdi32, shell32, ole32) that SaludVisual
 * imports, so the program runs under Mono on Linux. It is not Windows: it reports one attached
 * adapter with one attached monitor and records the gamma ramps it is given.
 *
 * ole32's CoCreateInstance makes one class, the shell's link object (CLSID_ShellLink), through
 * which the setup writes its shortcuts. A saved link is not the Windows .lnk format but UTF-8
 * text lines: Target=, WorkingDirectory=, Description= and IconLocation= (path,index).
 *
 * Settings (environment variables):
 *   SALUDVISUAL_STUB_ADAPTER       the adapter's DeviceString (default "Stub Display Adapter")
 *   SALUDVISUAL_STUB_GAMMA_LOG     file that gets one line per accepted ramp:
 *                                  "R128 G128 B128 R255 G255 B255"
 *   SALUDVISUAL_STUB_REFUSE_GAMMA  "1": every ramp is refused, as on displays without gamma
 */
#include <stddef.h>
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
    /* As on Windows, a DC is made for a display (adapter) name, not for a monitor's name. */
    return device && equals(device, AdapterName) ? MonitorDc : NULL;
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

/* ole32: the shell's link object, with IShellLinkW and IPersistFile. */
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;
typedef void (*Slot)(void);

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const Guid ClsidShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const Guid IidUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const Guid IidShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const Guid IidPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

typedef struct {
    const Slot *linkTable; /* IShellLinkW: the object's identity */
    const Slot *fileTable; /* IPersistFile */
    uint32_t refs;
    char *target, *workingDirectory, *description, *iconPath; /* UTF-8 */
    int32_t iconIndex;
} ShellLink;

static ShellLink *fromFile(void *self) { return (ShellLink *)((char *)self - offsetof(ShellLink, fileTable)); }

/* UTF-16 to a new UTF-8 string (NULL stays NULL). */
static char *utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    char *out = s ? malloc(3 * n + 1) : NULL, *o = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | (c >> 12 & 0x3F));
            *o++ = (char)(0x80 | (c >> 6 & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

static HRESULT LinkQueryInterface(ShellLink *link, const Guid *iid, void **out)
{
    if (!memcmp(iid, &IidUnknown, sizeof *iid) || !memcmp(iid, &IidShellLinkW, sizeof *iid))
        *out = &link->linkTable;
    else if (!memcmp(iid, &IidPersistFile, sizeof *iid))
        *out = &link->fileTable;
    else
        return *out = NULL, E_NOINTERFACE;
    link->refs++;
    return S_OK;
}

static uint32_t LinkAddRef(ShellLink *link) { return ++link->refs; }

static uint32_t LinkRelease(ShellLink *link)
{
    uint32_t refs = --link->refs;
    if (refs == 0) {
        free(link->target);
        free(link->workingDirectory);
        free(link->description);
        free(link->iconPath);
        free(link);
    }
    return refs;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static HRESULT LinkSet(char **field, const wchar16 *value)
{
    free(*field);
    *field = utf8(value);
    return S_OK;
}

static HRESULT SetDescription(ShellLink *link, const wchar16 *s) { return LinkSet(&link->description, s); }
static HRESULT SetWorkingDirectory(ShellLink *link, const wchar16 *s) { return LinkSet(&link->workingDirectory, s); }
static HRESULT SetPath(ShellLink *link, const wchar16 *s) { return LinkSet(&link->target, s); }

static HRESULT SetIconLocation(ShellLink *link, const wchar16 *s, int32_t index)
{
    link->iconIndex = index;
    return LinkSet(&link->iconPath, s);
}

static HRESULT FileQueryInterface(void *self, const Guid *iid, void **out) { return LinkQueryInterface(fromFile(self), iid, out); }
static uint32_t FileAddRef(void *self) { return LinkAddRef(fromFile(self)); }
static uint32_t FileRelease(void *self) { return LinkRelease(fromFile(self)); }

static HRESULT Save(void *self, const wchar16 *fileName, int32_t remember)
{
    (void)remember;
    ShellLink *link = fromFile(self);
    char *path = utf8(fileName);
    FILE *f = path ? fopen(path, "w") : NULL;
    free(path);
    if (!f)
        return E_FAIL;
    fprintf(f, "Target=%s\nWorkingDirectory=%s\nDescription=%s\nIconLocation=%s,%d\n",
            link->target ? link->target : "", link->workingDirectory ? link->workingDirectory : "",
            link->description ? link->description : "", link->iconPath ? link->iconPath : "",
            link->iconIndex);
    return fclose(f) == 0 ? S_OK : E_FAIL;
}

/* Slots in the order ShellLinkShortcut.cs declares them, after IUnknown's three. */
static const Slot LinkTable[21] = {
    (Slot)LinkQueryInterface, (Slot)LinkAddRef, (Slot)LinkRelease,
    (Slot)NotImplemented, (Slot)NotImplemented, (Slot)NotImplemented, (Slot)NotImplemented,
    (Slot)SetDescription, (Slot)NotImplemented, (Slot)SetWorkingDirectory,
    (Slot)NotImplemented, (Slot)NotImplemented, (Slot)NotImplemented, (Slot)NotImplemented,
    (Slot)NotImplemented, (Slot)NotImplemented, (Slot)NotImplemented, (Slot)SetIconLocation,
    (Slot)NotImplemented, (Slot)NotImplemented, (Slot)SetPath,
};

/* IUnknown, GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static const Slot FileTable[9] = {
    (Slot)FileQueryInterface, (Slot)FileAddRef, (Slot)FileRelease,
    (Slot)NotImplemented, (Slot)NotImplemented, (Slot)NotImplemented, (Slot)Save,
    (Slot)NotImplemented, (Slot)NotImplemented,
};

HRESULT CoCreateInstance(const Guid *clsid, void *outer, uint32_t context, const Guid *iid, void **out)
{
    (void)outer; (void)context;
    *out = NULL;
    if (memcmp(clsid, &ClsidShellLink, sizeof *clsid))
        return REGDB_E_CLASSNOTREG;
    ShellLink *link = calloc(1, sizeof *link);
    if (!link)
        return E_FAIL;
    link->linkTable = LinkTable;
    link->fileTable = FileTable;
    link->refs = 1;
    HRESULT hr = LinkQueryInterface(link, iid, out);
    LinkRelease(link);
    return hr;
}
