using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Albetec.Licensing.Client;

/// <summary>
/// Verifies the server's PS256 lease token, compact "header.payload.signature" in base64url,
/// against the lease public key, and checks that it is bound to this application, installation,
/// device fingerprint and device key. Only the licence server holds the private key, so nothing
/// here can make a lease that passes.
/// </summary>
internal sealed class LeaseVerifier
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly RSA _publicKey;
    private readonly string? _keyId;
    private readonly string _applicationCode;
    private readonly TimeSpan _allowedClockSkew;

    /// <summary>
    /// The key is an RSA public key in JWK form ("kty" RSA, "n", "e", optional "kid"), read once
    /// here so a bad key fails when the client is built rather than on every check.
    /// </summary>
    public LeaseVerifier(string leasePublicKeyJson, string applicationCode, TimeSpan allowedClockSkew)
    {
        using var jwk = JsonDocument.Parse(leasePublicKeyJson);
        var root = jwk.RootElement;
        if (root.GetProperty("kty").GetString() != "RSA")
            throw new ArgumentException("LeasePublicKeyJson debe ser una clave publica RSA en formato JWK.");
        _publicKey = RSA.Create(new RSAParameters
        {
            Modulus = Base64Url.DecodeFromChars(root.GetProperty("n").GetString()),
            Exponent = Base64Url.DecodeFromChars(root.GetProperty("e").GetString())
        });
        _keyId = root.TryGetProperty("kid", out var kid) ? kid.GetString() : null;
        _applicationCode = applicationCode.Trim();
        _allowedClockSkew = allowedClockSkew;
    }

    /// <summary>
    /// Checks run in order and the first failure decides the reason: form, algorithm and key id,
    /// signature, bindings, then time. A signed lease past its expiry keeps its payload and dates
    /// so the caller can still report them.
    /// </summary>
    public LeaseVerification Verify(string token, Guid installationId, string fingerprintHash, string devicePublicKeyBase64)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return Invalid("lease_malformed");

        LeaseHeader? header;
        LeasePayload? payload;
        byte[] signature;
        DateTimeOffset issuedAt, expiresAt;
        try
        {
            header = JsonSerializer.Deserialize<LeaseHeader>(Base64Url.DecodeFromChars(parts[0]), Json);
            payload = JsonSerializer.Deserialize<LeasePayload>(Base64Url.DecodeFromChars(parts[1]), Json);
            signature = Base64Url.DecodeFromChars(parts[2]);
            if (header is null || payload?.Iat is null || payload.Exp is null)
                return Invalid("lease_malformed");
            issuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.Iat.Value);
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.Exp.Value);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            return Invalid("lease_malformed");
        }

        if (header.Alg != "PS256")
            return Invalid("lease_algorithm_invalid");
        if (_keyId is not null && header.Kid is not null && header.Kid != _keyId)
            return Invalid("lease_key_id_mismatch");
        // The signature covers the two encoded parts exactly as they travel, dot included.
        if (!_publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            return Invalid("lease_signature_invalid");
        if (!string.Equals(payload.ApplicationCode?.Trim(), _applicationCode, StringComparison.OrdinalIgnoreCase))
            return Invalid("lease_application_mismatch");
        if (payload.InstallationId != installationId)
            return Invalid("lease_installation_mismatch");
        // The fingerprint is a hex digest, so its case carries no meaning.
        if (!string.Equals(payload.DeviceFingerprintHash, fingerprintHash, StringComparison.OrdinalIgnoreCase))
            return Invalid("lease_fingerprint_mismatch");
        if (payload.DevicePublicKey != devicePublicKeyBase64)
            return Invalid("lease_device_key_mismatch");

        var now = DateTimeOffset.UtcNow;
        if (issuedAt > now + _allowedClockSkew)
            return Invalid("lease_issued_in_future");
        if (now > expiresAt + _allowedClockSkew)
            return new LeaseVerification(false, LicenseState.Expired, "lease_expired", payload, issuedAt, expiresAt);
        return new LeaseVerification(true, LicenseState.Licensed, null, payload, issuedAt, expiresAt);
    }

    private static LeaseVerification Invalid(string reason)
        => new(false, LicenseState.InvalidLease, reason, null, null, null);

    private sealed class LeaseHeader
    {
        public string? Alg { get; init; }
        public string? Kid { get; init; }
    }
}

internal sealed record LeaseVerification(
    bool IsValid,
    LicenseState State,
    string? Reason,
    LeasePayload? Payload,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// The lease's claims, camelCase in the token; iat and exp are Unix seconds. A lease without
/// features gets a JSON null, so results can always copy the element.
/// </summary>
internal sealed class LeasePayload
{
    public Guid InstallationId { get; init; }
    public Guid LicenseId { get; init; }
    public string? ClientCode { get; init; }
    public string? ApplicationCode { get; init; }
    public string? LicenseStatus { get; init; }
    public int OfflineGraceDays { get; init; }
    public JsonElement Features { get; init; } = JsonSerializer.SerializeToElement<object?>(null);
    public string? DeviceFingerprintHash { get; init; }
    public string? DevicePublicKey { get; init; }
    public long? Iat { get; init; }
    public long? Exp { get; init; }
}
