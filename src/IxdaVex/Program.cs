using IxdaVex.Customer;

if (args is ["consult"])
{
    Console.WriteLine($"{Brand.Company} · {Brand.Phone} · {Brand.Email}");
    Console.WriteLine(Brand.ContactNotice);
    Brand.OpenConsultation();
    return 0;
}

Console.WriteLine($"{Brand.Product} {Brand.Version}");
using var stop = new CancellationTokenSource();
// Ctrl+C stops the session through its token instead of ending the process, so the report is
// still saved.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var report = await CheckSession.RunAsync(new CustomerChecks().Definitions(), new FindingPrinter(), stop.Token);
var path = args.Length > 0 ? args[0] : $"PC점검-{DateTime.Now:yyyyMMdd-HHmmss}.html";
try { ReportFile.SaveNew(report, path); }
catch (IOException) when (File.Exists(path))
{
    Console.Error.WriteLine($"같은 이름의 파일이 이미 있어 보고서를 저장하지 않았습니다: {path}");
    return 1;
}
Console.WriteLine($"\n보고서를 저장했습니다: {Path.GetFullPath(path)}");
return 0;

/// <summary>Prints each finding as it arrives, with what ReportFile puts in the page.</summary>
sealed class FindingPrinter : IProgress<Finding>
{
    public void Report(Finding f)
    {
        Console.WriteLine($"\n{f.Name} · {f.State}");
        foreach (var row in f.Evidence)
        {
            Console.WriteLine($"  {row.Title}");
            foreach (var fact in row.Facts) Console.WriteLine($"    {fact.Name}: {fact.FormatForDisplay() ?? "확인 불가"} {fact.Unit}");
        }
        if (!string.IsNullOrWhiteSpace(f.Reason)) Console.WriteLine($"  {f.Reason}");
        Console.WriteLine($"  쉬운 설명: {f.Explanation}");
        Console.WriteLine($"  직접 할 수 있는 조치: {f.Action}");
    }
}
