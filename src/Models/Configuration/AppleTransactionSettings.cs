namespace Sellerix.Purchases.Common.Models.Configuration;

/// <summary>
/// Get Transaction Info endpoints; {0} is the transaction id.
/// </summary>
public class AppleTransactionSettings
{
    public string SandboxTransactionInfoUrl { get; set; } = "https://api.storekit-sandbox.itunes.apple.com/inApps/v1/transactions/{0}";

    public string ProdTransactionInfoUrl { get; set; } = "https://api.storekit.itunes.apple.com/inApps/v1/transactions/{0}";
}
