/* Stand-in for the two kernel32.dll calls of SystemStatsCollector off Windows, built as a native
   library named kernel32.dll beside the agent: GetSystemTimes from /proc/stat, GlobalMemoryStatusEx
   from /proc/meminfo. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static void set_filetime(FILETIME *ft, unsigned long long ticks, long hz)
{
    unsigned long long t = ticks * 10000000ULL / (unsigned long long)hz; /* 100 ns units */
    ft->dwLowDateTime = (uint32_t)t;
    ft->dwHighDateTime = (uint32_t)(t >> 32);
}

/* Kernel time includes idle time, as on Windows. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long us = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, sirq = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (n < 4) return 0;
    long hz = sysconf(_SC_CLK_TCK);
    if (idle) set_filetime(idle, id + io, hz);
    if (kernel) set_filetime(kernel, sy + irq + sirq + id + io, hz);
    if (user) set_filetime(user, us + ni, hz);
    return 1;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256];
    unsigned long long v, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %llu kB", &v) == 1) total = v * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &v) == 1) avail = v * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    memset((char *)m + sizeof m->dwLength, 0, sizeof *m - sizeof m->dwLength);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}
