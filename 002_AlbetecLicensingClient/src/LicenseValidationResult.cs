using System.Text.Json;

namespace Albetec.Licensing.Client;

/// <summary>
/// Outcome of an activation or validation. Failures carry only the state, reason and source; the
/// lease details are filled from a verified lease payload.
/// </summary>
public sealed class LicenseValidationResult
{
    public bool IsLicensed { get; init; }
    public LicenseState State { get; init; }
    public string? Reason { get; init; }
    public string? Warning { get; init; }
    public string? Source { get; init; }
    public Guid? InstallationId { get; init; }
    public Guid? LicenseId { get; init; }
    public string? ClientCode { get; init; }
    public string? ApplicationCode { get; init; }
    public string? LicenseStatus { get; init; }
    public DateTimeOffset? IssuedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public int OfflineGraceDays { get; init; }
    public JsonElement? Features { get; init; }
}
