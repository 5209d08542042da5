/*
 * Exception that carries an HTTP status code with its message, plus an optional reason text and
 * optional server diagnostics, so callers can inspect a failure beyond its message.
 */
using System.Net;

namespace ZalmeLia.Core;

public sealed class LicenseClientException : Exception
{
    public LicenseClientException(
        HttpStatusCode statusCode,
        string message,
        string? reason = null,
        LicenseServerDiagnostics? diagnostics = null)
        : base(message)
    {
        StatusCode = statusCode;
        Reason = reason;
        Diagnostics = diagnostics;
    }

    public HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Reason and Diagnostics stay null whenever the constructor's optional arguments are omitted.
    /// </summary>
    public string? Reason { get; }
    public LicenseServerDiagnostics? Diagnostics { get; }
}
