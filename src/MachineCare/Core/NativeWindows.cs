/*
 * Reads Windows hardware and OS values from the registry and through native calls, and returns
 * each reading as a Collection of named facts that records its source. Cpu, InstalledRam and
 * OperatingSystem each read once and return. UsageAsync takes two samples two seconds apart and
 * derives interval figures from the differences. A failed native call raises
 * MeasurementUnavailableException through Require, and inconsistent sample values raise
 * QueryFailureException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace MachineCare.Core;

internal static class NativeWindows
{
    /// <summary>
    /// Gives at most three decimals, drops trailing zeros and always uses a dot, so 66.66666
    /// becomes "66.667" and 12.5 stays "12.5" whatever the machine culture is.
    /// </summary>
    internal static string Number(double number) => number.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Marshal.GetLastWin32Error only holds the call's error when the import declares SetLastError
    /// = true, so call this right after such an import.
    /// </summary>
    private static void Require(bool ok, string method) { if (!ok) throw new MeasurementUnavailableException($"{method}: Win32 오류 {Marshal.GetLastWin32Error()}"); }

    internal static Collection Cpu()
    {
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor") ?? throw new MeasurementUnavailableException("CPU 레지스트리 조회 경로 없음");
        var rows = new List<EvidenceRow>();
        var names = new HashSet<string>();
        // Each subkey is one logical processor entry, and the set collapses repeats, so eight
        // entries with one model give a single name. Different models are joined with " / ".
        foreach (var key in root.GetSubKeyNames())
        {
            using var cpu = root.OpenSubKey(key);
            if (cpu?.GetValue("ProcessorNameString") is string name && !string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
        }
        // An empty result is reported as unavailable rather than shown as a blank model.
        if (names.Count == 0) throw new MeasurementUnavailableException("CPU 모델 값 없음");
        rows.Add(new EvidenceRow("CPU", [
            new Fact("모델", string.Join(" / ", names), "", @"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\ProcessorNameString"),
            new Fact("논리 프로세서 수 (.NET)", Environment.ProcessorCount.ToString(), "개", "Environment.ProcessorCount")
        ]));
        return new(CheckStatus.Available, "CPU 모델은 Windows 레지스트리에서 조회했습니다. 설치 RAM 항목과 독립적으로 수집합니다.", rows, null);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong memoryKb);

    internal static Collection InstalledRam()
    {
        // The value is in KiB, so 16777216 KiB divided by 1048576 gives 16 GiB.
        Require(GetPhysicallyInstalledSystemMemory(out var kb), nameof(GetPhysicallyInstalledSystemMemory));
        // A zero size counts as unavailable even when the call reported success, and no other
        // memory value replaces it.
        if (kb == 0) throw new MeasurementUnavailableException("설치 RAM API가 유효한 용량을 반환하지 않았습니다. 다른 메모리 값으로 대체하지 않습니다.");
        return new(CheckStatus.Available, "설치 RAM은 GetPhysicallyInstalledSystemMemory 실제 값입니다. OS 사용 가능 메모리와 다를 수 있습니다.",
            [new("설치된 RAM", [
                new("설치 메모리 원래 값", kb.ToString(), "KiB", nameof(GetPhysicallyInstalledSystemMemory)),
                new("설치 메모리 환산", Number(kb / 1_048_576d), "GiB", "KiB / 1048576")])], null);
    }

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref VersionInfo version);

    internal static Collection OperatingSystem()
    {
        // RtlGetVersion needs Size set to the struct's byte size before the call. ServicePack
        // starts as an empty string so the marshaler has a string value to pass.
        var version = new VersionInfo { Size = (uint)Marshal.SizeOf<VersionInfo>(), ServicePack = "" };
        var status = RtlGetVersion(ref version);
        // An NTSTATUS of zero means success, and any other status is printed as eight hex digits.
        if (status != 0) throw new MeasurementUnavailableException($"RtlGetVersion NTSTATUS=0x{status:X8}");
        // The key may be missing, and every read below uses ?., so absent values become null or an
        // empty UBR part.
        using var current = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var uptime = TimeSpan.FromMilliseconds(GetTickCount64());
        var observedAt = DateTimeOffset.Now;
        // A build of 22000 or higher is labelled as the Windows 11 family. Boot time is the
        // observation time minus the tick count, so a clock change shifts it.
        return new(CheckStatus.Available,
            "버전은 RtlGetVersion 실제 빌드입니다. 레지스트리 ProductName은 Windows 11에서도 Windows 10으로 남을 수 있습니다. 부팅 시각은 측정 시각에서 OS 가동 시간을 뺀 계산값입니다.",
            [new("Windows",
                [new("Windows 계열 (빌드 기준)", version.Build >= 22_000 ? "Windows 11 계열" : "Windows 10 계열", "", "RtlGetVersion Build >= 22000"),
                new("버전·빌드", $"{version.Major}.{version.Minor}.{version.Build}.{current?.GetValue("UBR")}", "", "RtlGetVersion + 레지스트리 UBR"),
                new("표시 버전", current?.GetValue("DisplayVersion")?.ToString(), "", @"CurrentVersion 레지스트리"),
                new("ProductName 원래 값", current?.GetValue("ProductName")?.ToString(), "", @"CurrentVersion 레지스트리"),
                new("시스템 아키텍처", RuntimeInformation.OSArchitecture.ToString(), "", "RuntimeInformation.OSArchitecture")]),
            new("가동 시간",
                [new("가동 시간", Number(uptime.TotalHours), "시간", nameof(GetTickCount64)),
                new("부팅 시각 계산값", (observedAt - uptime).ToString("O"), "", "측정 시각 - GetTickCount64"),
                new("가동 시간 측정 시각", observedAt.ToString("O"), "", "DateTimeOffset.Now")])], null);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    internal static async Task<Collection> UsageAsync(CancellationToken token)
    {
        // Cancellation before the first sample, or during the delay, throws without returning a
        // partial result.
        token.ThrowIfCancellationRequested();
        var start = DateTimeOffset.Now;
        var watch = Stopwatch.StartNew();
        Require(GetSystemTimes(out var i1, out var k1, out var u1), nameof(GetSystemTimes));
        var m1 = Memory();
        // The delay is nominally two seconds, and the Stopwatch records the span that really
        // passed.
        await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
        Require(GetSystemTimes(out var i2, out var k2, out var u2), nameof(GetSystemTimes));
        var m2 = Memory();
        watch.Stop();
        var end = DateTimeOffset.Now;
        // The counters only grow, so a smaller second value means the samples can't be compared.
        if (k2.Ticks < k1.Ticks || u2.Ticks < u1.Ticks || i2.Ticks < i1.Ticks)
            throw new QueryFailureException("CPU 누적 시간 값이 역행했습니다.");
        // Kernel time includes idle time, so idle must fit inside kernel time both as totals and
        // as deltas.
        if (i1.Ticks > k1.Ticks || i2.Ticks > k2.Ticks || i2.Ticks - i1.Ticks > k2.Ticks - k1.Ticks)
            throw new QueryFailureException("CPU idle/kernel 시간의 범위가 일치하지 않습니다.");
        // The checked block turns an overflowing sum into an OverflowException. Example: Δkernel
        // 8,000,000 (including Δidle 6,000,000) plus Δuser 2,000,000 gives 10,000,000, and busy
        // 4,000,000 gives 40%.
        var total = checked((k2.Ticks - k1.Ticks) + (u2.Ticks - u1.Ticks));
        var idle = i2.Ticks - i1.Ticks;
        // A zero total would divide by zero.
        if (total == 0 || idle > total) throw new QueryFailureException("CPU 시간 차이를 계산할 수 없습니다.");
        var cpu = 100d * (total - idle) / total;
        // Memory guarantees a nonzero total and available ≤ total, so the result is 0–100. With 16
        // GiB total and 4 GiB available it gives 75.
        var memoryStart = 100d * (m1.TotalPhysical - m1.AvailablePhysical) / m1.TotalPhysical;
        var memoryEnd = 100d * (m2.TotalPhysical - m2.AvailablePhysical) / m2.TotalPhysical;
        return new(CheckStatus.Available,
            "CPU는 실제 누적 시간 차이의 구간 평균입니다. 메모리는 시작·끝 두 번의 스냅샷입니다. 사용률은 하드웨어 건강 판정이 아닙니다. 64개 초과 논리 CPU에서는 호출 프로세서 그룹 범위일 수 있습니다.",
            [new("CPU·메모리 측정", [
                new("CPU 구간 평균 사용률", Number(cpu), "%", "GetSystemTimes: 100 × (Δkernel + Δuser - Δidle) / (Δkernel + Δuser)"),
                new("메모리 시작 사용률", Number(memoryStart), "%", nameof(GlobalMemoryStatusEx)),
                new("메모리 끝 사용률", Number(memoryEnd), "%", nameof(GlobalMemoryStatusEx)),
                new("OS 사용 가능 물리 메모리 전체", m2.TotalPhysical.ToString(), "bytes", nameof(GlobalMemoryStatusEx)),
                new("끝 시점 남은 물리 메모리", m2.AvailablePhysical.ToString(), "bytes", nameof(GlobalMemoryStatusEx)),
                new("측정 시작", start.ToString("O"), "", "DateTimeOffset.Now"),
                new("측정 종료", end.ToString("O"), "", "DateTimeOffset.Now"),
                new("실제 측정 구간", Number(watch.Elapsed.TotalSeconds), "초", "Stopwatch"),
                new("CPU Δidle", idle.ToString(), "100ns", nameof(GetSystemTimes)),
                new("CPU Δkernel", (k2.Ticks - k1.Ticks).ToString(), "100ns", "GetSystemTimes (idle 포함)"),
                new("CPU Δuser", (u2.Ticks - u1.Ticks).ToString(), "100ns", nameof(GetSystemTimes))])], null);

        static MemoryStatus Memory()
        {
            // GlobalMemoryStatusEx needs Length set to the struct size before it fills the fields.
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            Require(GlobalMemoryStatusEx(ref status), nameof(GlobalMemoryStatusEx));
            if (status.TotalPhysical == 0 || status.AvailablePhysical > status.TotalPhysical)
                throw new QueryFailureException("메모리 API 값이 유효하지 않습니다.");
            return status;
        }
    }

    /// <summary>
    /// The field order follows MEMORYSTATUSEX, because the native call writes into this layout by
    /// position.
    /// </summary>
    private struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }
    /// <summary>
    /// Holds the two 32-bit halves of a 100 ns count. With High 1 and Low 5, Ticks is 4294967301.
    /// </summary>
    internal struct FileTime
    {
        public uint Low, High;
        public readonly ulong Ticks => ((ulong)High << 32) | Low;
    }
    /// <summary>
    /// Mirrors the OS version structure, including an inline 128-character service pack string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct VersionInfo
    {
        public uint Size, Major, Minor, Build, Platform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ServicePack;
    }
}
