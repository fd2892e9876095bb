/*
 * A licensing server reply that refused or could not be read, with its HTTP status and the
 * server's error code. It is not an HttpRequestException, which refresh treats as being offline.
 */
using System.Net;

namespace TalviRen.App.Services.Licensing;

internal sealed class LicenseServerException : Exception
{
    public LicenseServerException(string message)
        : base(message)
    {
    }

    public LicenseServerException(string message, HttpStatusCode? statusCode, string? errorCode)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode? StatusCode { get; }

    public string? ErrorCode { get; }
}
