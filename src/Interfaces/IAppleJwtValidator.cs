/*
 * Interface for validating a signed Apple transaction string and decoding it into a type T that
 * the caller chooses.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.Purchases.Common.Interfaces;

public interface IAppleJwtValidator
{
    Task<T> ValidateAndDecodeSignedTransactionInfo<T>(string signedTransactionInfo, CancellationToken cancellationToken);
}
