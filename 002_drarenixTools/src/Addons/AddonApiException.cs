using System.Net;
using System.Net.Http;

namespace drarenix.Tools.Addons;

/// <summary>Error returned by the add-on API, with the server's error code and
/// balance when present.</summary>
public sealed class AddonApiException : HttpRequestException
{
    public string? ErrorCode { get; }

    public int? Balance { get; }

    /// <summary>
    /// The status code is passed to the base exception so callers can read it from StatusCode.
    /// </summary>
    public AddonApiException(HttpStatusCode statusCode, string? errorCode, int? balance, string message)
        : base(message, null, statusCode)
    {
        ErrorCode = errorCode;
        Balance = balance;
    }
}
