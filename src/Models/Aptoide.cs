/*
 * Validates purchase receipts for a store that signs them with RSA, without calling any remote
 * service. The receipt is parsed with JObject through the same three nested layers as the Google
 * Play flow, using the keys TransactionID, Payload, json and signature. Package name, product id
 * and purchase state are checked first; then the signature over the raw json string is verified
 * with SHA-1 against the public key from settings. Acknowledgement always reports success and
 * subscriptions get a fixed seven-day expiry.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sellerix.Purchases.Common.Common;
using Sellerix.Purchases.Global.Common.Enums;

namespace Sellerix.Purchases.Common.Models;

public class Aptoide(
	string data,
	string resourcePackage,
	float price,
	string fullPrice,
	LanguageCodeType language,
	AptoideSettingModel aptoideSettingModel,
	ILogger logger)
	: AbstractPurchase<AptoideSettingModel>(data, resourcePackage, price, fullPrice, language, aptoideSettingModel)
{
	private ILogger _logger = logger;
	/// <summary>
	/// Built from SettingsModel.PublicKey on first use and reused afterwards.
	/// </summary>
	private RSACryptoServiceProvider _provider;

	private RSACryptoServiceProvider Provider
	{
		get
		{
			if (_provider != null)
				return _provider;

			_provider = PEMKeyLoader.CryptoServiceProviderFromPublicKeyInfo(SettingsModel.PublicKey);
			return _provider;
		}
	}

	private bool Verify(string itemId, string message, out List<string> res, out string transactionId, out string responseData)
	{
		transactionId = null;
		res = [];

		responseData = message;

		try
		{
			var receipt = JObject.Parse(message);

			_logger.LogWarning("Start aptoide purchase, ");

			// Assigned before any check, so the caller still receives the transaction id when a
			// later check fails.
			transactionId = receipt["TransactionID"].ToString();
			
			var payload = JObject.Parse(receipt["Payload"].ToString());
			var purchase = JObject.Parse(payload["json"].ToString());

			// packageName
			var pPackageName = purchase["packageName"].ToString();
			// Double quotes and surrounding whitespace are removed before comparing with the
			// configured bundle id.
			var packageName = pPackageName.Replace("\"", "").Trim();
			if (packageName != SettingsModel.BundleId)
			{ 
				res.Add($"Purchase Android packageName check failed: packageName={purchase["packageName"]}, parsedpackageName={packageName}, itemId={SettingsModel.BundleId}");
				return false;
			}
			_logger.LogWarning("Check packageName " + packageName);

			// productId
			var pProductId = purchase["productId"].ToString();
			var productId = pProductId.Replace("\"", "").Trim();
			if (productId != itemId)
			{ 
				res.Add($"Purchase Aptoide product id check failed: productId={purchase["productId"]}, parsedProductId={productId}, itemId={itemId}");
				return false;
			}

			// purchaseState
			var purchaseState = (AptoidePurchaseStatus)purchase["purchaseState"].ToObject<int>();
			if (purchaseState != AptoidePurchaseStatus.BILLING_RESPONSE_RESULT_OK)
			{ 
				res.Add($"Purchase Aptoide purchaseState check failed: purchaseState={purchase["purchaseState"]}, purchaseState={purchaseState}, description={purchaseState}");
				return false;
			}

			// Invalid base64 throws a FormatException, which is caught below.
			var signature = Convert.FromBase64String(payload["signature"].ToString());

			// The signature covers this exact string as received, so it must not be re-serialized
			// before hashing or a valid receipt would fail.
			var data = payload["json"].ToString();

			byte[] dataBytes = Encoding.UTF8.GetBytes(data);

			// Verify signature
			var result = Provider.VerifyData(dataBytes, new SHA1Managed(), signature);

			// res is null on this path whether or not the signature matched, so a signature
			// mismatch returns false with no message.
			res = null;
			return result;
		}
		catch (Exception exception)
		{
			res.Add("Purchase Aptoide exception : message=" + exception.Message + ", stackTrace=" + exception.StackTrace);
			res.Add("Purchase Aptoide exception. Input parameters: message=" + message);
			return false;
		}
	}

	protected override bool PurchaseItemInner(out List<string> res, out string transactionId, out string responseData)
		=> Verify(PackageId, Data, out res, out transactionId, out responseData);
		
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

	/// <summary>
	/// Nothing to confirm with the store, so acknowledgement always succeeds.
	/// </summary>
	public override bool AcknowledgeItem() => true;

	public override PurchaseSystemType PurchaseType => PurchaseSystemType.Aptoide;
}
