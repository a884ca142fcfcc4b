/*
 * Keeps the fixed product, version and contact texts that the session and report code print, and
 * opens the contact web page for the user.
 */
using System.Diagnostics;

namespace IxdaVex.Customer;

public static class Brand
{
    public const string Product = "IxdaVex MachineCare 무료 PC 점검";
    public const string Version = "0.1.0-free.2";
    public const string Company = "PelleTix";
    public const string Phone = "070-0000-0000";
    public const string Email = "support@vendor.example";
    public const string ContactUrl = "https://www.vendor.example/machinecare";
    public const string ContactNotice = "상담 문의를 누르면 기본 웹브라우저에서 회사 MachineCare 홈페이지가 열립니다. 점검 자료는 첨부하거나 전송하지 않습니다. 인터넷이 없으면 위 회사 전화로 문의할 수 있습니다.";
    /// <summary>
    /// UseShellExecute lets the shell hand the URL to the default browser.
    /// </summary>
    public static void OpenConsultation() => Process.Start(new ProcessStartInfo(ContactUrl) { UseShellExecute = true });
}
