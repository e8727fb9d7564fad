/*
 * A purchase type that grants items without checking anything. Once the base class finds the
 * settings active, purchases succeed with no transaction id or messages, acknowledgement succeeds,
 * and subscriptions expire seven days after today's local midnight.
 */
using System;
using System.Collections.Generic;
using Sellerix.Purchases.Global.Common.Enums;

namespace Sellerix.Purchases.Common.Models;

public class Free(
	string data,
	string packageId,
	float price,
	string fullPrice,
	LanguageCodeType language,
	FreeSettingModel freeSettingModel)
	: AbstractPurchase<FreeSettingModel>(data, packageId, price, fullPrice, language, freeSettingModel)
{
	protected override bool PurchaseItemInner(out List<string> res, out string transactionId, out string responseData)
	{
		res = null;
		responseData = null;
		transactionId = null;

		return true;
	}

	protected override bool SubscriptionItemInner(out List<string> res, out DateTime expiredDate, out string responseData)
	{
		res = null;
		responseData = null;
		expiredDate = SubscriptionExpirationDate(responseData);

		return true;
	}

	public override DateTime SubscriptionExpirationDate(string responseData)
	{
		var dt = DateTime.Now;
		return dt.Date.AddDays(7);
	}

	public override bool AcknowledgeItem() => true;

	public override PurchaseSystemType PurchaseType => PurchaseSystemType.Free;
}
