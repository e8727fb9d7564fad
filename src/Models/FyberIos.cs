/*
 * iOS variant of the Fyber base class; it passes every constructor argument through unchanged and
 * only reports FyberIos as its purchase type.
 */
using Sellerix.Purchases.Global.Common.Enums;

namespace Sellerix.Purchases.Common.Models;

public class FyberIos : Fyber
{
    public FyberIos() {}
    
    public FyberIos(string data, string packageId, float price, string fullPrice, string transactionId, string response, LanguageCodeType language) 
        : base(data, packageId, price, fullPrice, transactionId, response, language) {}

    public override PurchaseSystemType PurchaseType => PurchaseSystemType.FyberIos;
}
