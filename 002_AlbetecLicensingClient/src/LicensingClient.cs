/*
 * Activates, validates and renews a signed license lease for one installation against an HTTP
 * licensing service, keeping the device identity, installation ID and lease in the local store.
 * Activation posts the device's fingerprint hash and public key with an activation code, then
 * verifies the returned lease before saving anything. Validation prefers a still-valid cached
 * lease and only contacts the server when that lease is near expiry, invalid or missing. Renewal
 * is a challenge–response: the server issues a nonce, the client signs it with the device private
 * key and posts the signature back. A server denial whose reason is on a fixed list is recorded in
 * a persistent latch, which outranks any cached lease until a successful refresh clears it. Most
 * network and API failures come back as LicenseValidationResult values rather than exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;

namespace Albetec.Licensing.Client;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LicensingClient : IDisposable
{
    /// <summary>
    /// Only these reasons, compared case-insensitively, are written to the denial latch. Any other
    /// denial, such as the generic refresh_not_authorized, is returned to the caller but not
    /// remembered.
    /// </summary>
    private static readonly HashSet<string> AuthoritativeDenialReasons = new(StringComparer.OrdinalIgnoreCase)
    {
        "installation_blocked",
        "installation_revoked",
        "installation_removed",
        "license_suspended",
        "license_revoked",
        "license_expired",
        "client_suspended",
        "client_cancelled",
        "application_disabled",
        "application_deleted",
        "minimum_version_required"
    };

    private readonly LicensingOptions _options;
    private readonly DeviceIdentityStore _store;
    private readonly LeaseVerifier _leaseVerifier;
    /// <summary>
    /// Null when rollback protection is switched off in the options; ToResult then skips the
    /// rollback check entirely.
    /// </summary>
    private readonly ClockRollbackGuard? _clockRollbackGuard;
    private readonly AuthoritativeDenialLatch _authoritativeDenialLatch;
    private readonly HttpClient _http;
    /// <summary>
    /// Set only when the constructor created the HttpClient itself, so Dispose never disposes a
    /// client the caller passed in.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Web defaults apply camelCase property names. The same options are used to serialize requests
    /// and to deserialize responses and error bodies.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public LicensingClient(LicensingOptions options, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs first, so an unsupported OS or a bad URL throws before any storage path
        // is derived.
        options.Validate();
        _options = options;
        _store = new DeviceIdentityStore(options.GetStoragePath());
        _leaseVerifier = new LeaseVerifier(options.LeasePublicKeyJson, options.ApplicationCode, options.AllowedClockSkew);
        _clockRollbackGuard = options.EnableClockRollbackProtection
            ? new ClockRollbackGuard(options.GetStoragePath(), options.AllowedClockSkew)
            : null;
        _authoritativeDenialLatch = new AuthoritativeDenialLatch(options.GetStoragePath(), options.ApplicationCode);
        if (httpClient is null)
        {
            // HttpTimeout is applied only to a client created here; a caller-supplied client keeps
            // whatever timeout it already has.
            _http = new HttpClient { Timeout = options.HttpTimeout };
            _ownsHttpClient = true;
        }
        else
        {
            _http = httpClient;
            _ownsHttpClient = false;
        }
    }

    public string StoragePath => _options.GetStoragePath();

    /// <summary>
    /// Returns the last authoritative denial that has been recorded locally for the installation.
    /// This is diagnostic/security state only; normal runtime consumers should use ValidateAsync.
    /// </summary>
    public AuthoritativeDenialStatus GetAuthoritativeDenialStatus()
    {
        // With no stored installation ID, or an empty one, there is no latch entry to read, so
        // None is returned.
        var installationId = _store.ReadInstallationId();
        return installationId is null || installationId == Guid.Empty
            ? AuthoritativeDenialStatus.None
            : _authoritativeDenialLatch.Read(installationId.Value);
    }

    public async Task<LicenseValidationResult> ActivateAsync(string activationCode, CancellationToken cancellationToken = default)
    {
        // A blank code returns at once, without touching local storage or the network.
        if (string.IsNullOrWhiteSpace(activationCode))
            return Failure(LicenseState.NeedsActivation, "activation_code_required", "activation");

        try
        {
            // The identity is loaded before the request is built because its fingerprint hash and
            // public key are sent here and must match the values the returned lease is later
            // verified against.
            var identity = _store.EnsureIdentity();
            AppendMessage("ACTIVATION STEP: device identity available.");
            // Exactly one of Mst or ActivationCode is filled, depending on UseMstActivationField.
            // The code is trimmed and upper-cased in both cases, so " ab-12 " is sent as "AB-12".
            var request = new ActivationRequestModel
            {
                Mst = _options.UseMstActivationField ? activationCode.Trim().ToUpperInvariant() : null,
                ActivationCode = _options.UseMstActivationField ? null : activationCode.Trim().ToUpperInvariant(),
                MachineName = identity.MachineName,
                DeviceFingerprintHash = identity.FingerprintHash,
                DevicePublicKey = identity.PublicKeyBase64,
                AppVersion = _options.AppVersion,
                Metadata = _options.ActivationMetadata ?? new
                {
                    platform = Environment.OSVersion.VersionString,
                    architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                    runtime = Environment.Version.ToString(),
                    client = "Albetec.Licensing.Client/0.1.0"
                }
            };
            // Only activation passes a diagnostic callback, so the HTTP status and the redacted
            // response body reach the diagnostics log for this call alone.
            var api = await PostAsync<ActivationResponse>("/api/v1/activate", request, cancellationToken, message =>
            {
                AppendMessage(message);
                return;
            });
            AppendMessage($"ACTIVATION RESPONSE: authorized={api.Authorized}; decision={api.Decision ?? "<null>"}; " +
                          $"installationId={api.InstallationId}; licenseId={api.LicenseId}; " +
                          $"legacyStatus={api.Status ?? "<null>"}; leaseTokenPresent={!string.IsNullOrWhiteSpace(api.LeaseToken)}.");
            // Authorization, a non-empty installation ID and a lease token are all required. If
            // any is missing, nothing is written to the store.
            if (!api.IsAuthorized || api.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(api.LeaseToken))
            {
                AppendMessage($"ACTIVATION REJECTED: isAuthorized={api.IsAuthorized}; " +
                              $"installationIdPresent={api.InstallationId != Guid.Empty}; " +
                              $"leaseTokenPresent={!string.IsNullOrWhiteSpace(api.LeaseToken)}.");
                return Failure(LicenseState.Denied, "activation_not_authorized", "activation");
            }
            AppendMessage("ACTIVATION STEP: verifying PS256 lease token.");
            // The lease is checked against the same fingerprint hash and public key that were just
            // sent, so a lease bound to another device fails here.
            var verification = _leaseVerifier.Verify(api.LeaseToken, api.InstallationId, identity.FingerprintHash, identity.PublicKeyBase64);
            if (!verification.IsValid)
            {
                AppendMessage($"ACTIVATION REJECTED: lease verification failed ({verification.Reason}).");
                return ToResult(verification, "activation");
            }
            AppendMessage("ACTIVATION STEP: saving installation ID.");
            // The installation ID and lease are persisted only after verification succeeds, with
            // the ID written first.
            _store.SaveInstallationId(api.InstallationId);
            AppendMessage("ACTIVATION STEP: saving verified lease token (content omitted).");
            _store.SaveLease(api.LeaseToken);
            AppendMessage("ACTIVATION SUCCESS: installation state saved. License ID is retained in the verified lease payload, not in a separate file.");
            // ToResult can still return InvalidLease if the clock rollback guard rejects the
            // lease, even though the state has already been saved.
            return ToResult(verification, "activation");
        }
        catch (LicensingApiException ex)
        {
            // The reason is either the server's error reason or http_<status>. Unlike refresh,
            // activation errors are never written to the denial latch.
            AppendMessage($"ACTIVATION API ERROR: {ex.StatusCode} {ex.Reason}{Environment.NewLine}{ex}");
            return Failure(LicenseState.Denied, ex.Reason, "activation");
        }
        catch (HttpRequestException ex)
        {
            AppendMessage($"ACTIVATION HTTP ERROR:{Environment.NewLine}{ex}");
            return Failure(LicenseState.ServerUnavailable, "server_unavailable", "activation", ex.Message);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            AppendMessage($"ACTIVATION TIMEOUT:{Environment.NewLine}{ex}");
            return Failure(LicenseState.ServerUnavailable, "server_timeout", "activation", ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            AppendMessage($"ACTIVATION EXCEPTION:{Environment.NewLine}{ex}");
            return Failure(LicenseState.Error, "activation_error", "activation", ex.Message);
        }
    }

    public async Task<LicenseValidationResult> ValidateAsync(bool tryRefresh = true, CancellationToken cancellationToken = default)
    {
        DeviceIdentity identity;
        try
        {
            // Both the cryptographic identity and an installation ID must exist before any lease
            // or latch check takes place.
            if (!_store.HasCryptographicIdentity || !_store.HasInstallationId)
                return Failure(LicenseState.NeedsActivation, "activation_required", "local");

            identity = _store.EnsureIdentity();
        }
        catch (Exception ex)
        {
            return Failure(LicenseState.Error, "device_identity_error", "local", ex.Message);
        }

        var installationId = _store.ReadInstallationId();
        if (installationId is null || installationId == Guid.Empty)
            return Failure(LicenseState.NeedsActivation, "installation_id_missing", "local");

        // The latch is read before the lease. While a denial is latched, even a valid cached lease
        // yields Denied, unless the recovery refresh succeeds.
        var denial = _authoritativeDenialLatch.Read(installationId.Value);
        if (denial.IsPresent)
        {
            // A server denial wins over any locally cached lease. Ask the server once more,
            // but never let transport failures clear or reinterpret the administrative denial.
            return await RecoverFromAuthoritativeDenialAsync(denial, installationId.Value, identity, cancellationToken);
        }

        var leaseToken = _store.ReadLease();
        LeaseVerification? localVerification = null;
        if (!string.IsNullOrWhiteSpace(leaseToken))
        {
            localVerification = _leaseVerifier.Verify(leaseToken, installationId.Value, identity.FingerprintHash, identity.PublicKeyBase64);
            if (localVerification.IsValid)
            {
                // For example, with the default RefreshBeforeExpiry of 48 hours, a lease with 72
                // hours left returns offline without any network call. At 30 hours left, a refresh
                // is attempted first.
                var remaining = localVerification.ExpiresAt!.Value - DateTimeOffset.UtcNow;
                if (!tryRefresh || remaining > _options.RefreshBeforeExpiry)
                    return ToResult(localVerification, "offline");

                // If the refresh fails, the still-valid local lease is returned with a warning,
                // unless the refresh has just latched a denial.
                var refreshed = await RefreshInternalAsync(installationId.Value, identity, cancellationToken);
                if (refreshed.IsLicensed) return refreshed;
                // The latch is read again because RefreshInternalAsync may have recorded a new
                // denial during this call.
                denial = _authoritativeDenialLatch.Read(installationId.Value);
                if (denial.IsPresent)
                    return DeniedByAuthoritativeLatch(denial, refreshed);
                return ToResult(localVerification, "offline", $"No se pudo renovar: {refreshed.Reason}. El lease local sigue valido hasta {localVerification.ExpiresAt:O}.");
            }
        }

        // Reached when there is no lease or the local lease failed verification, because a valid
        // lease has already returned above. A failed refresh then returns the failed local
        // verification with the refresh reason as a warning.
        if (tryRefresh)
        {
            var refreshed = await RefreshInternalAsync(installationId.Value, identity, cancellationToken);
            if (refreshed.IsLicensed) return refreshed;
            if (localVerification is not null) return ToResult(localVerification, "offline", "Renovacion fallida: " + refreshed.Reason);
            return refreshed;
        }

        // With refresh disabled, an invalid local lease is reported as it is, and a missing lease
        // becomes Expired with lease_missing.
        return localVerification is not null
            ? ToResult(localVerification, "offline")
            : Failure(LicenseState.Expired, "lease_missing", "offline");
    }

    /// <summary>
    /// Forces a server round-trip regardless of how much lease time is left.
    /// </summary>
    public async Task<LicenseValidationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_store.HasCryptographicIdentity || !_store.HasInstallationId)
                return Failure(LicenseState.NeedsActivation, "activation_required", "server");

            var identity = _store.EnsureIdentity();
            var installationId = _store.ReadInstallationId();
            if (installationId is null || installationId == Guid.Empty)
                return Failure(LicenseState.NeedsActivation, "installation_id_missing", "server");

            // The latch is read before the refresh so that an existing denial is still reported
            // when the refresh fails for some other reason, such as the server being unreachable.
            var existingDenial = _authoritativeDenialLatch.Read(installationId.Value);
            var result = await RefreshInternalAsync(installationId.Value, identity, cancellationToken);
            if (result.IsLicensed) return result;
            var latestDenial = _authoritativeDenialLatch.Read(installationId.Value);
            // The newest latch entry takes precedence, because the refresh may have recorded a
            // different reason than the one already stored.
            return latestDenial.IsPresent || existingDenial.IsPresent
                ? DeniedByAuthoritativeLatch(latestDenial.IsPresent ? latestDenial : existingDenial, result)
                : result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failure(LicenseState.Error, "refresh_error", "server", ex.Message);
        }
    }

    /// <summary>
    /// Works synchronously and offline. It checks only the stored lease and the rollback guard and
    /// never consults the denial latch.
    /// </summary>
    public LicenseValidationResult ValidateOffline()
    {
        try
        {
            if (!_store.HasCryptographicIdentity || !_store.HasInstallationId)
                return Failure(LicenseState.NeedsActivation, "activation_required", "offline");

            var identity = _store.EnsureIdentity();
            var installationId = _store.ReadInstallationId();
            var leaseToken = _store.ReadLease();
            // Here a missing installation ID or a blank lease yields NeedsActivation, whereas
            // ValidateAsync reports a missing lease as Expired.
            if (installationId is null || string.IsNullOrWhiteSpace(leaseToken))
                return Failure(LicenseState.NeedsActivation, "lease_or_installation_missing", "offline");

            var verification = _leaseVerifier.Verify(leaseToken, installationId.Value, identity.FingerprintHash, identity.PublicKeyBase64);
            return ToResult(verification, "offline");
        }
        catch (Exception ex)
        {
            return Failure(LicenseState.Error, "offline_validation_error", "offline", ex.Message);
        }
    }

    public Guid? GetExistingInstallationId()
    {
        // Any storage read failure is reported as null, the same as having no ID.
        try { return _store.ReadInstallationId(); }
        catch { return null; }
    }

    public void ResetLocalLicense(bool createNewDeviceIdentity = false)
    {
        // By default the device key pair is kept, so a later activation sends the same public key
        // and fingerprint.
        _store.ResetInstallation(preserveCryptographicIdentity: !createNewDeviceIdentity);
    }

    /// <summary>
    /// Performs the challenge request, the signing step and the refresh request in order. It saves
    /// the new lease only after it verifies, and latches a denial only for listed reasons on
    /// responses other than 5xx.
    /// </summary>
    private async Task<LicenseValidationResult> RefreshInternalAsync(Guid installationId, DeviceIdentity identity, CancellationToken cancellationToken)
    {
        try
        {
            var challenge = await PostAsync<RefreshChallengeResponse>("/api/v1/refresh/challenge", new RefreshChallengeRequestModel
            {
                InstallationId = installationId,
                AppVersion = _options.AppVersion
            }, cancellationToken);

            // The challenge is accepted only with status "challenge" (any case), a non-empty
            // challenge ID and a nonce.
            if (!string.Equals(challenge.Status, "challenge", StringComparison.OrdinalIgnoreCase)
                || challenge.ChallengeId == Guid.Empty
                || string.IsNullOrWhiteSpace(challenge.Nonce))
            {
                return Failure(LicenseState.Denied, "invalid_challenge_response", "server");
            }

            // The server must rebuild this exact string: the fixed tag, the challenge ID, the
            // installation ID (both in "D" hyphenated form), the nonce and the app version, joined
            // by "\n" with no trailing newline. Changing the order, the separator or a GUID format
            // would break signature checking.
            var signedMessage = string.Join("\n",
                "MST-REFRESH-V1",
                challenge.ChallengeId.ToString("D"),
                installationId.ToString("D"),
                challenge.Nonce,
                _options.AppVersion);
            // The SHA-256 digest is computed here and passed to SignHash, so the key signs this
            // digest directly.
            var messageHash = SHA256.HashData(Encoding.UTF8.GetBytes(signedMessage));
            byte[] signature;
            using (var privateKey = _store.OpenPrivateKey())
            {
                // IEEE P1363 format is r followed by s at fixed width. A 64-byte result means two
                // 32-byte values, the size produced by a 256-bit curve key.
                signature = privateKey.SignHash(messageHash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            if (signature.Length != 64)
                return Failure(LicenseState.Error, "unexpected_ecdsa_signature_length", "server");

            var refreshRequest = new RefreshRequestModel
            {
                ChallengeId = challenge.ChallengeId,
                InstallationId = installationId,
                Nonce = challenge.Nonce,
                AppVersion = _options.AppVersion,
                Signature = Convert.ToBase64String(signature)
            };
            // The refresh response is read into the same model as activation.
            var api = await PostAsync<ActivationResponse>("/api/v1/refresh", refreshRequest, cancellationToken);
            // The denial reason is taken from Reason, then Error, then Decision. It is latched
            // only if it appears on the authoritative list.
            if (!api.IsAuthorized || string.IsNullOrWhiteSpace(api.LeaseToken))
            {
                return RecordAuthoritativeDenialIfRequired(
                    Failure(LicenseState.Denied, ResponseDenialReason(api) ?? "refresh_not_authorized", "server"),
                    installationId);
            }

            // A lease that fails verification is neither saved nor latched, and the stored lease
            // stays as it was.
            var verification = _leaseVerifier.Verify(api.LeaseToken, installationId, identity.FingerprintHash, identity.PublicKeyBase64);
            if (!verification.IsValid) return ToResult(verification, "server");
            // Saving the lease and then clearing the latch means any successful refresh lifts an
            // earlier denial.
            _store.SaveLease(api.LeaseToken);
            _authoritativeDenialLatch.Clear();
            return ToResult(verification, "server");
        }
        catch (LicensingApiException ex)
        {
            // Do not reinterpret temporary service/database failures as administrative
            // denial. Latch only stable authorization outcomes.
            var result = Failure(LicenseState.Denied, ex.Reason, "server");
            // For example, a 403 with reason license_revoked is latched, while a 503 carrying the
            // same reason is only returned.
            return (int)ex.StatusCode >= 500 && (int)ex.StatusCode <= 599
                ? result
                : RecordAuthoritativeDenialIfRequired(result, installationId);
        }
        catch (HttpRequestException ex)
        {
            return Failure(LicenseState.ServerUnavailable, "server_unavailable", "server", ex.Message);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            return Failure(LicenseState.ServerUnavailable, "server_timeout", "server", ex.Message);
        }
        catch (CryptographicException ex)
        {
            return Failure(LicenseState.Error, "device_signature_error", "server", ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Failure(LicenseState.Error, "refresh_error", "server", ex.Message);
        }
    }

    /// <summary>
    /// Makes one refresh attempt. A success, which also clears the latch inside
    /// RefreshInternalAsync, is returned; otherwise the newest latched denial is reported.
    /// </summary>
    private async Task<LicenseValidationResult> RecoverFromAuthoritativeDenialAsync(
        AuthoritativeDenialStatus denial,
        Guid installationId,
        DeviceIdentity identity,
        CancellationToken cancellationToken)
    {
        var refreshed = await RefreshInternalAsync(installationId, identity, cancellationToken);
        if (refreshed.IsLicensed)
            return refreshed;

        var latest = _authoritativeDenialLatch.Read(installationId);
        return DeniedByAuthoritativeLatch(latest.IsPresent ? latest : denial, refreshed);
    }

    private static LicenseValidationResult DeniedByAuthoritativeLatch(
        AuthoritativeDenialStatus denial,
        LicenseValidationResult refresh)
    {
        // When the server could not be reached, the denial is reported as offline with a warning.
        // Any other refresh failure is reported as server with no warning. In both cases the
        // reason comes from the latch, not from the refresh.
        var source = refresh.State == LicenseState.ServerUnavailable ? "offline" : "server";
        var warning = refresh.State == LicenseState.ServerUnavailable
            ? "No se pudo comprobar el servidor; se mantiene la última denegación administrativa."
            : null;
        return Failure(LicenseState.Denied, denial.Reason ?? "authoritative_denial", source, warning);
    }

    /// <summary>
    /// Only a Denied result whose reason is on the list is recorded; the result itself is returned
    /// unchanged either way.
    /// </summary>
    private LicenseValidationResult RecordAuthoritativeDenialIfRequired(LicenseValidationResult result, Guid installationId)
    {
        if (result.State == LicenseState.Denied && IsAuthoritativeDenialReason(result.Reason))
            _authoritativeDenialLatch.Record(result.Reason!, installationId);

        return result;
    }

    private static string? ResponseDenialReason(ActivationResponse response)
        => response.Reason ?? response.Error ?? response.Decision;

    private static bool IsAuthoritativeDenialReason(string? reason)
        => reason is not null && AuthoritativeDenialReasons.Contains(reason);

    /// <summary>
    /// Posts JSON and throws LicensingApiException for non-success statuses. It throws
    /// JsonException, NotSupportedException or InvalidDataException when a successful body cannot
    /// be read into T.
    /// </summary>
    private async Task<T> PostAsync<T>(string relativePath, object body, CancellationToken cancellationToken, Action<string>? diagnostic = null)
    {
        var requestUri = new Uri(new Uri(_options.ServerBaseUrl.TrimEnd('/') + "/"), relativePath.TrimStart('/'));

        using var response = await _http.PostAsJsonAsync(requestUri, body, _json, cancellationToken);
        // The body is read before the status check so an error reason can be extracted from it.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        diagnostic?.Invoke($"HTTP STATUS: {(int)response.StatusCode} {response.ReasonPhrase ?? string.Empty}".TrimEnd());
        diagnostic?.Invoke("RESPONSE BODY RAW (sensitive values redacted): " + SanitizeDiagnosticJson(raw));

        if (!response.IsSuccessStatusCode)
        {
            // If the body has no reason or error field, the reason becomes, for example,
            // "http_404".
            var apiReason = TryGetApiReason(raw) ?? $"http_{(int)response.StatusCode}";
            throw new LicensingApiException(response.StatusCode, apiReason, raw);
        }

        T? result;
        try
        {
            result = JsonSerializer.Deserialize<T>(raw, _json);
            diagnostic?.Invoke("DESERIALIZATION: OK.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            diagnostic?.Invoke($"DESERIALIZATION: ERROR.{Environment.NewLine}{ex}");
            throw;
        }

        // A body consisting of the JSON literal null deserializes to null and is rejected here.
        if (result is null)
        {
            diagnostic?.Invoke("DESERIALIZATION: ERROR. Response JSON deserialized as null.");
            throw new InvalidDataException("La API devolvio una respuesta JSON vacia o invalida.");
        }

        return result;
    }

    private string? TryGetApiReason(string raw)
    {
        try
        {
            // Any parse failure, including a non-JSON body, yields null, so the caller falls back
            // to the http_<status> reason.
            var error = JsonSerializer.Deserialize<ApiErrorResponse>(raw, _json);
            return error?.Reason ?? error?.Error;
        }
        catch
        {
            return null;
        }
    }

    private static string SanitizeDiagnosticJson(string raw)
    {
        // Empty or non-JSON bodies are replaced by placeholders, so raw unparsed text never
        // reaches the log.
        if (string.IsNullOrWhiteSpace(raw)) return "<empty>";
        try
        {
            using var document = JsonDocument.Parse(raw);
            return JsonSerializer.Serialize(SanitizeElement(document.RootElement));
        }
        catch
        {
            return "<non-JSON response omitted>";
        }
    }

    /// <summary>
    /// Rebuilds the JSON as plain objects with sensitive fields replaced. Integers that fit in
    /// Int64 stay long; other numbers become double. Duplicate property names make ToDictionary
    /// throw, which SanitizeDiagnosticJson turns into the non-JSON placeholder.
    /// </summary>
    private static object? SanitizeElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(
            property => property.Name,
            property => IsSensitiveDiagnosticField(property.Name) ? (object?)"<redacted>" : SanitizeElement(property.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(SanitizeElement).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var longValue) ? longValue : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => null
    };

    /// <summary>
    /// Field names containing token, signature or private in any case, such as leaseToken or
    /// privateKeyPem, are redacted. mst and activationCode are redacted only on an exact,
    /// case-insensitive match.
    /// </summary>
    private static bool IsSensitiveDiagnosticField(string fieldName)
        => fieldName.Contains("token", StringComparison.OrdinalIgnoreCase)
           || fieldName.Contains("signature", StringComparison.OrdinalIgnoreCase)
           || fieldName.Contains("private", StringComparison.OrdinalIgnoreCase)
           || fieldName.Equals("mst", StringComparison.OrdinalIgnoreCase)
           || fieldName.Equals("activationCode", StringComparison.OrdinalIgnoreCase);

    private void AppendMessage(string message)
    {
        ActivationDiagnostics.Write(StoragePath, message);
    }

    /// <summary>
    /// Maps a lease verification to a result, copying the payload fields when a payload is present.
    /// OfflineGraceDays defaults to 0 when there is none.
    /// </summary>
    private LicenseValidationResult ToResult(LeaseVerification verification, string source, string? warning = null)
    {
        // The rollback guard is consulted only for valid leases. A rejection turns a valid lease
        // into InvalidLease with the guard's reason and drops the payload fields.
        if (verification.IsValid && _clockRollbackGuard is not null)
        {
            if (!_clockRollbackGuard.TryAccept(DateTimeOffset.UtcNow, verification.IssuedAt, out var rollbackReason))
                return Failure(LicenseState.InvalidLease, rollbackReason!, source);
        }

        var payload = verification.Payload;
        return new LicenseValidationResult
        {
            IsLicensed = verification.IsValid,
            State = verification.State,
            Reason = verification.Reason,
            Warning = warning,
            Source = source,
            InstallationId = payload?.InstallationId,
            LicenseId = payload?.LicenseId,
            ClientCode = payload?.ClientCode,
            ApplicationCode = payload?.ApplicationCode,
            LicenseStatus = payload?.LicenseStatus,
            IssuedAt = verification.IssuedAt,
            ExpiresAt = verification.ExpiresAt,
            OfflineGraceDays = payload?.OfflineGraceDays ?? 0,
            Features = payload?.Features.Clone()
        };
    }

    /// <summary>
    /// Builds a result with no lease or payload fields; ExpiresAt, InstallationId and the others
    /// stay at their defaults.
    /// </summary>
    private static LicenseValidationResult Failure(LicenseState state, string reason, string source, string? warning = null)
        => new()
        {
            IsLicensed = false,
            State = state,
            Reason = reason,
            Warning = warning,
            Source = source
        };

    public void Dispose()
    {
        // Only a client created by the constructor is disposed.
        if (_ownsHttpClient) _http.Dispose();
    }
}
