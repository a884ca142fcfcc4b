/*
 * Runs the checks one at a time in list order. Each outcome becomes a Finding, which is stored and
 * passed to progress at once, and all of them are then wrapped in a CustomerReport with start and
 * finish times. After a cancellation or a failed process cleanup, the remaining checks are
 * recorded without being run.
 */
using MachineCare.Core;

namespace IxdaVex.Customer;

public static class CheckSession
{
    public static async Task<CustomerReport> RunAsync(IReadOnlyList<CustomerCheck> checks, IProgress<Finding> progress, CancellationToken ct)
    {
        DateTimeOffset started = DateTimeOffset.Now;
        List<Finding> results = [];
        bool interrupted = false, cleanupFailed = false;
        foreach (CustomerCheck check in checks)
        {
            Finding r;
            // Cancellation is tested before cleanup failure, and once interrupted is set it stays
            // true for the rest of the loop.
            if (ct.IsCancellationRequested || interrupted) { interrupted = true; r = new(check.Id, check.Name, "중단됨", "사용자가 중단해 이 항목을 확인하지 않았습니다.", "다시 점검하려면 시작 버튼을 눌러주세요.", []); }
            else if (cleanupFailed) r = Finding.Unavailable(check.Id, check.Name, "이전 조회 프로세스의 종료를 확인하지 못해 후속 조회를 시작하지 않았습니다.");
            else try { r = Finding.From(check.Id, check.Name, check.Action, await check.Collect(ct)); }
                 catch (OperationCanceledException) { interrupted = true; r = new(check.Id, check.Name, "중단됨", "점검을 중단했습니다.", "이미 수집한 결과는 아래에서 확인할 수 있습니다.", []); }
                 catch (ProcessCleanupException error) { cleanupFailed = true; r = Finding.Unavailable(check.Id, check.Name, error.Message); }
                 catch (Exception error) { r = Finding.Unavailable(check.Id, check.Name, error is MeasurementUnavailableException or QueryFailureException ? error.Message : SafeError.Code(error)); }
            results.Add(r);
            progress?.Report(r);
        }
        return new CustomerReport(Brand.Product, Brand.Version, started, DateTimeOffset.Now, interrupted, results);
    }
}
