/*
 * Base types for store-specific purchase validators. The non-generic class holds one purchase
 * request (receipt data, package id, numeric and display price, language, plus a settable order
 * id) and declares the verify, acknowledge and subscription operations each store implements. The
 * generic class adds a settings model and puts an IsActive gate in front of PurchaseItem and
 * SubscriptionItem. Subclasses supply only the Inner methods, which run only when the settings are
 * active.
 */
using Sellerix.Purchases.Global.Common.Enums;

namespace Sellerix.Purchases.Common.Models;

public abstract class AbstractPurchase(
	string data,
	string packageId,
	float price,
	string fullPrice,
	LanguageCodeType language)
{
	/// <summary>
	/// Leaves every property null, zero or default; a subclass built this way has no receipt data
	/// to validate.
	/// </summary>
	protected AbstractPurchase() : this(null, null, 0, null, default)
	{
	}

	public abstract PurchaseSystemType PurchaseType { get; }

	public abstract bool PurchaseItem(out List<string> res, out string transactionId, out string responseData);

	public abstract bool AcknowledgeItem();

	public abstract bool SubscriptionItem(out List<string> res, out DateTime expiredDate, out string responseData);

	public abstract DateTime SubscriptionExpirationDate(string responseData);

	public string PackageId { get; private set; } = packageId;

	public LanguageCodeType Language { get; private set; } = language;

	public long OrderId { get; set; }

	public string Data { get; private set; } = data;
	
	public float Price { get; private set; } = price;

	public string FullPrice { get; private set; } = fullPrice;

	protected virtual bool IsStaticResources { get; } = true;

	public override string ToString()
	{
		return $"Data: '{Data}', Price: '{Price}', PackageId: '{PackageId}'";
	}
}

public abstract class AbstractPurchase<T>(
	string data,
	string packageId,
	float price,
	string fullPrice,
	LanguageCodeType language,
	T settingModel)
	: AbstractPurchase(data, packageId, price, fullPrice, language) where T : SettingsModel
{
	/// <summary>
	/// This passes a null settings model, so SettingsModel must be assigned through its protected
	/// setter before PurchaseItem or SubscriptionItem runs, because both read IsActive first.
	/// </summary>
	protected AbstractPurchase() : this(null, null, 0, null, default, default)
	{
	}

	protected T SettingsModel { get; set; } = settingModel;

	public override bool PurchaseItem(out List<string> res, out string transactionId, out string responseData)
	{
		if (!SettingsModel.IsActive)
		{
			// An inactive store returns false with one message naming the concrete type, for
			// example "Android is not active.", and never reaches PurchaseItemInner.
			res = [$"{GetType().Name} is not active."];
			responseData = null;
			transactionId = null;
			return false;
		}

		return PurchaseItemInner(out res, out transactionId, out responseData);
	}

	protected abstract bool PurchaseItemInner(out List<string> res, out string transactionId, out string responseData);

	public override bool SubscriptionItem(out List<string> res, out DateTime expiredDate, out string responseData)
	{
		if (!SettingsModel.IsActive)
		{
			res = [$"{GetType().Name} is not active."];
			responseData = null;
			// Out parameters must be assigned, so the inactive path reports the current local time
			// as the expiry.
			expiredDate = DateTime.Now;
			return false;
		}

		return SubscriptionItemInner(out res, out expiredDate, out responseData);
	}

	protected abstract bool SubscriptionItemInner(out List<string> res, out DateTime expiredDate, out string responseData);
}
