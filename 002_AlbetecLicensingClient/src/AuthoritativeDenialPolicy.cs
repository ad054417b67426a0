/*
 * Holds denial state: a public status of presence, reason and time, and an internal payload adding
 * application code and installation id.
 */
namespace Albetec.Licensing.Client;

public sealed record AuthoritativeDenialStatus(
    bool IsPresent,
    string? Reason,
    DateTimeOffset? TimestampUtc)
{
    internal static AuthoritativeDenialStatus None { get; } =
        new(false, null, null);

    /// <summary>
    /// Reports a denial as present with a fixed reason and no timestamp.
    /// </summary>
    internal static AuthoritativeDenialStatus Invalid { get; } =
        new(true, "authoritative_denial_state_invalid", null);
}

internal sealed record AuthoritativeDenialPayload(
    string Reason,
    DateTimeOffset TimestampUtc,
    string ApplicationCode,
    Guid InstallationId);
