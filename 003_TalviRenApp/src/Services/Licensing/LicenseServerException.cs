/*
 * A licensing server reply that refused or could not be read, with the server's error code (the
 * client passes the HTTP status too; nothing reads it). It is not an HttpRequestException, which
 * refresh treats as being offline.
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
        ErrorCode = errorCode;
    }

    public string? ErrorCode { get; }
}
