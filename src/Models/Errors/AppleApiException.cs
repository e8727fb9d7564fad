namespace Sellerix.Purchases.Common.Models.Errors;

/// <summary>
/// An error code that Apple's server answered with.
/// </summary>
public class AppleApiException(int errorCode, string message) : Exception(message)
{
    public int ErrorCode { get; } = errorCode;
}
