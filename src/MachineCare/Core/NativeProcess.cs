using System.Diagnostics;

namespace MachineCare.Core;

/// <summary>Stops a process that a query started and owns.</summary>
public interface IProcessTerminator
{
    void KillOwned(Process process);
}

public sealed record ProcessOutput(int ExitCode, string Stdout, string Stderr, ProcessCleanupInfo Cleanup);

public sealed record ProcessCleanupInfo(int ProcessId, bool ExitConfirmed, bool StdoutSettled, bool StderrSettled,
    bool Success, string? FailureReason, string? StdoutError = null, string? StderrError = null);

/// <summary>Only the concrete Process instance owned by this call is stopped. Never kills the parent executable or other processes.</summary>
public sealed class DirectProcessTerminator : IProcessTerminator
{
    public void KillOwned(Process process)
    {
        // An exited process is not killed. Kill() without arguments stops only this process and
        // not its child tree.
        if (!process.HasExited) process.Kill();
    }
}

/// <summary>
/// Because it derives from QueryFailureException, handlers for query failures also catch cleanup
/// failures.
/// </summary>
public sealed class ProcessCleanupException(string reason) : QueryFailureException(reason);

internal static class NativeProcess
{
    /// <summary>
    /// Runs the process to its end and reads both streams. When the timeout passes or the token is
    /// cancelled, the process is stopped through the terminator, and its exit and both streams must
    /// settle within five seconds; otherwise ProcessCleanupException gives what was not confirmed.
    /// </summary>
    internal static async Task<ProcessOutput> RunAsync(ProcessStartInfo info, TimeSpan timeout, IProcessTerminator terminator, CancellationToken ct)
    {
        using var process = Process.Start(info) ?? throw new QueryFailureException("조회 프로그램을 시작하지 못했습니다.");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).WaitAsync(limit.Token).ConfigureAwait(false);
            return new(process.ExitCode, stdout.Result, stderr.Result, new(process.Id, true, true, true, true, null));
        }
        catch (OperationCanceledException) when (limit.IsCancellationRequested)
        {
            var cleanup = await StopAsync(process, stdout, stderr, terminator).ConfigureAwait(false);
            if (!cleanup.Success) throw new ProcessCleanupException(cleanup.FailureReason!);
            ct.ThrowIfCancellationRequested();
            throw new QueryFailureException($"Windows 조회가 {timeout.TotalSeconds}초 안에 끝나지 않아 중지했습니다.");
        }
    }

    private static async Task<ProcessCleanupInfo> StopAsync(Process process, Task<string> stdout, Task<string> stderr, IProcessTerminator terminator)
    {
        string? killError = null;
        try { terminator.KillOwned(process); }
        catch (Exception error) { killError = SafeError.Code(error); }
        using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var exited = true;
        try { await process.WaitForExitAsync(grace.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { exited = false; }
        try { await Task.WhenAll(stdout, stderr).WaitAsync(grace.Token).ConfigureAwait(false); }
        catch (Exception) { }
        // A stream that ended with an error is settled too; its error kind is kept.
        string? Error(Task<string> stream) => stream.Exception?.InnerException is { } e ? SafeError.Code(e) : null;
        var missing = new[] { (exited, "종료"), (stdout.IsCompleted, "표준 출력"), (stderr.IsCompleted, "오류 출력") }.Where(c => !c.Item1).Select(c => c.Item2).ToArray();
        var success = missing.Length == 0;
        var reason = success ? null : $"조회 프로세스를 중지했지만 {string.Join("·", missing)} 정리를 확인하지 못했습니다." + (killError is null ? "" : $" 중지 요청 실패: {killError}");
        return new(process.Id, exited, stdout.IsCompleted, stderr.IsCompleted, success, reason, Error(stdout), Error(stderr));
    }
}
