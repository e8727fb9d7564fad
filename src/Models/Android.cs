/*
 * Validates Google Play in-app purchase receipts and acknowledges them through the Android
 * Publisher API. The receipt in Data is JSON nested three deep: an outer object whose Payload is a
 * JSON string, which holds a Json string with the actual purchase fields. Verify checks package
 * name, product id, purchase state and token locally, then asks the Publisher API for the purchase
 * and takes its order id as the transaction id. AcknowledgeItem parses the same receipt and
 * acknowledges the purchase unless the API already reports it acknowledged. Subscriptions are not
 * queried; they get a fixed seven-day expiry.
 */
using System;
using System.Collections.Generic;
using Google.Apis.AndroidPublisher.v3;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sellerix.Purchases.Common.Common;
using Sellerix.Purchases.Global.Common.Enums;

namespace Sellerix.Purchases.Common.Models;

public class Android(
	string data,
	string resourcePackage,
	float price,
	string fullPrice,
	LanguageCodeType language,
	AndroidSettingsModel androidSettingsModel,
	ILogger logger)
	: AbstractPurchase<AndroidSettingsModel>(data, resourcePackage, price, fullPrice, language, androidSettingsModel)
{
	/// <summary>
	/// Created on first access to AndroidPublisher and reused for the life of this instance.
	/// </summary>
	private AndroidPublisherService _androidPublisher;
	private readonly ILogger _logger = logger;

	private AndroidPublisherService AndroidPublisher
	{
		get
		{
			if (_androidPublisher != null)
				return _androidPublisher;

			// The service account JSON from settings becomes a credential scoped to the Android
			// Publisher API; the bundle id doubles as the application name sent with requests.
			_androidPublisher = new AndroidPublisherService(new Google.Apis.Services.BaseClientService.Initializer
			{
				HttpClientInitializer = Google.Apis.Auth.OAuth2.GoogleCredential
					.FromJson(SettingsModel.GoogleServiceAccount)
					.CreateScoped(AndroidPublisherService.Scope.Androidpublisher),
				ApplicationName = SettingsModel.BundleId,
			});

			return _androidPublisher;
		}
	}

	/// <summary>
	/// Outer receipt layer; Payload is not an object but a string that must be deserialized again.
	/// </summary>
	public class ReceiptData
	{
		public string Payload { get; set; }
		public string Store { get; set; }
		public string TransactionID { get; set; }
	}

	/// <summary>
	/// Innermost purchase record; Newtonsoft matches property names case-insensitively by default,
	/// so camelCase keys such as packageName bind here.
	/// </summary>
	public class ReceiptDataPayloadData
	{
		public string OrderId { get; set; }
		public string PackageName { get; set; }
		public string ProductId { get; set; }
		public long PurchaseTime { get; set; }
		public int PurchaseState { get; set; }
		public string PurchaseToken { get; set; }
		public int Quantity { get; set; }
		public bool Acknowledged { get; set; }
	}

	/// <summary>
	/// Middle layer; Json is the purchase record as a string. Signature is parsed but not checked
	/// in this class.
	/// </summary>
	public class ReceiptDataPayload
	{
		public string Json { get; set; }
		public string Signature { get; set; }
	}

	/// <summary>
	/// Returns true only if every local check passes and the Publisher API reports the purchase as
	/// purchased. res starts with a trace line and collects a reason for each failure; responseData
	/// holds the raw message unless the API call is reached, when it is replaced by a summary text.
	/// </summary>
	public bool Verify(string itemId, string message, out List<string> res, out string transactionId, out string responseData)
	{
		transactionId = null;
		res = [];

		responseData = message;

		_logger.LogInformation($"[AndroidPurchase] Verify(itemId = {itemId}, data = {message})");

		res.Add($"[AndroidPurchase] Verify(itemId = {itemId}, data = {message})");

		try
		{
			// A malformed layer, or a missing Payload or Json, throws here or on the next
			// deserialize and is turned into a false result by the catch below.
			var messageVM = JsonConvert.DeserializeObject<ReceiptData>(message);
			_logger.LogInformation("[AndroidPurchase] Verify(): data = " + JsonConvert.SerializeObject(messageVM, Formatting.Indented));
			_logger.LogInformation("[AndroidPurchase] TransactionId = " + messageVM.TransactionID);
			_logger.LogInformation("[AndroidPurchase] Store = " + messageVM.Store);

			var messagePayloadVM = JsonConvert.DeserializeObject<ReceiptDataPayload>(messageVM.Payload);
			_logger.LogInformation($"[AndroidPurchase] Verify(): payload = {messagePayloadVM}");

			var messagePayloadJsonVM = JsonConvert.DeserializeObject<ReceiptDataPayloadData>(messagePayloadVM.Json);
			_logger.LogInformation($"[AndroidPurchase] Verify(): payload.json = {messagePayloadJsonVM}");

			var packageName = messagePayloadJsonVM.PackageName;
			_logger.LogInformation("[AndroidPurchase] Verify(): packageName = " + packageName);
			// The receipt must belong to the configured app; a receipt from another package fails
			// before any API call.
			if (packageName != SettingsModel.BundleId)
			{
				_logger.LogInformation($"[AndroidPurchase] Verify(): Purchase Android packageName check failed(packageName = {packageName}, bundleId = {SettingsModel.BundleId})");
				res.Add($"Purchase Android packageName check failed: packageName={messagePayloadJsonVM.PackageName}, parsedpackageName={packageName}, itemId={SettingsModel.BundleId}");
				return false;
			}

			var productId = messagePayloadJsonVM.ProductId;
			_logger.LogInformation("[AndroidPurchase] Verify(): productId = " + productId);
			// itemId is PackageId when called through PurchaseItem, so the store product id must
			// equal the purchase's PackageId exactly.
			if (productId != itemId)
			{
				_logger.LogInformation($"[AndroidPurchase] Verify(): Purchase Android product id check failed(productId = {productId}, itemId = {itemId})");
				res.Add($"Purchase Android product id check failed: productId={messagePayloadJsonVM.ProductId}, parsedProductId={productId}, itemId={itemId}");
				return false;
			}

			// The raw integer is cast without range checking; any value other than Purchased,
			// including unknown numbers, fails the check.
			var androidPurchaseStatus = (AndroidPurchaseStatus)messagePayloadJsonVM.PurchaseState;
			_logger.LogInformation($"[AndroidPurchase] Verify(): purchaseState = {androidPurchaseStatus}");
			if (androidPurchaseStatus != AndroidPurchaseStatus.Purchased)
			{
				_logger.LogInformation($"[AndroidPurchase] Verify(): purchaseState is not valid");
				res.Add($"Purchase Android purchaseState check failed: purchaseState={messagePayloadJsonVM.PurchaseState}, purchaseState={androidPurchaseStatus}, description={androidPurchaseStatus}");
				return false;
			}

			var purchaseToken = messagePayloadJsonVM.PurchaseToken;
			_logger.LogInformation("[AndroidPurchase] Verify(): purchaseToken = " + purchaseToken);
			// A null or empty token fails here, before the API call that would need it.
			if (string.IsNullOrEmpty(purchaseToken))
			{
				_logger.LogInformation($"[AndroidPurchase] Verify(): Purchase Android purchaseToken check failed(productId = {productId}, itemId = {itemId})");
				res.Add($"Purchase Android purchaseToken check failed: productId={messagePayloadJsonVM.ProductId}, parsedProductId={productId}, itemId={itemId}");
				return false;
			}

			// We will check purchaseToken again for AndroidPublisherService.Purchases.Products (InApp).
			var resultPurchases = AndroidPublisher.Purchases.Products.Get(packageName, productId, purchaseToken).Execute();

			// Local checks can be forged in the receipt, so the result depends only on the state
			// returned by the Publisher API.
			bool result;
			if (resultPurchases.PurchaseState == (int)AndroidPurchaseStatus.Purchased)
			{
				// The transaction id comes from the API's OrderId, not from the receipt's
				// TransactionID field.
				transactionId = resultPurchases.OrderId;
				responseData = $"Purchase validated successfully. Order ID: {resultPurchases.OrderId}";
				result = true;
			}
			else
			{
				responseData = "Purchase validation failed. Purchase state is not completed.";
				result = false;
			}

			_logger.LogInformation($"[AndroidPurchase] Verify(): Provider.VerifyData = {result}");
			return result;
		}
		catch (Exception ex)
		{
			// Parse errors and API errors alike end here: the method returns false and res gets
			// the exception text plus the original input message.
			_logger.LogInformation("[AndroidPurchase] Verify(): Purchase Android exception : message=" + ex.Message + ", stackTrace=" + ex.StackTrace);
			res.Add("Purchase Android exception : message=" + ex.Message + ", stackTrace=" + ex.StackTrace);
			res.Add("Purchase Android exception. Input parameters: message=" + message);
			return false;
		}
	}

	/// <summary>
	/// Verifies the stored receipt against the stored PackageId.
	/// </summary>
	protected override bool PurchaseItemInner(out List<string> res, out string transactionId, out string responseData)
		=> Verify(PackageId, Data, out res, out transactionId, out responseData);

	protected override bool SubscriptionItemInner(out List<string> res, out DateTime expiredDate, out string responseData)
	{
		// No receipt or API lookup for subscriptions; res and responseData stay null.
		res = null;
		responseData = null;
		expiredDate = SubscriptionExpirationDate(responseData);

		return true;
	}

	public override DateTime SubscriptionExpirationDate(string responseData)
	{
		// Counts from local midnight: called at 15:30 on the 10th, it returns 00:00 on the 17th.
		var dt = DateTime.Now;
		return dt.Date.AddDays(7);
	}

	/// <summary>
	/// Performs no package, product or state checks; it trusts the fields in Data and sends them to
	/// the API. Any exception, including parse errors, yields false.
	/// </summary>
	public override bool AcknowledgeItem()
	{
		try
		{
			var messageVM = JsonConvert.DeserializeObject<ReceiptData>(Data);

			var messagePayloadVM = JsonConvert.DeserializeObject<ReceiptDataPayload>(messageVM.Payload);
			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): payload = {messagePayloadVM}");

			var messagePayloadJsonVM = JsonConvert.DeserializeObject<ReceiptDataPayloadData>(messagePayloadVM.Json);
			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): payload.json = {messagePayloadJsonVM}");

			var packageName = messagePayloadJsonVM.PackageName;
			_logger.LogInformation("[AndroidPurchase] Verify(): packageName = " + packageName);

			var productId = messagePayloadJsonVM.ProductId;
			_logger.LogInformation("[AndroidPurchase] Verify(): productId = " + productId);

			var purchaseState = messagePayloadJsonVM.PurchaseState;
			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): purchaseState = {purchaseState}");

			var purchaseToken = messagePayloadJsonVM.PurchaseToken;
			_logger.LogInformation("[AndroidPurchase] Verify(): purchaseToken = " + purchaseToken);

			var resultPurchases = AndroidPublisher.Purchases.Products.Get(packageName, productId, purchaseToken).Execute();

			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): acknowledgementState = {resultPurchases.AcknowledgementState}");
			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): consumptionState = {resultPurchases.ConsumptionState}");
			// Already acknowledged purchases return true without a second acknowledge request.
			if (resultPurchases.AcknowledgementState == (int)AndroidAcknowledgementStatus.Acknowledged)
				return true;

			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): acknowledgementState before acknowledge = {resultPurchases.AcknowledgementState}");
			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): consumptionState before acknowledge = {resultPurchases.ConsumptionState}");
			_logger.LogInformation($"[AndroidPurchase] AcknowledgeItem(): purchaseState before acknowledge = {resultPurchases.PurchaseState}");

			var resInventoryItemValidate = AndroidPublisher.Purchases.Products.Acknowledge(
				new Google.Apis.AndroidPublisher.v3.Data.ProductPurchasesAcknowledgeRequest(),
				packageName,
				productId,
				purchaseToken).Execute();

			// The acknowledge call yields a string; null or empty counts as success, anything else
			// is logged as a failure.
			if (string.IsNullOrEmpty(resInventoryItemValidate))
				return true;

			_logger.LogInformation("[AndroidPurchase] AcknowledgeItem(): Acknowledge Android failed : result=" + resInventoryItemValidate);
			return false;
		}
		catch (Exception ex)
		{
			_logger.LogInformation("[AndroidPurchase] AcknowledgeItem(): Acknowledge Android exception : message=" + ex.Message + ", stackTrace=" + ex.StackTrace);
			return false;
		}
	}

	public override PurchaseSystemType PurchaseType => PurchaseSystemType.Android;
}
