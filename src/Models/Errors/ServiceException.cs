namespace Sellerix.Purchases.Common.Models.Errors;

/// <summary>
/// An error for the caller, with the HTTP status to answer and the service error code.
/// </summary>
public class ServiceException(int statusCode, int errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public int ErrorCode { get; } = errorCode;

    public static ServiceException BadRequest(int errorCode, string message) => new(400, errorCode, message);

    public static ServiceException InternalServerError(int errorCode, string message) => new(500, errorCode, message);
}
