namespace Sellerix.Purchases.Common.Models.Apple;

/// <summary>
/// The Get Transaction Info body: the signed transaction, or an error code and message.
/// </summary>
public class TransactionInfoResponse
{
    public string SignedTransactionInfo { get; set; }

    public int ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }
}
