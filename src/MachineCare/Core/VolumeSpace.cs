namespace MachineCare.Core;

public static class VolumeSpace
{
    /// <summary>
    /// One row per ready fixed drive. Less than 10% free on any drive makes the result a Warning.
    /// </summary>
    public static Task<Collection> CollectAsync(CancellationToken ct) => Task.Run(() =>
    {
        var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray();
        if (drives.Length == 0) throw new MeasurementUnavailableException("고정 드라이브 정보를 읽을 수 없습니다.");
        var rows = drives.Select(d =>
        {
            // "C:\" is shown as "C:", the form VolumesAsync compares with the Windows folder's root.
            var name = d.Name.TrimEnd('\\');
            return new EvidenceRow("드라이브 " + name, [
                new Fact("드라이브", name, "", "DriveInfo.Name"),
                new Fact("전체 용량", d.TotalSize.ToString(), "bytes", "DriveInfo.TotalSize"),
                new Fact("남은 공간", d.AvailableFreeSpace.ToString(), "bytes", "DriveInfo.AvailableFreeSpace"),
                new Fact("남은 비율", d.TotalSize > 0 ? NativeWindows.Number(100d * d.AvailableFreeSpace / d.TotalSize) : null, "%", "AvailableFreeSpace / TotalSize")]);
        }).ToArray();
        var low = drives.Any(d => d.AvailableFreeSpace * 10 < d.TotalSize);
        return new Collection(low ? CheckStatus.Warning : CheckStatus.Available, "Windows가 보고한 고정 드라이브의 전체 용량과 남은 공간입니다. 파일 내용은 읽지 않습니다.", rows);
    }, ct);
}
