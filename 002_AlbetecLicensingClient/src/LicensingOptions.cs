/*
 * Holds the licensing client's settings: four required strings (server URL, application code, app
 * version and lease public key) plus timing defaults and optional storage and metadata. It derives
 * the local storage folder and checks the settings before the client uses them.
 */
using System;
using System.IO;
using System.Linq;

namespace Albetec.Licensing.Client;

public sealed class LicensingOptions
{
    public required string ServerBaseUrl { get; init; }
    public required string ApplicationCode { get; init; }
    public required string AppVersion { get; init; }
    public required string LeasePublicKeyJson { get; init; }
    public object? ActivationMetadata { get; init; }
    public TimeSpan HttpTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A cached lease with more time left than this is accepted without any network call.
    /// </summary>
    public TimeSpan RefreshBeforeExpiry { get; init; } = TimeSpan.FromHours(48);
    public TimeSpan AllowedClockSkew { get; init; } = TimeSpan.FromMinutes(5);
    public bool EnableClockRollbackProtection { get; init; } = true;
    public bool UseMstActivationField { get; init; }
    public string? StoragePath { get; init; }

    /// <summary>
    /// An explicit path is made absolute. Otherwise the app code is upper-cased and any character
    /// other than letters, digits, '-' or '_' is replaced, so " my app.v2 " becomes "MY_APP_V2"
    /// under CommonApplicationData\Albetec\Licensing.
    /// </summary>
    internal string GetStoragePath()
    {
        if (!string.IsNullOrWhiteSpace(StoragePath))
            return Path.GetFullPath(StoragePath!);

        var safeApp = string.Concat(ApplicationCode.Trim().ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetec", "Licensing", safeApp);
    }

    /// <summary>
    /// Rejects non-Windows systems, non-absolute or non-HTTP(S) URLs and blank required strings;
    /// the time spans and StoragePath are not checked.
    /// </summary>
    internal void Validate()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Albetec.Licensing.Client 0.1-LAB requiere Windows.");
        if (!Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("ServerBaseUrl debe ser una URL HTTP/HTTPS valida.");
        if (string.IsNullOrWhiteSpace(ApplicationCode))
            throw new ArgumentException("ApplicationCode es obligatorio.");
        if (string.IsNullOrWhiteSpace(AppVersion))
            throw new ArgumentException("AppVersion es obligatorio.");
        if (string.IsNullOrWhiteSpace(LeasePublicKeyJson))
            throw new ArgumentException("LeasePublicKeyJson es obligatorio.");
    }
}
