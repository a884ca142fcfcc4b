/*
 * Turns check outcomes into Finding records, groups them into a CustomerReport, and renders the
 * report as a self-contained HTML page saved to a new file. Html emits the findings in order, each
 * with its evidence facts, optional reason, explanation and action. It passes text values through
 * an encoding helper.
 */
using System.IO;
using System.Net;
using System.Text;
using MachineCare.Core;

namespace IxdaVex.Customer;

public sealed record Finding(string Id, string Name, string State, string Explanation, string Action, IReadOnlyList<EvidenceRow> Evidence, string? Reason = null)
{
    /// <summary>
    /// Maps the collection status to a display label. Any status other than the three listed
    /// becomes the unavailable label, and the collector's failure reason is carried into Reason.
    /// </summary>
    public static Finding From(string id, string name, string action, Collection c) => new(id, name, c.Status switch
    {
        CheckStatus.Available => "확인됨", CheckStatus.Warning => "주의", CheckStatus.Cancelled => "중단됨", _ => "확인 불가"
    }, c.Explanation, action, c.Evidence, c.FailureReason);
    /// <summary>
    /// Used when no collection result exists: it gives fixed explanation and advice, no evidence,
    /// and the given reason, which the page shows after the evidence.
    /// </summary>
    public static Finding Unavailable(string id, string name, string reason) => new(id, name, "확인 불가", "현재 권한·장치·Windows 제공자에서 읽을 수 없었습니다. 이 항목의 실패를 PC 고장으로 판정하지 않습니다.", "Windows 기본 설정이나 장치 제조사 안내에서 해당 정보를 확인하세요. 다른 점검 결과는 계속 볼 수 있습니다.", [], reason);
}

public sealed record CustomerReport(string Product, string Version, DateTimeOffset StartedAt, DateTimeOffset FinishedAt, bool Cancelled, IReadOnlyList<Finding> Findings)
{
    public const string Limit = "확인됨은 해당 정보의 수집 성공입니다. PC 정상·수명·데이터 안전을 보증하지 않습니다. 이 도구는 부하 시험이나 자동 수리를 하지 않습니다.";
}

public static class ReportFile
{
    /// <summary>
    /// Null text prints as the unavailable label, and encoding keeps collected values from being
    /// read as markup.
    /// </summary>
    private static string H(string? text) => WebUtility.HtmlEncode(text ?? "확인 불가");
    public static string Html(CustomerReport report)
    {
        // The content security policy allows only inline styles, so the saved page loads no
        // scripts, images or outside resources when it is opened.
        StringBuilder b = new("<!doctype html><html lang='ko'><meta charset='utf-8'><meta name='viewport' content='width=device-width'><meta http-equiv='Content-Security-Policy' content=\"default-src 'none'; style-src 'unsafe-inline'; img-src 'none'\"><title>내 PC 점검 결과</title><style>body{font:17px/1.7 'Malgun Gothic',sans-serif;max-width:980px;margin:24px auto;padding:0 18px;color:#182335;overflow-wrap:anywhere}article{border:1px solid #cbd5e1;border-radius:12px;padding:18px;margin:18px 0}h2{font-size:22px}.brand{font-size:28px;font-weight:800}.blue{color:#009ee2}dt{font-weight:bold}dd{margin:0 0 12px}small{color:#475569}@media print{article{break-inside:avoid}}</style>");
        // The start time is converted to local time and formatted to the second; the Cancelled
        // flag picks the header wording.
        b.Append("<div class='brand'>IxdaVex<span class='blue'>Labs</span></div><h1>내 PC 점검 결과</h1><p>").Append(H(report.Product)).Append(" · ").Append(H(report.Version)).Append("</p><p>").Append(H(report.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).Append(" · ").Append(report.Cancelled ? "중단된 점검" : "점검 종료").Append("</p><p>").Append(H(CustomerReport.Limit)).Append("</p>");
        foreach (Finding f in report.Findings)
        {
            b.Append("<article><h2>").Append(H(f.Name)).Append(" · ").Append(H(f.State)).Append("</h2><h3>측정값</h3>");
            foreach (EvidenceRow row in f.Evidence)
            {
                b.Append("<h4>").Append(H(row.Title)).Append("</h4><dl>");
                foreach (Fact fact in row.Facts) b.Append("<dt>").Append(H(fact.Name)).Append("</dt><dd>").Append(H(fact.FormatForDisplay())).Append(' ').Append(H(fact.Unit)).Append("<br><small>출처: ").Append(H(fact.Source)).Append("</small></dd>");
                b.Append("</dl>");
            }
            if (!string.IsNullOrWhiteSpace(f.Reason)) b.Append("<p>").Append(H(f.Reason)).Append("</p>");
            b.Append("<h3>쉬운 설명</h3><p>").Append(H(f.Explanation)).Append("</p><h3>직접 할 수 있는 조치</h3><p>").Append(H(f.Action)).Append("</p></article>");
        }
        b.Append("<footer><strong>PelleTix</strong><p>").Append(H(Brand.Phone)).Append(" · ").Append(H(Brand.Email)).Append("</p><a href='").Append(Brand.ContactUrl).Append("' rel='noreferrer'>회사 홈페이지 · 상담 문의</a><p>").Append(H(Brand.ContactNotice)).Append("</p></footer></html>");
        return b.ToString();
    }
    public static void SaveNew(CustomerReport report, string path)
    {
        using FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using StreamWriter writer = new(file, new UTF8Encoding(false));
        writer.Write(Html(report));
    }
}
