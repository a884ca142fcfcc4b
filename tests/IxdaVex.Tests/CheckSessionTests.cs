/*
 * Exercises CheckSession.RunAsync on cancellation, cleanup failure and unexpected exceptions, and
 * checks the HTML that ReportFile.SaveNew writes. Each session test builds CustomerCheck values
 * whose collect delegate returns the shared Done collection, throws, or sets a local flag. The
 * test then reads the returned report's findings in check order. One test also compares them with
 * the sequence the Recorder received.
 */
using System.Text;
using IxdaVex.Customer;
using MachineCare.Core;

namespace IxdaVex.Tests;

public class CheckSessionTests
{
    /// <summary>
    /// Shared successful result with no evidence rows, returned by every check that is meant to
    /// pass.
    /// </summary>
    private static readonly Collection Done = new(CheckStatus.Available, "설명", []);

    /// <summary>
    /// Passes the id as both the id and the name, so checks differ only in what their collect
    /// delegate does.
    /// </summary>
    private static CustomerCheck Check(string id, Func<CancellationToken, Task<Collection>> collect) => new(id, id, "조치", collect);

    /// <summary>
    /// Adds each finding synchronously as it is reported, so Seen holds every finding in order once
    /// RunAsync returns.
    /// </summary>
    private sealed class Recorder : IProgress<Finding>
    {
        public List<Finding> Seen { get; } = [];
        public void Report(Finding value) => Seen.Add(value);
    }

    [Fact]
    public async Task Cancellation_StopsTheRunningCheckAndMarksTheRestWithoutRunningThem()
    {
        using var stop = new CancellationTokenSource();
        var ran = false;
        var progress = new Recorder();
        // Check b cancels the token itself and then awaits a delay that observes it, so
        // cancellation lands while b is running. By then a has already finished, and c must be
        // marked without its delegate being called.
        var report = await CheckSession.RunAsync([
            Check("a", _ => Task.FromResult(Done)),
            Check("b", async ct => { stop.Cancel(); await Task.Delay(1000, ct); return Done; }),
            Check("c", _ => { ran = true; return Task.FromResult(Done); })], progress, stop.Token);
        Assert.False(ran);
        Assert.True(report.Cancelled);
        Assert.Equal(["확인됨", "중단됨", "중단됨"], report.Findings.Select(f => f.State));
        // Every finding in the report must also have gone through progress, in the same order.
        Assert.Equal(report.Findings, progress.Seen);
    }

    [Fact]
    public async Task CleanupFailure_StartsNoLaterCheck()
    {
        var ran = false;
        // The ProcessCleanupException is thrown straight from the delegate rather than returned in
        // a faulted task. Its message becomes a's reason, and b gets the fixed "not started"
        // reason without running.
        var report = await CheckSession.RunAsync([
            Check("a", _ => throw new ProcessCleanupException("정리 실패")),
            Check("b", _ => { ran = true; return Task.FromResult(Done); })], new Recorder(), CancellationToken.None);
        Assert.False(ran);
        Assert.Equal("정리 실패", report.Findings[0].Reason);
        Assert.Equal("이전 조회 프로세스의 종료를 확인하지 못해 후속 조회를 시작하지 않았습니다.", report.Findings[1].Reason);
    }

    [Fact]
    public async Task UnexpectedErrors_ShowOnlyTheirKind()
    {
        // An ordinary exception whose message holds a local path must show only its type name,
        // while a MeasurementUnavailableException's message is shown as written.
        var report = await CheckSession.RunAsync([
            Check("a", _ => throw new InvalidOperationException(@"C:\Users\kim\secret")),
            Check("b", _ => throw new MeasurementUnavailableException("값 없음"))], new Recorder(), CancellationToken.None);
        Assert.DoesNotContain("secret", report.Findings[0].Reason);
        Assert.Contains(nameof(InvalidOperationException), report.Findings[0].Reason);
        Assert.Equal("값 없음", report.Findings[1].Reason);
    }

    [Fact]
    public void Report_EncodesTextAndNeverOverwritesAFile()
    {
        // The name carries markup and the fact value is null, so the test covers both HTML
        // encoding and how a missing value is rendered.
        var finding = new Finding("x", "<b>이름</b>", "확인됨", "설명", "조치", [new EvidenceRow("행", [new Fact("값", null, "개", "출처")])]);
        var report = new CustomerReport(Brand.Product, Brand.Version, DateTimeOffset.Now, DateTimeOffset.Now, false, [finding]);
        var path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid()}.html");
        ReportFile.SaveNew(report, path);
        var bytes = File.ReadAllBytes(path);
        var html = Encoding.UTF8.GetString(bytes);
        // 0xEF is the first byte of a UTF-8 byte order mark, so the file must be written without
        // one.
        Assert.NotEqual(0xEF, bytes[0]);
        Assert.Contains("&lt;b&gt;이름&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>", html);
        // The null fact value is rendered as "확인 불가", followed by the fact's unit.
        Assert.Contains("<dd>확인 불가 개", html);
        // A second save to an existing path must throw IOException and leave the first file's
        // bytes unchanged.
        Assert.Throws<IOException>(() => ReportFile.SaveNew(report with { Findings = [] }, path));
        Assert.Equal(bytes, File.ReadAllBytes(path));
        File.Delete(path);
    }
}
