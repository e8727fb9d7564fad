namespace Sellerix.Purchases.Common.Models.Apple;

/// <summary>
/// The decoded payload of a signed transaction.
/// </summary>
public class TransactionInfo
{
    public string OriginalTransactionId { get; set; }

    public string ProductId { get; set; }
}
