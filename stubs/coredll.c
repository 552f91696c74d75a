/* Stand-in for coredll, the phone's system library: the functions that GadgetBox, MessagePanel and
 * Mtd's phone calls p/invoke. Memory comes from the system (sysinfo), thread times from the calling
 * thread's CPU use; the battery is a mains-powered one, full (BATTERY_TEMP, in tenths of a
 * degree, and BATTERY_CURRENT, in mA, below 0 when draining, change what it reports). Power,
 * keyboard and window calls give plain answers; the keyboard rectangle is kept between SipGetInfo
 * and SipSetInfo. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/sysinfo.h>
#include <sys/resource.h>

typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef void *HANDLE;

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
    DWORD BatteryLifeTime, BatteryFullLifeTime;
    uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
    DWORD BackupBatteryLifeTime, BackupBatteryFullLifeTime;
    DWORD BatteryVoltage, BatteryCurrent, BatteryAverageCurrent, BatteryAverageInterval;
    DWORD BatterymAHourConsumed, BatteryTemperature, BackupBatteryVoltage;
    uint8_t BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

typedef struct {
    DWORD dwLength, dwMemoryLoad, dwTotalPhys, dwAvailPhys;
    DWORD dwTotalPageFile, dwAvailPageFile, dwTotalVirtual, dwAvailVirtual;
} MEMORYSTATUS;

typedef struct {
    DWORD cbSize, fdwFlags;
    RECT rcVisibleDesktop, rcSipRect;
    DWORD dwImDataSize;
    void *pvImData;
} SIPINFO;

/* A VGA phone's keyboard: 480x160 at the bottom of its 480x640 screen. */
static RECT sip = { 0, 480, 480, 640 };
static DWORD sipflags;

DWORD GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 *s, DWORD len, BOOL update)
{
    if (len < sizeof(*s)) return 0;
    memset(s, 0, sizeof(*s));
    s->ACLineStatus = 1;                 /* on mains */
    s->BatteryFlag = 8;                  /* charging */
    s->BatteryLifePercent = 100;
    s->BatteryLifeTime = s->BatteryFullLifeTime = 0xFFFFFFFF;
    s->BackupBatteryFlag = 1;            /* high */
    s->BackupBatteryLifePercent = 100;
    s->BackupBatteryLifeTime = s->BackupBatteryFullLifeTime = 0xFFFFFFFF;
    s->BatteryVoltage = 4150;            /* mV */
    s->BatteryTemperature = getenv("BATTERY_TEMP") ? (DWORD)atoi(getenv("BATTERY_TEMP")) : 250;
    if (getenv("BATTERY_CURRENT")) s->BatteryCurrent = (DWORD)atoi(getenv("BATTERY_CURRENT"));
    s->BackupBatteryVoltage = 3000;
    s->BatteryChemistry = 4;             /* Li-ion */
    return sizeof(*s);
}

static DWORD clamp(unsigned long long v)
{
    return v > 0xFFFFFFFFull ? 0xFFFFFFFFu : (DWORD)v;
}

int GlobalMemoryStatus(MEMORYSTATUS *ms)
{
    struct sysinfo si;
    sysinfo(&si);
    unsigned long long total = (unsigned long long)si.totalram * si.mem_unit;
    unsigned long long avail = (unsigned long long)(si.freeram + si.bufferram) * si.mem_unit;
    ms->dwLength = sizeof(*ms);
    ms->dwMemoryLoad = total ? (DWORD)(100 - avail * 100 / total) : 0;
    ms->dwTotalPhys = clamp(total);
    ms->dwAvailPhys = clamp(avail);
    ms->dwTotalPageFile = clamp((unsigned long long)si.totalswap * si.mem_unit);
    ms->dwAvailPageFile = clamp((unsigned long long)si.freeswap * si.mem_unit);
    ms->dwTotalVirtual = 0x80000000u;
    ms->dwAvailVirtual = 0x80000000u;
    return 1;
}

BOOL GetSystemMemoryDivision(DWORD *storePages, DWORD *ramPages, DWORD *pageSize)
{
    struct sysinfo si;
    sysinfo(&si);
    long page = sysconf(_SC_PAGESIZE);
    *pageSize = (DWORD)page;
    *ramPages = clamp((unsigned long long)si.totalram * si.mem_unit / page);
    *storePages = 0;
    return 1;
}

/* Times in 100 ns units, of the calling thread whatever the handle. */
BOOL GetThreadTimes(HANDLE thread, uint64_t *creation, uint64_t *exit, uint64_t *kernel, uint64_t *user)
{
    struct rusage ru;
    if (getrusage(RUSAGE_THREAD, &ru) != 0) return 0;
    *creation = 0;
    *exit = 0;
    *kernel = (uint64_t)ru.ru_stime.tv_sec * 10000000 + (uint64_t)ru.ru_stime.tv_usec * 10;
    *user = (uint64_t)ru.ru_utime.tv_sec * 10000000 + (uint64_t)ru.ru_utime.tv_usec * 10;
    return 1;
}

DWORD GetCurrentPermissions(void) { return 1; }
DWORD SetProcPermissions(DWORD permissions) { return 1; }

BOOL MessageBeep(DWORD type) { return 1; }

/* Power: a handle for each requirement, nothing else to do. */
static uintptr_t requirements;
HANDLE SetPowerRequirement(const uint16_t *device, int state, DWORD flags, void *system, DWORD reserved)
{
    return (HANDLE)++requirements;
}
DWORD ReleasePowerRequirement(HANDLE h) { return 0; }
BOOL PowerPolicyNotify(DWORD message, DWORD data) { return 1; }

/* The soft keyboard. */
BOOL SipGetInfo(SIPINFO *si)
{
    si->fdwFlags = sipflags;
    si->rcSipRect = sip;
    return 1;
}
BOOL SipSetInfo(SIPINFO *si)
{
    sip = si->rcSipRect;
    return 1;
}
BOOL SipShowIM(DWORD flags)
{
    sipflags = flags & 1;  /* SIPF_ON */
    return 1;
}

/* Windows: there are no phone windows here. */
HANDLE FindWindowW(const uint16_t *cls, const uint16_t *name) { return 0; }
BOOL ShowWindow(HANDLE wnd, int cmd) { return 0; }
BOOL EnableWindow(HANDLE wnd, BOOL enable) { return 0; }
HANDLE WindowFromPoint(POINT p) { return 0; }
