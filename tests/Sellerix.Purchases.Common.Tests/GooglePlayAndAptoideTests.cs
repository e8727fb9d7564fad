/*
 * Tests receipt verification for Google Play (Android) and Aptoide. Receipt builds the same
 * wrapped receipt for both. Android checks the receipt and reads the purchase through the
 * AndroidPublisherService stub, whose records are static and shared across tests. Aptoide verifies
 * the receipt signature against the configured RSA public key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Apis.AndroidPublisher.v3;
using Microsoft.Extensions.Logging.Abstractions;
using Sellerix.Purchases.Common.Models;
using Sellerix.Purchases.Global.Common.Enums;
using Xunit;

namespace Sellerix.Purchases.Common.Tests;

public class GooglePlayAndAptoideTests
{
    private const string Bundle = "com.game";

    /// <summary>
    /// Signs every receipt; its SubjectPublicKeyInfo is the configured Aptoide PublicKey, so a
    /// signature by any other key would not verify.
    /// </summary>
    private static readonly RSA AptoideKey = RSA.Create(2048);

    /// <summary>
    /// A freshly made key in service-account JSON shape, so no real account is needed; the stub
    /// client ignores its initializer anyway.
    /// </summary>
    private static readonly string ServiceAccount = JsonSerializer.Serialize(new Dictionary<string, string>
    {
        ["type"] = "service_account",
        ["project_id"] = "game",
        ["private_key_id"] = "1",
        ["private_key"] = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
        ["client_email"] = "billing@game.iam.gserviceaccount.com",
        ["client_id"] = "1",
        ["token_uri"] = "https://oauth2.googleapis.com/token",
    });

    private static string PurchaseJson(string token, string packageName = Bundle, string productId = "coins", int purchaseState = 0)
        => JsonSerializer.Serialize(new { orderId = "GPA.1", packageName, productId, purchaseTime = 1700000000000, purchaseState, purchaseToken = token });

    /// <summary>
    /// The signature covers signedJson when given, otherwise purchaseJson, with SHA-1 and PKCS#1
    /// padding; the json and signature pair is itself a JSON string inside Payload, beside
    /// TransactionID tx-1.
    /// </summary>
    private static string Receipt(string purchaseJson, string signedJson = null)
    {
        var signature = AptoideKey.SignData(Encoding.UTF8.GetBytes(signedJson ?? purchaseJson), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        var payload = JsonSerializer.Serialize(new { json = purchaseJson, signature = Convert.ToBase64String(signature) });
        return JsonSerializer.Serialize(new { Store = "store", TransactionID = "tx-1", Payload = payload });
    }

    private static Android Android(string receipt, string productId = "coins", bool active = true)
        => new(receipt, productId, 1, "1", LanguageCodeType.En,
            new AndroidSettingsModel { IsActive = active, BundleId = Bundle, GoogleServiceAccount = ServiceAccount }, NullLogger.Instance);

    private static Aptoide Aptoide(string receipt, string productId = "coins", string bundle = Bundle)
        => new(receipt, productId, 1, "1", LanguageCodeType.En,
            new AptoideSettingModel { IsActive = true, BundleId = bundle, PublicKey = Convert.ToBase64String(AptoideKey.ExportSubjectPublicKeyInfo()) },
            NullLogger.Instance);

    [Fact]
    public void Google_Play_purchase_recorded_as_paid_is_verified_and_acknowledged()
    {
        // The recorded order id GPA.42 differs from the receipt's GPA.1, so the transaction id
        // asserted below must come from the Google record.
        AndroidPublisherService.RecordPurchase(Bundle, "coins", "paid-token", "GPA.42");
        var android = Android(Receipt(PurchaseJson("paid-token")));

        Assert.True(android.PurchaseItem(out _, out var transactionId, out _));
        Assert.Equal("GPA.42", transactionId);
        Assert.True(android.AcknowledgeItem());
        var record = new AndroidPublisherService(null).Purchases.Products.Get(Bundle, "coins", "paid-token").Execute();
        Assert.Equal(1, record.AcknowledgementState);
    }

    [Fact]
    public void Google_Play_purchase_not_recorded_is_refused_and_not_acknowledged()
    {
        // With no record the stub reports PurchaseState 1, and its Acknowledge throws for an
        // unknown token.
        var android = Android(Receipt(PurchaseJson("unpaid-token")));

        Assert.False(android.PurchaseItem(out _, out var transactionId, out _));
        Assert.Null(transactionId);
        Assert.False(android.AcknowledgeItem());
    }

    [Theory]
    [InlineData("com.other", "coins", 0, "packageName check failed")]
    [InlineData(Bundle, "gems", 0, "product id check failed")]
    [InlineData(Bundle, "coins", 1, "purchaseState check failed")]
    public void Google_Play_receipt_checks_refuse_a_mismatch(string packageName, string productId, int purchaseState, string message)
    {
        // Each row breaks one field against the settings or a paid state (package com.other,
        // product gems, purchaseState 1) and expects that check's message in res.
        AndroidPublisherService.RecordPurchase(packageName, productId, "checked-token", "GPA.7");
        var android = Android(Receipt(PurchaseJson("checked-token", packageName, productId, purchaseState)));

        Assert.False(android.PurchaseItem(out var res, out _, out _));
        Assert.Contains(res, line => line.Contains(message));
    }

    [Fact]
    public void Inactive_purchase_settings_are_refused()
    {
        // paid-token is recorded elsewhere, but inactive settings refuse with only the one
        // message.
        Assert.False(Android(Receipt(PurchaseJson("paid-token")), active: false).PurchaseItem(out var res, out _, out _));
        Assert.Equal(["Android is not active."], res);
    }

    [Theory]
    [InlineData("aptoide-token")]
    [InlineData("aptoide token")]
    public void Aptoide_receipt_signed_with_the_configured_key_is_verified(string token)
    {
        // Aptoide's transaction id is the receipt's outer TransactionID, tx-1, not the inner
        // orderId.
        Assert.True(Aptoide(Receipt(PurchaseJson(token))).PurchaseItem(out _, out var transactionId, out _));
        Assert.Equal("tx-1", transactionId);
    }

    [Fact]
    public void Aptoide_receipt_with_a_changed_purchase_is_refused()
    {
        // The signature covers the original JSON while the receipt carries one with GPA.2, so
        // verification must fail.
        var receipt = Receipt(PurchaseJson("aptoide-token").Replace("GPA.1", "GPA.2"), PurchaseJson("aptoide-token"));

        Assert.False(Aptoide(receipt).PurchaseItem(out _, out _, out _));
    }

    [Theory]
    [InlineData("gems", Bundle, "product id check failed")]
    [InlineData("coins", "com.other", "packageName check failed")]
    public void Aptoide_receipt_for_another_product_or_package_is_refused(string productId, string bundle, string message)
    {
        // The product or bundle given to the constructor differs from the receipt's coins and
        // com.game, so the matching check must fail.
        Assert.False(Aptoide(Receipt(PurchaseJson("aptoide-token")), productId, bundle).PurchaseItem(out var res, out _, out _));
        Assert.Contains(res, line => line.Contains(message));
    }
}
