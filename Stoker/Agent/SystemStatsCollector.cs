/*
 * Builds a machine-wide SystemStats snapshot: CPU, memory, uptime and fixed-disk usage, gathered
 * through kernel32 calls and DriveInfo. CPU usage is a delta between consecutive Collect calls, so
 * the instance keeps the previous system times and reports 0 on its first call.
 */
using System.Runtime.InteropServices;
using Stoker.Shared;

namespace Stoker.Agent;

public class SystemStatsCollector
{
    private long _prevIdle;
    private long _prevKernel;
    private long _prevUser;
    private bool _primed;

    public SystemStats Collect()
    {
        var stats = new SystemStats
        {
            CpuPercent = SampleCpu(),
            UptimeHours = Math.Round(Environment.TickCount64 / 3_600_000.0, 1)
        };

        // dwLength must hold the struct size before the call; if the call fails, the memory fields
        // keep their defaults.
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref mem))
        {
            stats.MemTotalMb = Math.Round(mem.ullTotalPhys / 1048576.0);
            stats.MemUsedMb = Math.Round((mem.ullTotalPhys - mem.ullAvailPhys) / 1048576.0);
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Removable, network and not-ready drives are skipped; the trailing backslash is
            // trimmed from names such as C:\ to give C:.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                continue;
            stats.Disks.Add(new DiskStats
            {
                Name = drive.Name.TrimEnd('\\'),
                TotalGb = Math.Round(drive.TotalSize / 1073741824.0, 1),
                UsedGb = Math.Round((drive.TotalSize - drive.TotalFreeSpace) / 1073741824.0, 1)
            });
        }
        return stats;
    }

    private double SampleCpu()
    {
        // On failure it returns 0 and leaves the baseline untouched.
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            return 0;

        var i = ToLong(idle);
        var k = ToLong(kernel);
        var u = ToLong(user);

        double percent = 0;
        if (_primed)
        {
            var idleDelta = i - _prevIdle;
            // For example, kernel delta 800, user delta 200 and idle delta 600 give a total of
            // 1000 and busy time 400, which is 40%.
            var totalDelta = k - _prevKernel + (u - _prevUser); // kernel time already includes idle
            if (totalDelta > 0)
                percent = Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
        }

        _prevIdle = i;
        _prevKernel = k;
        _prevUser = u;
        _primed = true;
        return Math.Round(percent, 1);
    }

    /// <summary>
    /// Joins the two 32-bit halves into one 64-bit count of 100-nanosecond intervals.
    /// </summary>
    private static long ToLong(FILETIME ft) => ((long)ft.dwHighDateTime << 32) | ft.dwLowDateTime;

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME { public uint dwLowDateTime; public uint dwHighDateTime; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
}
