/*
 * Runs real PowerShell scripts through WindowsQueries.QueryAsync(script, token, timeout in
 * seconds). The tests check how output objects map to JSON elements, how failures are reported,
 * and how timeout and cancellation end the process. A custom IProcessTerminator shows what happens
 * when the stop cannot be confirmed.
 */
using System.Diagnostics;
using MachineCare.Core;

namespace IxdaVex.Tests;

/// <summary>Runs WindowsQueries through powershell.exe, the stand-in that the test command puts on PATH.</summary>
public class WindowsQueriesTests
{
    /// <summary>
    /// Shared instance built with a null terminator; the cleanup test builds its own instance with
    /// a Refuser.
    /// </summary>
    private static readonly WindowsQueries Queries = new(null);

    [Fact]
    public async Task Query_GivesOneElementPerOutputObject()
    {
        // Three output objects give three elements. Text returns numbers as text, keeps Korean
        // text intact, and returns null both for $null and for a missing property.
        var many = await Queries.QueryAsync("1..3 | ForEach-Object {[pscustomobject]@{N=$_;S='가나';Z=$null}}", CancellationToken.None, 20);
        Assert.Equal(["1", "2", "3"], many.Select(e => WindowsQueries.Text(e, "N")));
        Assert.Equal("가나", WindowsQueries.Text(many[0], "S"));
        Assert.Null(WindowsQueries.Text(many[0], "Z"));
        Assert.Null(WindowsQueries.Text(many[0], "Missing"));
        // A single object still yields a one-element array, and a query with no output yields an
        // empty one.
        Assert.Single(await Queries.QueryAsync("[pscustomobject]@{N=1}", CancellationToken.None, 20));
        Assert.Empty(await Queries.QueryAsync("Get-CimInstance Win32_NoSuchClass", CancellationToken.None, 20));
    }

    [Fact]
    public async Task Query_FailsWithoutShowingStderr()
    {
        // The thrown text goes to stderr and must not appear in the exception message.
        var failed = await Assert.ThrowsAsync<QueryFailureException>(() => Queries.QueryAsync("throw 'secret'", CancellationToken.None, 20));
        Assert.DoesNotContain("secret", failed.Message);
        // Output that is not JSON is also reported as a QueryFailureException.
        await Assert.ThrowsAsync<QueryFailureException>(() => Queries.QueryAsync("[Console]::Out.Write('not json')", CancellationToken.None, 20));
    }

    [Fact]
    public async Task Query_StopsTheProcessOnTimeoutAndCancellation()
    {
        // With a 2-second timeout the message must name the limit, shown as "2초".
        var timedOut = await Assert.ThrowsAsync<QueryFailureException>(() => Queries.QueryAsync("Start-Sleep 60", CancellationToken.None, 2));
        Assert.Contains("2초", timedOut.Message);
        // The token fires after 2 seconds while the timeout is 20, so cancellation ends this
        // query. ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Queries.QueryAsync("Start-Sleep 60", stop.Token, 20));
    }

    /// <summary>
    /// Records the process id but never kills the process, so QueryAsync cannot confirm that the
    /// process stopped.
    /// </summary>
    private sealed class Refuser : IProcessTerminator
    {
        public int Owned;
        public void KillOwned(Process process) => Owned = process.Id;
    }

    [Fact]
    public async Task Query_ReportsAStopThatCouldNotBeConfirmed()
    {
        var refuser = new Refuser();
        // After the 2-second timeout the process is still alive, so QueryAsync must throw
        // ProcessCleanupException instead of a plain failure.
        var error = await Assert.ThrowsAsync<ProcessCleanupException>(() => new WindowsQueries(refuser).QueryAsync("Start-Sleep 60", CancellationToken.None, 2));
        Assert.Contains("종료", error.Message);
        // Kills the process left behind by the Refuser so it does not outlive the test.
        Process.GetProcessById(refuser.Owned).Kill();
    }
}
