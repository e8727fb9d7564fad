namespace Sellerix.Purchases.Common.Models.Errors;

/// <summary>
/// Error codes that the App Store Server API answers with.
/// </summary>
public enum AppleErrorCodes
{
    TransactionIdNotFound = 4040010,
    InvalidTransactionId = 4040011,
    AppTransactionIdNotSupported = 4040012,
    RateLimitExceeded = 4290000,
    GeneralInternalRetryableError = 5000000
}
