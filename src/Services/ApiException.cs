/*
 * An exception for API failures: StatusCode is set only through the status-code constructor and
 * stays null otherwise, while the remaining details are filled by object initializers.
 */
using System.Net;
using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

public sealed class ApiException(string message, Exception? innerException = null) : Exception(message, innerException)
{
    public ApiException(string message, HttpStatusCode statusCode) : this(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
    public bool IsServerUnavailable { get; init; }
    public string? ErrorCode { get; init; }
    public MaintenanceNotice? Maintenance { get; init; }
}
