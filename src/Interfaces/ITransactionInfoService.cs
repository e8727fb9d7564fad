/*
 * Interface for fetching Apple TransactionInfo asynchronously by transaction identifier, with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Sellerix.Purchases.Common.Models.Apple;

namespace Sellerix.Purchases.Common.Interfaces;

public interface ITransactionInfoService
{
    Task<TransactionInfo> GetTransactionInfoAsync(string transactionId, CancellationToken cancellationToken);
}
