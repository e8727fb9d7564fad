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
	Global.Common.Enums.LanguageCodeType language,
	AptoideSettingModel aptoideSettingModel,
	ILogger logger)
	: AbstractPurchase<AptoideSettingModel>(data, resourcePackage, price, fullPrice, language, aptoideSettingModel)
{
	private ILogger _logger = logger;
	private RSACryptoServiceProvider _provider;

	private RSACryptoServiceProvider Provider
	{
		get
		{
			if (_provider != null)
				return _provider;

			var provider = PEMKeyLoader.CryptoServiceProviderFromPublicKeyInfo(SettingsModel.PublicKey);

			var publicKeyNew = provider.ToXmlString(false);

			_provider = provider;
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
			var obj = JObject.Parse(message);

			_logger.LogWarning("Start aptoide purchase, ");

			transactionId = obj["TransactionID"].ToString();
			
			var obj2 = JObject.Parse(obj["Payload"].ToString());
			var obj3 = JObject.Parse(obj2["json"].ToString());

			// packageName
			var pPackageName = obj3["packageName"].ToString();
			var packageName = pPackageName.Replace("\"", "").Trim();
			if (packageName != SettingsModel.BundleId)
			{ 
				res.Add($"Purchase Android packageName check failed: packageName={obj3["packageName"]}, parsedpackageName={packageName}, itemId={SettingsModel.BundleId}");
				return false;
			}
			_logger.LogWarning("Check packageName " + packageName);

			// productId
			var pProductId = obj3["productId"].ToString();
			var productId = pProductId.Replace("\"", "").Trim();
			if (productId != itemId)
			{ 
				res.Add($"Purchase Aptoide product id check failed: productId={obj3["productId"]}, parsedProductId={productId}, itemId={itemId}");
				return false;
			}

			// purchaseState
			var purchaseState = (AptoidePurchaseStatus)obj3["purchaseState"].ToObject<int>();
			if (purchaseState != AptoidePurchaseStatus.BILLING_RESPONSE_RESULT_OK)
			{ 
				res.Add($"Purchase Aptoide purchaseState check failed: purchaseState={obj3["purchaseState"]}, purchaseState={purchaseState}, description={purchaseState}");
				return false;
			}

			var signature = Convert.FromBase64String(obj2["signature"].ToString());

			var data = obj2["json"].ToString();

			var enc = new System.Text.UTF8Encoding();

			byte[] dataBytes = enc.GetBytes(data);

			// Verify signature
			var result = Provider.VerifyData(dataBytes, new SHA1Managed(), signature);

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

	public override bool AcknowledgeItem() => true;

	public override PurchaseSystemType PurchaseType => PurchaseSystemType.Aptoide;
}
