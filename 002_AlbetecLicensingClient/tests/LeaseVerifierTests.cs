/*
 * A verifier is built from a fresh key's public JWK and given hand-built tokens. Because every
 * signature is random, no token can pass. The tests therefore check which of the earlier checks
 * refuses it, and that refusals carry no payload.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Albetec.Licensing.Client;
using Xunit;

namespace Albetec.Licensing.Client.Tests;

/// <summary>
/// The public JWK comes from a key made in memory; nothing is ever signed with it, so every token
/// here carries random signature bytes.
/// </summary>
public class LeaseVerifierTests
{
    /// <summary>
    /// Static, so the tokens and the Verify calls share one id for the run.
    /// </summary>
    private static readonly Guid InstallationId = Guid.NewGuid();
    private const string Fingerprint = "AB12";
    private const string DeviceKey = "ZGV2aWNl";
    private readonly LeaseVerifier _verifier;

    public LeaseVerifierTests()
    {
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportParameters(false);
        var jwk = $"{{\"kty\":\"RSA\",\"n\":\"{Base64Url.EncodeToString(key.Modulus)}\",\"e\":\"{Base64Url.EncodeToString(key.Exponent)}\"}}";
        // The token's "farmaready" still matches "FARMAREADY", because the verifier compares
        // application codes ignoring case.
        _verifier = new LeaseVerifier(jwk, "FARMAREADY", TimeSpan.FromMinutes(5));
    }

    private static string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    private static string Token(string alg)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = $"{{\"installationId\":\"{InstallationId}\",\"applicationCode\":\"farmaready\",\"deviceFingerprintHash\":\"{Fingerprint}\",\"devicePublicKey\":\"{DeviceKey}\",\"iat\":{now},\"exp\":{now + 3600}}}";
        // 256 random bytes match the size of a 2048-bit RSA signature, so only the signature check
        // itself can fail.
        return Part($"{{\"alg\":\"{alg}\"}}") + "." + Part(payload) + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(256));
    }

    [Theory]
    [InlineData("only.two")]
    [InlineData("bm90.anNvbg.c2ln")]
    public void AMalformedTokenIsRefused(string token)
    {
        var result = _verifier.Verify(token, InstallationId, Fingerprint, DeviceKey);
        Assert.Equal((false, LicenseState.InvalidLease, "lease_malformed"), (result.IsValid, result.State, result.Reason));
    }

    [Theory]
    [InlineData("RS256", "lease_algorithm_invalid")]
    [InlineData("PS256", "lease_signature_invalid")]
    public void OnlyAPs256SignatureFromTheServerKeyPasses(string alg, string reason)
    {
        var result = _verifier.Verify(Token(alg), InstallationId, Fingerprint, DeviceKey);
        Assert.Equal((false, LicenseState.InvalidLease, reason), (result.IsValid, result.State, result.Reason));
        Assert.Null(result.Payload);
    }
}
