using System.Diagnostics;

namespace MachineCare.Core;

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
