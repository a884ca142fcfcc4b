/* Stand-in for the four kernel32.dll functions that NativeWindows imports, computed from this
 * machine's /proc/meminfo, /proc/stat and clock in Windows' units and layouts. stubs/windows builds
 * it into .tools/kernel32.dll.so, the name that .NET on Linux probes for "kernel32.dll". */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t length, load;
    uint64_t total_phys, avail_phys, total_page_file, avail_page_file, total_virtual, avail_virtual, avail_extended_virtual;
} MEMORYSTATUSEX;

/* The /proc/meminfo fields that the functions below read, in kB; a missing field stays 0. */
typedef struct { unsigned long long total, avail, swap_total, swap_free; } MEMINFO;

/* Reads /proc/meminfo once, so that all fields come from one snapshot. */
static void read_meminfo(MEMINFO *m)
{
    char line[256];
    FILE *f = fopen("/proc/meminfo", "r");
    memset(m, 0, sizeof *m);
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        sscanf(line, "MemTotal: %llu", &m->total);
        sscanf(line, "MemAvailable: %llu", &m->avail);
        sscanf(line, "SwapTotal: %llu", &m->swap_total);
        sscanf(line, "SwapFree: %llu", &m->swap_free);
    }
    fclose(f);
}

int GetPhysicallyInstalledSystemMemory(uint64_t *kb)
{
    MEMINFO m;
    read_meminfo(&m);
    *kb = m.total;
    if (*kb == 0) { errno = EIO; return 0; }
    return 1;
}

/* Windows refuses a structure whose length is not set to its size. The page file is RAM plus swap;
 * the virtual address space sizes are not read by the program and stay 0. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (status->length != sizeof *status) { errno = EINVAL; return 0; }
    MEMINFO m;
    read_meminfo(&m);
    uint64_t total = m.total * 1024, avail = m.avail * 1024;
    if (total == 0) { errno = EIO; return 0; }
    memset(&status->load, 0, sizeof *status - sizeof status->length);
    status->total_phys = total;
    status->avail_phys = avail;
    status->load = (uint32_t)(100 * (total - avail) / total);
    status->total_page_file = total + m.swap_total * 1024;
    status->avail_page_file = avail + m.swap_free * 1024;
    return 1;
}

static void set_filetime(FILETIME *t, unsigned long long ticks, long hz)
{
    uint64_t hundred_ns = (uint64_t)ticks * (10000000 / hz);
    t->low = (uint32_t)hundred_ns;
    t->high = (uint32_t)(hundred_ns >> 32);
}

/* Sums of all processors in 100 ns units; kernel time includes idle, as on Windows. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, nice = 0, sys = 0, idl = 0, iowait = 0, irq = 0, softirq = 0;
    long hz = sysconf(_SC_CLK_TCK);
    FILE *f = fopen("/proc/stat", "r");
    if (!f) { errno = EIO; return 0; }
    int read = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &nice, &sys, &idl, &iowait, &irq, &softirq);
    fclose(f);
    if (read < 4 || hz <= 0) { errno = EIO; return 0; }
    set_filetime(idle, idl + iowait, hz);
    set_filetime(kernel, sys + irq + softirq + idl + iowait, hz);
    set_filetime(user, u + nice, hz);
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}
