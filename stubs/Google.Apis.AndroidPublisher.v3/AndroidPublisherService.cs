// Stand-in for Google's Android Publisher client: Google Play's purchase records are a billing
// service that cannot be reached here. It answers unpaid: only a purchase that a test recorded
// with RecordPurchase reads as purchased.
using System;
using System.Collections.Concurrent;
using Google;
using Google.Apis.AndroidPublisher.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.AndroidPublisher.v3;

public class AndroidPublisherService
{
    /// <summary>
    /// Static, so records are shared by every instance and stay between tests.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, string, string), ProductPurchase> Recorded = new();

    /// <summary>
    /// The initializer is ignored, so no credentials are read or sent, unlike Google's client,
    /// which authenticates its requests with them.
    /// </summary>
    public AndroidPublisherService(BaseClientService.Initializer initializer)
    {
        Purchases = new PurchasesResource();
    }

    public PurchasesResource Purchases { get; }

    /// <summary>Records a paid purchase; for tests only.</summary>
    public static void RecordPurchase(string packageName, string productId, string purchaseToken, string orderId)
        => Recorded[(packageName, productId, purchaseToken)] =
            new ProductPurchase { PurchaseState = 0, OrderId = orderId, AcknowledgementState = 0, ConsumptionState = 0 };

    public static class Scope
    {
        public const string Androidpublisher = "https://www.googleapis.com/auth/androidpublisher";
    }

    public class PurchasesResource
    {
        public ProductsResource Products { get; } = new();
    }

    public class ProductsResource
    {
        public GetRequest Get(string packageName, string productId, string token)
            => new(() => Recorded.TryGetValue((packageName, productId, token), out var purchase)
                ? purchase
                : new ProductPurchase { PurchaseState = 1, AcknowledgementState = 0 });

        public AcknowledgeRequest Acknowledge(ProductPurchasesAcknowledgeRequest body, string packageName, string productId, string token)
            => new(() =>
            {
                if (!Recorded.TryGetValue((packageName, productId, token), out var purchase))
                    throw new GoogleApiException("androidpublisher", "The purchase token does not match a purchase.");
                purchase.AcknowledgementState = 1;
                return string.Empty;
            });

        public class GetRequest(Func<ProductPurchase> execute)
        {
            public ProductPurchase Execute() => execute();
        }

        public class AcknowledgeRequest(Func<string> execute)
        {
            public string Execute() => execute();
        }
    }
}
