using System.Net;

namespace Albetec.Licensing.Client;

/// <summary>
/// A non-success HTTP answer from the licence API. Reason is the API's own reason, or "http_<code>"
/// when the body names none.
/// </summary>
internal sealed class LicensingApiException : Exception
{
    /// <summary>
    /// The body is left out of Message: the whole exception is written to the diagnostics log, and
    /// only a redacted copy of a body may reach it.
    /// </summary>
    public LicensingApiException(HttpStatusCode statusCode, string reason, string responseBody)
        : base($"La API de licencias respondio {(int)statusCode}: {reason}.")
    {
        StatusCode = statusCode;
        Reason = reason;
    }

    public HttpStatusCode StatusCode { get; }
    public string Reason { get; }
}
