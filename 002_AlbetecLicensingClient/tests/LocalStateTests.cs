/*
 * Each test gets its own temporary folder, deleted on Dispose, and builds the latch, clock guard
 * or identity store on it. Files are then written by hand to show how missing, unreadable or
 * partial state is read back. Protected files cannot be unprotected on this host, so they stand
 * for damaged ones.
 */
using Albetec.Licensing.Client;
using Xunit;

namespace Albetec.Licensing.Client.Tests;

/// <summary>
/// The state kept under the storage folder, read as the client reads it. DPAPI is Windows's, so
/// here every protected file is unreadable, as a damaged or foreign one would be.
/// </summary>
public class LocalStateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The empty JWK would fail key parsing, so the platform test expects its refusal to come
    /// first.
    /// </summary>
    private static LicensingOptions Options(string applicationCode, string? storagePath = null) => new()
    {
        ServerBaseUrl = "http://localhost:5080/",
        ApplicationCode = applicationCode,
        AppVersion = "1.0.0",
        LeasePublicKeyJson = "{}",
        StoragePath = storagePath
    };

    [Fact]
    public void TheClientRefusesAPlatformOtherThanWindows()
    {
        var error = Assert.Throws<PlatformNotSupportedException>(() => new LicensingClient(Options("FARMAREADY", _folder)));
        Assert.Contains("requiere Windows", error.Message);
    }

    [Fact]
    public void TheStorageFolderIsNamedAfterTheApplicationCode()
    {
        // The code is trimmed and upper-cased, and its space and dot become underscores: " my
        // app.v2 " gives MY_APP_V2. An explicit StoragePath is used as is.
        Assert.Equal("MY_APP_V2", Path.GetFileName(Options(" my app.v2 ").GetStoragePath()));
        Assert.Equal(_folder, Options("X", _folder).GetStoragePath());
    }

    [Fact]
    public void AnUnreadableDenialLatchCountsAsADenial()
    {
        var latch = new AuthoritativeDenialLatch(_folder, "FARMAREADY");
        // With no file, Read returns the shared None instance itself.
        Assert.Same(AuthoritativeDenialStatus.None, latch.Read(Guid.NewGuid()));
        // Three bytes that cannot be unprotected are read as a denial that is present, not as
        // none.
        File.WriteAllBytes(Path.Combine(_folder, "authoritative-denial.dpapi"), new byte[] { 1, 2, 3 });
        var status = latch.Read(Guid.NewGuid());
        Assert.True(status.IsPresent);
        Assert.Equal("authoritative_denial_state_invalid", status.Reason);
    }

    [Fact]
    public void AnUnreadableClockStateRefusesTheLease()
    {
        File.WriteAllBytes(Path.Combine(_folder, "last-trusted-utc.dpapi"), new byte[] { 1, 2, 3 });
        var guard = new ClockRollbackGuard(_folder, TimeSpan.FromMinutes(5));
        Assert.False(guard.TryAccept(DateTimeOffset.UtcNow, null, out var reason));
        Assert.Equal("clock_state_invalid", reason);
    }

    [Fact]
    public void AnUnparseableInstallationIdReadsAsNone()
    {
        var store = new DeviceIdentityStore(_folder);
        File.WriteAllText(store.InstallationIdPath, "not-a-guid");
        Assert.Null(store.ReadInstallationId());
    }

    [Fact]
    public void ResetKeepsTheDeviceKeysUnlessAskedToDropThem()
    {
        var store = new DeviceIdentityStore(_folder);
        string[] keys = { store.PublicKeyPath, store.PrivateKeyPath };
        // Both keys, the installation id and the lease each get a placeholder file.
        foreach (var path in keys.Append(store.InstallationIdPath).Append(store.LeasePath))
            File.WriteAllText(path, "x");

        // The default reset removes the installation id and lease but keeps both key files.
        store.ResetInstallation();
        Assert.False(store.HasInstallationId || store.HasLease);
        Assert.True(store.HasCryptographicIdentity);

        store.ResetInstallation(preserveCryptographicIdentity: false);
        Assert.DoesNotContain(keys, File.Exists);
    }
}
