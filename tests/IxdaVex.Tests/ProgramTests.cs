/*
 * Launches the built program as a separate dotnet process and checks its exit code and combined
 * output. One test runs every check with a report path, then checks each printed name and state
 * and the saved file. The other runs the consult command and looks for the contact details.
 */
using System.Diagnostics;
using IxdaVex.Customer;

namespace IxdaVex.Tests;

/// <summary>Runs the program as a user would, with the stand-ins that the test command puts in place.</summary>
public class ProgramTests
{
    private static async Task<(int code, string output)> Run(params string[] args)
    {
        // Brand's assembly is the program itself, handed to the dotnet host with the test's
        // arguments, and both output streams are redirected.
        var info = new ProcessStartInfo("dotnet", [typeof(Brand).Assembly.Location, .. args]) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Drops WINDOWS_MACHINE from the child's environment so the run does not inherit it from
        // the test process.
        info.Environment.Remove("WINDOWS_MACHINE");
        using var process = Process.Start(info)!;
        // Both streams are read concurrently before waiting for exit, so a full pipe on either one
        // cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + await error);
    }

    [Fact]
    public async Task Start_RunsEveryCheckOnTheSampleMachineAndSavesTheReport()
    {
        var path = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid()}.html");
        var (code, output) = await Run(path);
        Assert.Equal(0, code);
        // Every defined check must print its name followed by " · " and a state.
        foreach (var check in new CustomerChecks().Definitions())
            Assert.Contains(check.Name + " · ", output);
        foreach (var confirmed in new[] { "CPU 물리 코어 · Windows 정보", "설치된 메모리 용량", "현재 CPU · 메모리 사용량", "저장장치 모델 · 용량", "지원되는 저장장치 상태 · 온도", "그래픽카드 · 드라이버", "메모리 모듈 · 설정 속도", "메인보드 · BIOS 버전" })
            Assert.Contains(confirmed + " · 확인됨", output);
        Assert.Contains("지원되는 배터리 잔량 · 확인 불가", output);
        Assert.Contains("Windows 장치 오류 표시 · 주의", output);
        Assert.Contains("PCI Simple Communications Controller", output);
        Assert.Contains("최근 7일의 Windows 주요 오류 기록 · 주의", output);
        // The saved report, not only the console output, must mention event 41.
        Assert.Contains("이벤트 41", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public async Task Consult_OpensTheConsultationPage()
    {
        var (code, output) = await Run("consult");
        Assert.Equal(0, code);
        Assert.Contains(Brand.Phone, output);
        Assert.Contains(Brand.ContactUrl, output);
    }
}
