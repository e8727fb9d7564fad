/*
 * Service error codes: 4xxx for invalid transaction input, 5xxx for unknown or retryable failures.
 */
namespace Sellerix.Purchases.Common.Models.Errors;

public enum ServiceErrors
{
    InvalidTransactionId = 4001,
    InvalidAppleJwt = 4002,
    PurchaseServiceUnknown = 5000,
    RetryableError = 5001
}
