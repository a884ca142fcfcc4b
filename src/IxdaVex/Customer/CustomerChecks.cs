/*
 * Builds a catalogue of read-only hardware and Windows checks, each pairing an id, a Korean title
 * and advice with an async collector that yields a Collection. Collectors either run native
 * helpers on the thread pool through Native or send PowerShell scripts through the injected query
 * delegate, then turn the returned JSON objects into EvidenceRow and Fact lists. Status follows a
 * common pattern: Warning for reported errors, PartiallyAvailable when some value is missing,
 * Available otherwise. Empty or out-of-range responses throw MeasurementUnavailableException or
 * QueryFailureException instead of returning a result. The delegate fixed in the constructor is
 * the only instance state.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using MachineCare.Core;

namespace IxdaVex.Customer;

public sealed class CustomerChecks
{
    /// <summary>
    /// Every script-based collector goes through this delegate, called with the script, the token
    /// and a number (10, 12 or 15 here); StorageFrom is static and takes already fetched data
    /// instead.
    /// </summary>
    private readonly Func<string, CancellationToken, int, Task<JsonElement[]>> query;
    /// <summary>
    /// When no query is supplied, it falls back to WindowsQueries(null).QueryAsync.
    /// </summary>
    public CustomerChecks(Func<string, CancellationToken, int, Task<JsonElement[]>>? query = null) =>
        this.query = query ?? new WindowsQueries(null).QueryAsync;

    /// <summary>
    /// Cancellation is checked once before the action starts, and the token is also given to
    /// Task.Run, so an already cancelled token never runs the action; once running, the action is
    /// not interrupted.
    /// </summary>
    private static Task<Collection> Native(Func<Collection> action, CancellationToken ct) => Task.Run(() => { ct.ThrowIfCancellationRequested(); return action(); }, ct);
    /// <summary>
    /// Non-object elements such as JSON null or arrays read as null, so WindowsQueries.Text only
    /// ever sees objects.
    /// </summary>
    private static string? Text(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object ? WindowsQueries.Text(e, key) : null;
    /// <summary>
    /// NumberStyles.None accepts bare digits only, and zero counts as missing: "8" gives "8", "008"
    /// is normalised to "8", while "0", "-1", " 8" and "1,024" give null.
    /// </summary>
    private static string? Positive(JsonElement e, string key) => ulong.TryParse(Text(e, key), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
        ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    /// <summary>
    /// Each call creates fresh checks whose lambdas capture this instance, so they use its query
    /// delegate.
    /// </summary>
    public IReadOnlyList<CustomerCheck> Definitions() =>
    [
        new CustomerCheck("cpu", "CPU 모델 · 실행 가능한 논리 프로세서", "프로그램 권장 사양의 CPU 이름과 비교하세요. 모델·코어 수만으로 성능이나 고장을 판단하지 않습니다.", ct => Native(NativeWindows.Cpu, ct)),
        new CustomerCheck("cpu-cores", "CPU 물리 코어 · Windows 정보", "물리 코어와 논리 프로세서는 서로 다릅니다. 앱이 느리면 아래 사용률과 함께 확인하세요.", ct => CpuAsync(ct)),
        new CustomerCheck("ram", "설치된 메모리 용량", "사용하려는 프로그램의 메모리 요구량과 비교하세요. 용량 조회는 메모리 오류 검사가 아닙니다.", ct => Native(NativeWindows.InstalledRam, ct)),
        new CustomerCheck("usage", "현재 CPU · 메모리 사용량", "사용량이 높고 느리다면 작업을 저장한 뒤 사용하지 않는 프로그램을 직접 종료하세요. 순간 사용률만으로 부품 교체를 결정하지 마세요.", NativeWindows.UsageAsync),
        new CustomerCheck("os", "Windows 버전 · 켜져 있던 시간", "Windows 설정에서 업데이트 상태를 직접 확인하세요. 이 도구는 업데이트 설치나 재부팅을 하지 않습니다.", ct => Native(NativeWindows.OperatingSystem, ct)),
        new CustomerCheck("space", "시스템 드라이브 · 남은 공간", "가용 공간 10% 미만은 이 제품의 공간 확인 기준이며 고장 판정은 아닙니다. 필요한 파일을 백업하고 Windows 설정 → 시스템 → 저장소에서 사용량을 확인하세요. 자동 삭제하지 않습니다.", VolumesAsync),
        new CustomerCheck("disks", "저장장치 모델 · 용량", "여러 장치가 있으면 모델을 구분하세요. Windows의 OK 표시는 SMART 상세 검사나 표면 검사 결과가 아닙니다.", ct => TableAsync("Get-CimInstance Win32_DiskDrive | Select-Object Index,Model,Size,InterfaceType,Status", "Windows가 제공한 저장장치 목록입니다. 개인 파일이나 디스크 표면을 읽지 않습니다.", new[]{("Model","모델",""),("Size","용량","bytes"),("InterfaceType","연결 방식",""),("Status","Windows 상태 원문","")}, ct)),
        new CustomerCheck("storage-health", "지원되는 저장장치 상태 · 온도", "Windows가 경고 상태나 수정되지 않은 오류를 제공하면 중요한 자료의 백업부터 확인하세요. 정보가 없거나 Healthy여도 자료 안전을 보장하지 않습니다.", StorageAsync),
        new CustomerCheck("graphics", "그래픽카드 · 드라이버", "화면 문제가 있다면 아래 모델·드라이버 버전을 기록하고 PC/그래픽 제조사의 공식 안내를 확인하세요. 부하·오류 주입 시험은 하지 않습니다.", GraphicsAsync),
        new CustomerCheck("memory-modules", "메모리 모듈 · 설정 속도", "메모리를 추가하려면 PC 제조사의 호환 사양을 확인하세요. 표시 속도는 펌웨어 보고값이며 실시간 속도·SPD 직접 조회·오류 검사가 아닙니다.", ct => TableAsync("Get-CimInstance Win32_PhysicalMemory | Select-Object BankLabel,Capacity,ConfiguredClockSpeed,Manufacturer,PartNumber", "Windows가 노출한 메모리 모듈 정보입니다. 0인 용량·설정 속도는 확인 불가입니다.", new[]{("BankLabel","슬롯 표시",""),("Capacity","용량","bytes"),("ConfiguredClockSpeed","펌웨어 보고 설정 속도","MHz"),("Manufacturer","제조사",""),("PartNumber","부품 모델","")}, ct, "Capacity","ConfiguredClockSpeed")),
        new CustomerCheck("board", "메인보드 · BIOS 버전", "현재 제조사·모델·BIOS 버전을 확인하는 용도입니다. 이 프로그램은 BIOS를 업데이트하거나 설정을 바꾸지 않습니다.", BoardAsync),
        new CustomerCheck("battery", "지원되는 배터리 잔량", "배터리가 없는 데스크톱이나 값을 제공하지 않는 장치는 확인 불가가 맞습니다. 잔량으로 배터리 수명이나 건강도를 추정하지 않습니다.", BatteryAsync),
        new CustomerCheck("devices", "Windows 장치 오류 표시", "오류 코드가 있으면 장치 관리자에서 해당 장치 상태를 확인하세요. 드라이버 자동 설치·제거·장치 초기화는 하지 않습니다.", DevicesAsync),
        new CustomerCheck("events", "최근 7일의 Windows 주요 오류 기록", "과거 오류는 현재 고장의 증명이 아닙니다. 같은 문제가 반복되는지 증상·시간과 함께 기록해 상담하세요.", EventsAsync)
    ];
    /// <summary>
    /// Keys listed in positive go through Positive, so a reported zero shows as missing rather than
    /// as a value.
    /// </summary>
    private async Task<Collection> TableAsync(string script, string explanation, (string key, string name, string unit)[] fields, CancellationToken ct, params string[] positive)
    {
        var data = await query(script, ct, 10);
        // An empty reply means the data is unavailable, while more than 128 rows is treated as a
        // failed query.
        if (data.Length == 0) throw new MeasurementUnavailableException("Windows 제공자에 반환 항목이 없습니다.");
        if (data.Length > 128) throw new QueryFailureException("장치 정보 반환 개수 제한 초과");
        // Row titles are 1-based ("항목 1" for the first element), and the source label is the
        // script's second space-separated word, e.g. "Win32_DiskDrive", so every script must start
        // "Get-CimInstance <class>".
        var rows = data.Select((e,i) => new EvidenceRow($"항목 {i+1}", fields.Select(f => new Fact(f.name, positive.Contains(f.key) ? Positive(e,f.key) : Text(e,f.key), f.unit, "Windows CIM / " + script.Split(' ')[1])).ToArray())).ToArray();
        // A single null or blank fact in any row, including one nulled by Positive, makes the
        // whole result partial.
        var incomplete = rows.Any(r => r.Facts.Any(f => string.IsNullOrWhiteSpace(f.Value)));
        return new(incomplete ? CheckStatus.PartiallyAvailable : CheckStatus.Available, explanation, rows, incomplete ? "일부 값이 제공되지 않아 해당 값은 확인 불가입니다." : null);
    }
    private async Task<Collection> CpuAsync(CancellationToken ct)
    {
        // All four counts and cache sizes are positive-only, so a zero L3 cache is shown as
        // unavailable, matching the explanation text.
        var c = await TableAsync("Get-CimInstance Win32_Processor | Select-Object Name,NumberOfCores,NumberOfLogicalProcessors,L2CacheSize,L3CacheSize", "Windows가 보고한 CPU별 코어·캐시 용량입니다. 가상 머신·프로세스 제한·프로세서 그룹에 따라 다른 값과 범위가 다를 수 있습니다. 캐시0은 미제공과 구분되지 않아 확인 불가로 표시합니다.", new[]{("Name","CPU 모델",""),("NumberOfCores","물리 코어","개"),("NumberOfLogicalProcessors","논리 프로세서","개"),("L2CacheSize","L2 캐시 보고 용량","KiB"),("L3CacheSize","L3 캐시 보고 용량","KiB")}, ct, "NumberOfCores","NumberOfLogicalProcessors","L2CacheSize","L3CacheSize");
        // The extra row comes from .NET intrinsic flags for the current process, not from CIM, and
        // leaves the status from TableAsync unchanged.
        return c with { Evidence = [.. c.Evidence, new EvidenceRow("현재 프로세스에서 사용할 수 있는 명령 기능", [new("SSE2",Sse2.IsSupported?"사용 가능":"미지원 또는 OS 비활성","", ".NET Sse2.IsSupported"),new("AVX2",Avx2.IsSupported?"사용 가능":"미지원 또는 OS 비활성","", ".NET Avx2.IsSupported"),new("AES",System.Runtime.Intrinsics.X86.Aes.IsSupported?"사용 가능":"미지원 또는 OS 비활성","", ".NET Aes.IsSupported")])] };
    }
    private async Task<Collection> VolumesAsync(CancellationToken ct)
    {
        var c = await VolumeSpace.CollectAsync(ct);
        // The root of the Windows folder loses its trailing backslash, e.g. "C:\" becomes "C:", to
        // match the drive fact's format.
        var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\');
        // Only the row whose "드라이브" fact equals the system drive, ignoring case, gets the suffix;
        // other rows keep their titles.
        return c with { Evidence = c.Evidence.Select(r => r with { Title = r.Title + (r.Facts.Any(f => f.Name=="드라이브" && string.Equals(f.Value,system,StringComparison.OrdinalIgnoreCase)) ? " · Windows 시스템 드라이브" : "") }).ToArray() };
    }
    /// <summary>
    /// Codes other than "0", "1" and "2", including null, map to "확인 불가", which StorageFrom relies
    /// on to detect a missing health value.
    /// </summary>
    public static string Health(string value) => value switch { "0" => "Windows 공급자: Healthy (정상 보고)", "1" => "Windows 공급자: Warning (주의)", "2" => "Windows 공급자: Unhealthy (비정상 보고)", _ => "확인 불가" };
    /// <summary>
    /// Per disk, the script keeps a reliability counter only when exactly one comes back:
    /// CounterState is 'provided' then, 'not-provided' for zero or several, and 'unavailable' when
    /// the cmdlet throws; HealthStatus and OperationalStatus are cast to integers.
    /// </summary>
    private async Task<Collection> StorageAsync(CancellationToken ct) =>
        StorageFrom(await query("foreach($d in @(Get-PhysicalDisk -ErrorAction Stop)) {\n  $c=$null; $cs='not-provided'\n  try { $a=@($d | Get-StorageReliabilityCounter -ErrorAction Stop);if($a.Count -eq 1){$c=$a[0];$cs='provided'} } catch { $cs='unavailable' }\n  [pscustomobject]@{Id=$d.DeviceId;Model=$d.FriendlyName;Health=if($null -eq $d.HealthStatus){$null}else{[int]$d.HealthStatus};Operational=@($d.OperationalStatus | ForEach-Object {[int]$_});CounterState=$cs;Temperature=$c.Temperature;PowerOnHours=$c.PowerOnHours;ReadErrorsUncorrected=$c.ReadErrorsUncorrected;WriteErrorsUncorrected=$c.WriteErrorsUncorrected}\n}", ct, 15));
    public static Collection StorageFrom(JsonElement[] data)
    {
        // Unlike TableAsync, both an empty reply and more than 128 disks raise the same
        // unavailable exception.
        if (data.Length > 128 || data.Length == 0) throw new MeasurementUnavailableException("이용 가능한 저장장치 상태 정보가 없거나 응답 개수가 범위를 벗어났습니다.");
        // All ids are gathered first so each disk can be checked for uniqueness.
        var ids = data.Select(e => Text(e,"Id")).ToArray();
        var warning=false;var incomplete=false;var rows=new List<EvidenceRow>();
        foreach(var e in data){
            var id=Text(e,"Id");var h=Text(e,"Health");
            // A missing id also counts as duplicate; two disks both reporting Id "0" are both
            // marked, showing an unclear health text and adding no health warning.
            var duplicate = string.IsNullOrWhiteSpace(id) || ids.Count(x=>x==id)!=1;
            incomplete |= duplicate || string.IsNullOrWhiteSpace(Text(e,"Model")) || Health(h)=="확인 불가" || Text(e,"CounterState")!="provided";
            // The pattern binds as h is ("1" or "2"), so only a uniquely identified disk reporting
            // Warning or Unhealthy raises the warning.
            warning |= !duplicate && h is "1" or "2";
            var facts=new List<Fact>{new("장치 표시",Text(e,"Model"),"","Get-PhysicalDisk.FriendlyName"),new("Windows 건강 상태",duplicate?"확인 불가 · 장치 구분 불명확":Health(h),"","MSFT_PhysicalDisk.HealthStatus"),new("동작 상태 원래 코드",Text(e,"Operational"),"","MSFT_PhysicalDisk.OperationalStatus")};
            foreach(var (v,n,u) in new[]{("Temperature","공급자 온도","°C"),("PowerOnHours","공급자 사용 시간","시간"),("ReadErrorsUncorrected","수정되지 않은 읽기 오류","회"),("WriteErrorsUncorrected","수정되지 않은 쓰기 오류","회")}){
                // A counter is shown only for a unique disk with provided counters and a plain
                // unsigned integer; a temperature of "0" is treated as missing, and any
                // uncorrected read or write count above zero, e.g. "3", sets the warning.
                var raw=Text(e,v);var ok=!duplicate&&Text(e,"CounterState")=="provided"&&ulong.TryParse(raw,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out _);if(v=="Temperature"&&raw=="0")ok=false;facts.Add(new(n,ok?raw:null,u,"MSFT_StorageReliabilityCounter."+v));incomplete|=!ok;if(ok&&v.EndsWith("Uncorrected")&&ulong.Parse(raw!,System.Globalization.CultureInfo.InvariantCulture)>0)warning=true;
            }
            rows.Add(new("저장장치 "+(id??"식별 불가"),facts));
        }
        // Warning outranks PartiallyAvailable, but the failure note is still attached whenever
        // something was incomplete.
        return new(warning?CheckStatus.Warning:incomplete?CheckStatus.PartiallyAvailable:CheckStatus.Available,"Windows 제공자가 반환한 상태와 계수입니다. 장치 객체에 연결된 계수만 표시합니다. 0은 공급자 기본값일 수도 있으며 수명·남은 일수·고장 원인을 계산하지 않습니다.",rows,incomplete?"일부 장치/계수는 권한·연결 방식·공급자 제한으로 확인 불가입니다.":null);
    }
    private async Task<Collection> GraphicsAsync(CancellationToken ct)
    {
        var data=await query("Get-CimInstance Win32_VideoController | Select-Object Name,DriverVersion,DriverDate,ConfigManagerErrorCode",ct,10);
        if(data.Length==0) throw new MeasurementUnavailableException("그래픽 장치 정보 미제공");
        // Each controller becomes one row titled by its name, with a placeholder title when the
        // name is missing.
        var rows=data.Select(e=>new EvidenceRow(Text(e,"Name")??"그래픽카드 확인 불가",[new("드라이버 버전",Text(e,"DriverVersion"),"","Win32_VideoController.DriverVersion"),new("드라이버 날짜 원문",Text(e,"DriverDate"),"","Win32_VideoController.DriverDate"),new("Windows 장치 오류 코드",Text(e,"ConfigManagerErrorCode"),"","Win32_VideoController.ConfigManagerErrorCode")])).ToArray();
        var incomplete=data.Any(e=>string.IsNullOrWhiteSpace(Text(e,"Name"))||string.IsNullOrWhiteSpace(Text(e,"DriverVersion"))||!uint.TryParse(Text(e,"ConfigManagerErrorCode"),out _));
        // Any parsable nonzero ConfigManagerErrorCode yields Warning; a missing name, missing
        // driver version or unparsable code only makes the result partial.
        return new(data.Any(e=>uint.TryParse(Text(e,"ConfigManagerErrorCode"),out var code)&&code!=0)?CheckStatus.Warning:incomplete?CheckStatus.PartiallyAvailable:CheckStatus.Available,"Windows에 등록된 그래픽 장치·드라이버입니다. 오류 코드 0은 장치 관리자에서 보고한 상태이며 GPU 부하·메모리 정합성 검사를 뜻하지 않습니다. 부정확할 수 있는 WMI 비디오 메모리 용량은 표시하지 않습니다.",rows);
    }
    private async Task<Collection> BoardAsync(CancellationToken ct)
    {
        // A failure of the board query propagates unchanged; only the BIOS query below is guarded.
        var b=await TableAsync("Get-CimInstance Win32_BaseBoard | Select-Object Manufacturer,Product,Version","메인보드와 BIOS의 Windows 보고값입니다. 일련번호는 수집하지 않습니다.", new[]{("Manufacturer","제조사",""),("Product","제품",""),("Version","버전","")}, ct);
        // The result is Available only when both tables are, with board rows before BIOS rows; any
        // BIOS failure other than cancellation or ProcessCleanupException marks the whole check
        // Unavailable but keeps the board evidence, with a SafeError.Code reason.
        try{var bios=await TableAsync("Get-CimInstance Win32_BIOS | Select-Object Manufacturer,SMBIOSBIOSVersion","BIOS 버전", new[]{("Manufacturer","BIOS 제조사",""),("SMBIOSBIOSVersion","BIOS 버전","")}, ct);
        return b with { Status=b.Status==CheckStatus.Available&&bios.Status==CheckStatus.Available?CheckStatus.Available:CheckStatus.PartiallyAvailable,Evidence=[.. b.Evidence, .. bios.Evidence] };}
        catch(Exception e) when (e is not OperationCanceledException and not ProcessCleanupException) {return b with { Status=CheckStatus.Unavailable, FailureReason="BIOS 확인 불가: "+SafeError.Code(e)};}
    }
    private async Task<Collection> BatteryAsync(CancellationToken ct)
    {
        var data=await query("Get-CimInstance Win32_Battery | Select-Object Name,EstimatedChargeRemaining",ct,10);
        if(data.Length==0) throw new MeasurementUnavailableException("배터리 없음 또는 장치가 정보를 제공하지 않음");
        // Only integers from 0 to 100 are kept, so "101" or "abc" become null.
        var rows=data.Select(e=>new EvidenceRow(Text(e,"Name")??"배터리",[new Fact("보고된 잔량",int.TryParse(Text(e,"EstimatedChargeRemaining"),out var n)&&n>=0&&n<=100?n.ToString():null,"%","Win32_Battery.EstimatedChargeRemaining")])).ToArray();
        // Each row holds exactly one fact, so Facts[0] is the charge value.
        return new(rows.Any(r=>r.Facts[0].Value==null)?CheckStatus.PartiallyAvailable:CheckStatus.Available,"Windows가 제공한 잔량입니다. 완충 용량·설계 용량·수명 측정은 아닙니다.",rows);
    }
    private async Task<Collection> DevicesAsync(CancellationToken ct)
    {
        // The first object is a count record of devices whose error code is nonzero or missing,
        // followed by at most 40 device records, so Total can exceed the number of detail rows.
        var data=await query("$a=@(Get-CimInstance Win32_PnPEntity | Where-Object {$null -eq $_.ConfigManagerErrorCode -or $_.ConfigManagerErrorCode -ne 0}); [pscustomobject]@{Kind='Count';Total=$a.Count}; $a | Select-Object -First 40 | ForEach-Object {[pscustomobject]@{Kind='Device';Name=$_.Name;Code=$_.ConfigManagerErrorCode}}",ct,12);
        // The first element must carry a non-negative integer Total; its Kind is not checked.
        if(data.Length==0 || !int.TryParse(Text(data[0],"Total"),out var total) || total<0) throw new QueryFailureException("장치 오류 집계가 올바르지 않습니다.");
        // Skip(1) drops the count record, leaving only device rows.
        var rows=new List<EvidenceRow>{new("오류 코드 또는 코드 미제공 장치",[new Fact("표시 대상",total.ToString(),"개","Win32_PnPEntity.ConfigManagerErrorCode")])};rows.AddRange(data.Skip(1).Select(e=>new EvidenceRow(Text(e,"Name")??"장치 이름 확인 불가",[new Fact("장치 오류 코드",Text(e,"Code"),"","Win32_PnPEntity.ConfigManagerErrorCode")])));
        return new(total>0?CheckStatus.Warning:CheckStatus.Available,"등록된 장치의 비제로/미제공 오류 코드를 확인합니다. 상세는 최대40개입니다. 0개여도 모든 하드웨어가 정상이라는 뜻은 아닙니다.",rows);
    }
    private async Task<Collection> EventsAsync(CancellationToken ct)
    {
        // Only critical and error entries (levels 1 and 2) from the System log in the last 7 days
        // are read, capped at 30; "no matching events" is swallowed as zero, other errors are
        // rethrown, and times are UTC round-trip strings.
        var data=await query("$a=@(); try {$a=@(Get-WinEvent -FilterHashtable @{LogName='System';Level=@(1,2);StartTime=(Get-Date).AddDays(-7)} -MaxEvents 30 -ErrorAction Stop)} catch {if($_.FullyQualifiedErrorId -notmatch '^NoMatchingEventsFound'){throw}}; [pscustomobject]@{Kind='Count';Count=$a.Count}; $a | ForEach-Object {[pscustomobject]@{Kind='Event';Id=$_.Id;Provider=$_.ProviderName;Time=$_.TimeCreated.ToUniversalTime().ToString('o')}}",ct,12);
        // The count must lie between 0 and 30, the -MaxEvents cap used by the script.
        if(data.Length==0 || !int.TryParse(Text(data[0],"Count"),out var count) || count is <0 or>30) throw new QueryFailureException("이벤트 응답 집계가 올바르지 않습니다.");
        var rows=new List<EvidenceRow>{new("최근7일 · 최대30개",[new Fact("반환 기록",count.ToString(),"개","Windows System log Level1/2; max30")])};
        rows.AddRange(data.Skip(1).Select(e=>new EvidenceRow("이벤트 "+Text(e,"Id"),[new Fact("공급자",Text(e,"Provider"),"","Get-WinEvent.ProviderName"),new Fact("시각 UTC",Text(e,"Time"),"","Get-WinEvent.TimeCreated")])));
        // Any returned event, even one, turns the check into a Warning.
        return new(count>0?CheckStatus.Warning:CheckStatus.Available,"최근 오류 기록의 ID·공급자·시각만 읽습니다. 이벤트 본문·고객 파일 내용은 수집하지 않습니다. 기록 없음은 현재 시스템 정상의 증거가 아닙니다.",rows);
    }
}
