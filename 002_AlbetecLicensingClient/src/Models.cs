/*
 * Keeps a Windows licensing client's local state and the JSON shapes it exchanges with the
 * activation and refresh endpoints. Three persistent stores share one storage folder: a latch that
 * remembers a denial for one application and installation, a guard that keeps a high-water UTC
 * time to catch clocks set backward, and a store for the device key pair, installation id and
 * lease. Encrypted files go through NativeDpapi's machine-scope calls, and every write goes to a
 * ".tmp" sibling that is then moved over the target. EnsureIdentity must run before
 * OpenPrivateKey, because only it creates the key files.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albetec.Licensing.Client;

/// <summary>
/// Appends timestamped lines to activation-diagnostics.log in the given folder, and swallows every
/// IO or encoding failure so the caller continues.
/// </summary>
internal static class ActivationDiagnostics
{
    /// <summary>
    /// Serializes appends from threads of this process so lines do not interleave; it does nothing
    /// for other processes writing the same file.
    /// </summary>
    private static readonly object Sync = new();

    internal static void Write(string storagePath, string message)
    {
        try
        {
            var path = Path.Combine(storagePath, "activation-diagnostics.log");
            // Each line starts with the UTC time in round-trip "O" format and ends with the
            // platform newline.
            var line = $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}";
            // The encoding is UTF-8 without a byte-order mark, so appending never inserts a BOM
            // mid-file.
            lock (Sync)
                File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // Diagnostics must never break activation behavior.
        }
    }
}

internal sealed class ActivationResponse
{
    public string? Status { get; set; }
    public bool Authorized { get; set; }
    public string? Decision { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }
    public Guid InstallationId { get; set; }
    public Guid LicenseId { get; set; }
    public bool ExistingInstallation { get; set; }
    public bool LeaseIssued { get; set; }
    public string? LeaseAlgorithm { get; set; }
    public string? LeaseKeyId { get; set; }
    public DateTimeOffset LeaseExpiresAt { get; set; }
    public string? LeaseToken { get; set; }

    /// <summary>
    /// Two reply shapes count as authorized, both compared case-insensitively: Status "authorized"
    /// alone, or Authorized true with Decision "authorized". For example, Status null, Authorized
    /// true and Decision "AUTHORIZED" gives true, while Authorized true with Decision "denied"
    /// gives false.
    /// </summary>
    public bool IsAuthorized =>
        string.Equals(Status, "authorized", StringComparison.OrdinalIgnoreCase)
        || (Authorized && string.Equals(Decision, "authorized", StringComparison.OrdinalIgnoreCase));
}

internal sealed class RefreshChallengeResponse
{
    public string? Status { get; set; }
    public Guid ChallengeId { get; set; }
    public Guid InstallationId { get; set; }
    public string? Nonce { get; set; }
    public string? Algorithm { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? MessageFormat { get; set; }
}

internal sealed class ApiErrorResponse
{
    public string? Status { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Mst and ActivationCode get explicit lowercase names and are left out of the JSON when null, so a
/// request carries only the one that was supplied.
/// </summary>
internal sealed class ActivationRequestModel
{
    [JsonPropertyName("mst")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mst { get; init; }
    [JsonPropertyName("activationCode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActivationCode { get; init; }
    public required string MachineName { get; init; }
    public required string DeviceFingerprintHash { get; init; }
    public required string DevicePublicKey { get; init; }
    public required string AppVersion { get; init; }
    /// <summary>
    /// Typed as object, so System.Text.Json serializes whatever runtime type is assigned, including
    /// anonymous objects.
    /// </summary>
    public required object Metadata { get; init; }
}

internal sealed class RefreshChallengeRequestModel
{
    public Guid InstallationId { get; init; }
    public required string AppVersion { get; init; }
}

internal sealed class RefreshRequestModel
{
    public Guid ChallengeId { get; init; }
    public Guid InstallationId { get; init; }
    public required string Nonce { get; init; }
    public required string AppVersion { get; init; }
    public required string Signature { get; init; }
}

/// <summary>
/// Persists a denial, encrypted, for one application code and installation id, so the denial
/// outlives restarts until Clear deletes the file.
/// </summary>
internal sealed class AuthoritativeDenialLatch
{
    private readonly string _path;
    private readonly string _applicationCode;

    public AuthoritativeDenialLatch(string storagePath, string applicationCode)
    {
        _path = Path.Combine(storagePath, "authoritative-denial.dpapi");
        // Trimming and uppercasing make codes that differ only in case or padding match stored
        // records.
        _applicationCode = applicationCode.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Returns None when no file exists and Invalid when the file cannot be decrypted or parsed,
    /// lacks a field, or belongs to another application or installation. A latch from a previous
    /// installation therefore reads as Invalid, not None.
    /// </summary>
    public AuthoritativeDenialStatus Read(Guid installationId)
    {
        if (!File.Exists(_path))
            return AuthoritativeDenialStatus.None;

        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            var plain = NativeDpapi.UnprotectForMachine(protectedBytes);
            try
            {
                var payload = JsonSerializer.Deserialize<AuthoritativeDenialPayload>(plain);
                if (payload is null
                    || string.IsNullOrWhiteSpace(payload.Reason)
                    || payload.InstallationId == Guid.Empty
                    || payload.TimestampUtc == default
                    || !string.Equals(payload.ApplicationCode, _applicationCode, StringComparison.OrdinalIgnoreCase)
                    || payload.InstallationId != installationId)
                {
                    return AuthoritativeDenialStatus.Invalid;
                }

                return new AuthoritativeDenialStatus(true, payload.Reason, payload.TimestampUtc);
            }
            finally
            {
                // The decrypted JSON is zeroed even when deserialization throws.
                Array.Clear(plain);
            }
        }
        catch
        {
            // Every read or decryption failure collapses into Invalid instead of propagating.
            return AuthoritativeDenialStatus.Invalid;
        }
    }

    /// <summary>
    /// Unlike Read, this has no catch: encryption or file errors reach the caller. Writing to
    /// ".tmp" and then moving it leaves readers seeing either the old record or the new one.
    /// </summary>
    public void Record(string reason, Guid installationId)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new AuthoritativeDenialPayload(
            reason.Trim(),
            DateTimeOffset.UtcNow,
            _applicationCode,
            installationId));

        try
        {
            var protectedBytes = NativeDpapi.ProtectForMachine(plain);
            try
            {
                var tmp = _path + ".tmp";
                File.WriteAllBytes(tmp, protectedBytes);
                File.Move(tmp, _path, overwrite: true);
            }
            finally
            {
                Array.Clear(protectedBytes);
            }
        }
        finally
        {
            Array.Clear(plain);
        }
    }

    public void Clear()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
/// <summary>
/// Keeps the highest trusted UTC time seen so far and rejects a current time that is more than the
/// allowed skew before it.
/// </summary>
internal sealed class ClockRollbackGuard
{
    private readonly string _path;
    private readonly TimeSpan _allowedSkew;

    public ClockRollbackGuard(string storagePath, TimeSpan allowedSkew)
    {
        _path = Path.Combine(storagePath, "last-trusted-utc.dpapi");
        _allowedSkew = allowedSkew;
    }

    /// <summary>
    /// Worked case: last trusted 12:00 and skew 5 minutes. Now 11:56 is accepted because it is not
    /// earlier than 11:55, while now 11:54 fails with clock_rollback_detected. On success the
    /// maximum of now, issuedAt and the last trusted time is saved, so the mark never moves back,
    /// and an issuedAt ahead of the local clock raises it.
    /// </summary>
    public bool TryAccept(DateTimeOffset now, DateTimeOffset? issuedAt, out string? reason)
    {
        reason = null;
        // A missing file passes as a first run; only an unreadable or unparsable file fails here.
        if (!TryRead(out var lastTrusted))
        {
            reason = "clock_state_invalid";
            return false;
        }

        if (lastTrusted.HasValue && now < lastTrusted.Value - _allowedSkew)
        {
            reason = "clock_rollback_detected";
            return false;
        }

        // MinValue fills in for absent values so they can never win the Max.
        var candidates = new[] { now, issuedAt ?? DateTimeOffset.MinValue, lastTrusted ?? DateTimeOffset.MinValue };
        var toPersist = candidates.Max();
        try
        {
            Save(toPersist);
            return true;
        }
        catch
        {
            // The time check passed, but failing to save the new mark still rejects the call.
            reason = "clock_state_unavailable";
            return false;
        }
    }

    /// <summary>
    /// Returns true with a null value when no file exists, and false on any decrypt or parse
    /// failure.
    /// </summary>
    private bool TryRead(out DateTimeOffset? value)
    {
        value = null;
        if (!File.Exists(_path))
            return true;

        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            var plain = NativeDpapi.UnprotectForMachine(protectedBytes);
            try
            {
                // RoundtripKind parses the "O" text that Save writes.
                if (!DateTimeOffset.TryParse(System.Text.Encoding.UTF8.GetString(plain), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    return false;
                value = parsed.ToUniversalTime();
                return true;
            }
            finally
            {
                Array.Clear(plain);
            }
        }
        catch
        {
            return false;
        }
    }

    private void Save(DateTimeOffset value)
    {
        // Always stored as UTC round-trip text, so the offset of the DateTimeOffset passed in does
        // not matter.
        var plain = System.Text.Encoding.UTF8.GetBytes(value.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        try
        {
            var protectedBytes = NativeDpapi.ProtectForMachine(plain);
            try
            {
                var tmp = _path + ".tmp";
                File.WriteAllBytes(tmp, protectedBytes);
                File.Move(tmp, _path, overwrite: true);
            }
            finally
            {
                Array.Clear(protectedBytes);
            }
        }
        finally
        {
            Array.Clear(plain);
        }
    }
}

/// <summary>
/// Keeps the device key pair, installation id and lease as files under one root, creating the
/// folder on construction.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DeviceIdentityStore
{
    private readonly string _root;

    public DeviceIdentityStore(string root)
    {
        _root = root;
        Directory.CreateDirectory(_root);
    }

    public string PublicKeyPath => Path.Combine(_root, "device-public.b64");
    public string PrivateKeyPath => Path.Combine(_root, "device-private.dpapi");
    public string InstallationIdPath => Path.Combine(_root, "installation-id.txt");
    public string LeasePath => Path.Combine(_root, "lease-token.txt");

    public bool HasCryptographicIdentity => File.Exists(PublicKeyPath) && File.Exists(PrivateKeyPath);
    public bool HasInstallationId => File.Exists(InstallationIdPath);
    public bool HasLease => File.Exists(LeasePath);

    /// <summary>
    /// Deletes a half-present key pair, creates a pair if none exists, then returns the public key
    /// text, a freshly computed hardware fingerprint and the machine name. The fingerprint is
    /// recomputed on each call, never stored.
    /// </summary>
    public DeviceIdentity EnsureIdentity()
    {
        var hasPublic = File.Exists(PublicKeyPath);
        var hasPrivate = File.Exists(PrivateKeyPath);

        // XOR is true exactly when only one of the two key files exists.
        if (hasPublic ^ hasPrivate)
        {
            // Incomplete identity cannot be recovered by activation.
            SafeDelete(PublicKeyPath);
            SafeDelete(PrivateKeyPath);
            hasPublic = false;
            hasPrivate = false;
        }

        if (!hasPublic && !hasPrivate)
            CreateIdentity();

        var publicKey = File.ReadAllText(PublicKeyPath, System.Text.Encoding.ASCII).Trim();
        if (string.IsNullOrWhiteSpace(publicKey))
            throw new InvalidDataException("device-public.b64 esta vacio.");

        // Decoding only validates the text: bad base64 throws FormatException here instead of
        // reaching the server.
        _ = Convert.FromBase64String(publicKey);
        var fingerprint = ComputeFingerprint();
        return new DeviceIdentity(publicKey, fingerprint, Environment.MachineName);
    }

    /// <summary>
    /// The caller owns the returned ECDsa and must dispose it.
    /// </summary>
    public ECDsa OpenPrivateKey()
    {
        if (!File.Exists(PrivateKeyPath))
            throw new FileNotFoundException("No existe la clave privada del dispositivo.", PrivateKeyPath);

        var wrapped = File.ReadAllBytes(PrivateKeyPath);
        var unwrapped = NativeDpapi.UnprotectForMachine(wrapped);
        try
        {
            var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(unwrapped, out _);
            return ecdsa;
        }
        finally
        {
            // The plaintext PKCS#8 bytes are zeroed even when the import throws.
            CryptographicOperations.ZeroMemory(unwrapped);
        }
    }

    public Guid? ReadInstallationId()
    {
        if (!File.Exists(InstallationIdPath)) return null;
        var raw = File.ReadAllText(InstallationIdPath, System.Text.Encoding.ASCII).Trim();
        // Content that is not a GUID reads the same as a missing file.
        return Guid.TryParse(raw, out var id) ? id : null;
    }

    public void SaveInstallationId(Guid installationId)
    {
        AtomicWriteText(InstallationIdPath, installationId.ToString("D"), System.Text.Encoding.ASCII);
    }

    public string? ReadLease()
    {
        if (!File.Exists(LeasePath)) return null;
        var raw = File.ReadAllText(LeasePath, System.Text.Encoding.ASCII).Trim();
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    public void SaveLease(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("El lease esta vacio.", nameof(token));
        AtomicWriteText(LeasePath, token.Trim(), System.Text.Encoding.ASCII);
    }

    /// <summary>
    /// By default only the installation id and lease are removed, so the same device key is reused
    /// at the next activation; passing false deletes all four files.
    /// </summary>
    public void ResetInstallation(bool preserveCryptographicIdentity = true)
    {
        SafeDelete(InstallationIdPath);
        SafeDelete(LeasePath);
        if (!preserveCryptographicIdentity)
        {
            SafeDelete(PublicKeyPath);
            SafeDelete(PrivateKeyPath);
        }
    }

    /// <summary>
    /// Generates a P-256 key and writes the encrypted private key before the public key. If the
    /// process stops between the writes, one file is missing, and EnsureIdentity wipes and
    /// regenerates the pair next time.
    /// </summary>
    private void CreateIdentity()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privatePkcs8 = ecdsa.ExportPkcs8PrivateKey();
        byte[] wrapped;
        try
        {
            wrapped = NativeDpapi.ProtectForMachine(privatePkcs8);
            AtomicWriteBytes(PrivateKeyPath, wrapped);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privatePkcs8);
        }

        var spki = ecdsa.ExportSubjectPublicKeyInfo();
        AtomicWriteText(PublicKeyPath, Convert.ToBase64String(spki), System.Text.Encoding.ASCII);
    }

    /// <summary>
    /// Joins the machine GUID, system UUID and BIOS serial with '|', uppercases the result and
    /// returns its SHA-256 as 64 uppercase hex characters. A source that cannot be read adds an
    /// empty string, so with all three empty the hash of "||" is still returned.
    /// </summary>
    private static string ComputeFingerprint()
    {
        var machineGuid = ReadMachineGuid();
        var uuid = ReadWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        var serial = ReadWmiValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");

        var raw = $"{machineGuid}|{uuid}|{serial}".ToUpperInvariant();
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            // The 64-bit registry view is opened regardless of the process's bitness.
            using var cryptoKey = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return (cryptoKey?.GetValue("MachineGuid")?.ToString() ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the first non-blank value of the property among the query results, or empty when
    /// there is none or the query throws.
    /// </summary>
    private static string ReadWmiValue(string query, string property)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            foreach (var entry in searcher.Get())
            {
                using (entry)
                {
                    var value = entry[property]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// The ".tmp" sibling is moved over the target with overwrite, so a failed write leaves the
    /// previous file in place.
    /// </summary>
    private static void AtomicWriteText(string path, string value, System.Text.Encoding encoding)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, value, encoding);
        File.Move(tmp, path, overwrite: true);
    }

    private static void AtomicWriteBytes(string path, byte[] value)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, value);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Delete failures are ignored, so a reset never throws part-way through its deletions.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
