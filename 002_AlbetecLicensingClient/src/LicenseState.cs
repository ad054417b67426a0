/*
 * Lists the outcomes a license check can report, from licensed to error states.
 */
namespace Albetec.Licensing.Client;

public enum LicenseState
{
    Licensed,
    NeedsActivation,
    Expired,
    Denied,
    InvalidLease,
    ServerUnavailable,
    Error,
}
