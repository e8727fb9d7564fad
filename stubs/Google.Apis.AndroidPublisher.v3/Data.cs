// Stand-in for the Android Publisher client's data classes: only the fields that the library reads.
namespace Google.Apis.AndroidPublisher.v3.Data;

public class ProductPurchase
{
    public int? PurchaseState { get; set; }

    public string OrderId { get; set; }

    public int? AcknowledgementState { get; set; }

    public int? ConsumptionState { get; set; }
}

public class ProductPurchasesAcknowledgeRequest
{
}
