/*
 * Groups a device's base64 public key, fingerprint hash and machine name.
 */
namespace Albetec.Licensing.Client;

internal sealed record DeviceIdentity(
    string PublicKeyBase64,
    string FingerprintHash,
    string MachineName);
