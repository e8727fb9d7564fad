/*
 * Tests the Free and Fyber purchase systems, which grant without a store check, and binding of the
 * Purchases section into PurchasesConfiguration.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Sellerix.Purchases.Common.Models;
using Sellerix.Purchases.Global.Common.Enums;
using Sellerix.Purchases.Web.Area.Areas.Purchase;
using Xunit;

namespace Sellerix.Purchases.Common.Tests;

public class FreeFyberAndSettingsTests
{
    [Fact]
    public void Free_is_granted_while_its_settings_are_active()
    {
        var free = new Free("data", "coins", 0, "0", LanguageCodeType.En, new FreeSettingModel { IsActive = true });

        Assert.True(free.PurchaseItem(out _, out _, out _));
        Assert.True(free.SubscriptionItem(out _, out var expiredDate, out _));
        // The subscription ends at local midnight seven days ahead: any time on a Monday gives the
        // next Monday at 00:00.
        Assert.Equal(DateTime.Now.Date.AddDays(7), expiredDate);
    }

    [Fact]
    public void Inactive_free_is_refused()
    {
        var free = new Free("data", "coins", 0, "0", LanguageCodeType.En, new FreeSettingModel { IsActive = false });

        // Inactive settings refuse with exactly this one message.
        Assert.False(free.PurchaseItem(out var res, out _, out _));
        Assert.Equal(["Free is not active."], res);
    }

    [Fact]
    public void Fyber_gives_the_transaction_and_response_it_was_made_with()
    {
        // Held as the Fyber base type, so PurchaseItem and PurchaseType are reached through it;
        // each gives back the transaction id and response passed to its constructor, unchanged.
        Fyber ios = new FyberIos("data", "coins", 1, "1", "tx-ios", "response-ios", LanguageCodeType.En);
        Fyber android = new FyberAndroid("data", "coins", 1, "1", "tx-android", "response-android", LanguageCodeType.En);

        Assert.True(ios.PurchaseItem(out _, out var transactionId, out var response));
        Assert.Equal(("tx-ios", "response-ios"), (transactionId, response));
        Assert.True(android.PurchaseItem(out _, out transactionId, out response));
        Assert.Equal(("tx-android", "response-android"), (transactionId, response));
        Assert.Equal(PurchaseSystemType.FyberIos, ios.PurchaseType);
        Assert.Equal(PurchaseSystemType.FyberAndroid, android.PurchaseType);
    }

    [Fact]
    public void Purchases_settings_bind_the_blocks_given()
    {
        // IOs and Free blocks are left out, so they bind to null, and Aptoide binds its values
        // although its IsActive is false.
        const string json = """
            {"Purchases": {"IsFreePurchasesOn": true,
              "Android": {"IsActive": true, "BundleId": "com.game", "GoogleServiceAccount": "{}"},
              "Aptoide": {"IsActive": false, "BundleId": "com.game.aptoide", "PublicKey": "key"}}}
            """;
        var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();

        // The JSON's root key, Purchases, must match SectionKey for anything to bind.
        var settings = configuration.GetSection(PurchasesConfiguration.SectionKey).Get<PurchasesConfiguration>();

        Assert.True(settings.IsFreePurchasesOn);
        Assert.True(settings.Android.IsActive);
        Assert.Equal("com.game", settings.Android.BundleId);
        Assert.Equal(("com.game.aptoide", "key"), (settings.Aptoide.BundleId, settings.Aptoide.PublicKey));
        Assert.Null(settings.IOs);
        Assert.Null(settings.Free);
    }
}
