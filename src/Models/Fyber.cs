/*
 * Models a purchase whose transaction id and response text are fixed at construction, so
 * PurchaseItem and SubscriptionItem just return those stored values, an empty result list and
 * success, without contacting any store. Subscription expiry ignores the response and is always
 * seven days after local midnight today.
 */
using System;
using System.Collections.Generic;
using Sellerix.Purchases.Global.Common.Enums;

namespace Sellerix.Purchases.Common.Models;

public abstract class Fyber : AbstractPurchase
{
    private readonly string _transactionId;
    private readonly string _response;
    /// <summary>
    /// Leaves both fields null, so the transaction id and response handed back by the out
    /// parameters become null.
    /// </summary>
    protected Fyber() {}
    
    protected Fyber(string data, string packageId, float price, string fullPrice, string transactionId, string response, LanguageCodeType language)
        : base(data, packageId, price, fullPrice, language)
    {
        _transactionId = transactionId;
        _response = response;
    }

    public override PurchaseSystemType PurchaseType => PurchaseSystemType.Fyber;

    public override bool PurchaseItem(out List<string> res, out string transactionId, out string responseData)
    {
        transactionId = _transactionId;
        res = [];
        responseData = _response;
        return true;
    }

    public override bool SubscriptionItem(out List<string> res, out DateTime expiredDate, out string responseData)
    {
        expiredDate = SubscriptionExpirationDate(_response);
        res = [];
        responseData = _response;
        return true;
    }

    public override DateTime SubscriptionExpirationDate(string responseData)
    {
        // Time of day is dropped, so a call at 15:30 on the 10th returns midnight of the 17th,
        // local time.
        var now = DateTime.Now;
        return new DateTime(now.Year, now.Month, now.Day).AddDays(7);
    }

    protected override bool IsStaticResources => false;

    public override bool AcknowledgeItem() => true;
}
