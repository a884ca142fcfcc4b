namespace MachineCare.Core;

public enum CheckStatus { Available, PartiallyAvailable, Warning, Unavailable, Cancelled }

public sealed record Collection(CheckStatus Status, string Explanation, IReadOnlyList<EvidenceRow> Evidence, string? FailureReason = null);

public sealed record EvidenceRow(string Title, IReadOnlyList<Fact> Facts);

/// <summary>A null Value means the source did not provide it.</summary>
public sealed record Fact(string Name, string? Value, string Unit, string Source)
{
    public string? FormatForDisplay() => Value;
}

/// <summary>The source gave no usable value; the message is shown to the customer.</summary>
public sealed class MeasurementUnavailableException(string message) : Exception(message);

/// <summary>A query ran but failed or answered out of shape; the message is shown to the customer.</summary>
public class QueryFailureException(string message) : Exception(message);

public static class SafeError
{
    /// <summary>
    /// Names only the kind of an unexpected error, never its message, which may hold paths or
    /// other text not meant for the customer.
    /// </summary>
    public static string Code(Exception error) => $"예기치 않은 오류 ({error.GetType().Name}, 0x{error.HResult:X8})";
}
