using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MachineCare.Core;

/// <summary>
/// Runs a script in Windows PowerShell and reads its output objects as JSON. A null terminator
/// means DirectProcessTerminator.
/// </summary>
public sealed class WindowsQueries(IProcessTerminator? terminator)
{
    private readonly IProcessTerminator terminator = terminator ?? new DirectProcessTerminator();

    /// <summary>
    /// Returns one element per output object: none gives an empty array. The script is passed as
    /// -EncodedCommand (UTF-16LE, as PowerShell requires), so its quotes and line breaks reach
    /// PowerShell unchanged; the JSON comes back as UTF-8.
    /// </summary>
    public async Task<JsonElement[]> QueryAsync(string script, CancellationToken ct, int timeoutSeconds)
    {
        var command = "$ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false)\n"
            + "ConvertTo-Json -InputObject @(& {\n" + script + "\n}) -Depth 4 -Compress";
        var info = new ProcessStartInfo("powershell.exe", ["-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(command))])
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
        };
        var output = await NativeProcess.RunAsync(info, TimeSpan.FromSeconds(timeoutSeconds), terminator, ct).ConfigureAwait(false);
        // A process that ended because the session was cancelled counts as cancelled, not failed.
        ct.ThrowIfCancellationRequested();
        // Stderr may hold paths or other raw text, so only the exit code is shown.
        if (output.ExitCode != 0) throw new QueryFailureException($"Windows 조회가 실패했습니다. (종료 코드 {output.ExitCode})");
        try
        {
            using var document = JsonDocument.Parse(output.Stdout);
            var root = document.RootElement;
            // Clone keeps each element usable after the document is disposed.
            return root.ValueKind == JsonValueKind.Array ? [.. root.EnumerateArray().Select(e => e.Clone())] : [root.Clone()];
        }
        catch (JsonException) { throw new QueryFailureException("Windows 조회 결과를 읽을 수 없습니다."); }
    }

    /// <summary>
    /// The property's text; null when it is missing or JSON null. Numbers and other values give
    /// their JSON text, so 8192 gives "8192".
    /// </summary>
    public static string? Text(JsonElement e, string key) =>
        !e.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null ? null
        : value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
}
