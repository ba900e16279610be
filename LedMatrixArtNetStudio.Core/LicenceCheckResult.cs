/*
 * Carries a licence check outcome, where state and code are always set and the other details are
 * null when absent.
 */
namespace LedMatrixArtNetStudio.Core;

public sealed record LicenceCheckResult(LicenceState State, string Code)
{
    public DateTimeOffset? CheckedAtUtc { get; init; }
    public string? LicenceType { get; init; }
    /// <summary>A lejárati időpont UTC-ben.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string? ComputerName { get; init; }
    public DateTimeOffset? RegisteredAtUtc { get; init; }
}
