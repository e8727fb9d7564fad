namespace Sellerix.Purchases.Common.Models.Errors;

/// <summary>
/// This is declared in the Common namespace although the file sits under Sellerix.Purchases, so
/// references import the Common namespace.
/// </summary>
public enum AppleErrorCodes
{
    TransactionIdNotFound = 4040010,
    InvalidTransactionId = 4040011,
    AppTransactionIdNotSupported = 4040012,
    RateLimitExceeded = 4290000,
    GeneralInternalRetryableError = 5000000
}
