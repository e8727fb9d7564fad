using System.ComponentModel;

namespace Sellerix.Purchases.Common.Models;

/// <summary>
/// Member names keep the BILLING_RESPONSE_RESULT_ form as they stand. Each Description repeats the
/// comment above it as readable text.
/// </summary>
internal enum AptoidePurchaseStatus
{
    /// <summary>
    /// Only this value means success. Because it is 0 it is also the default, so an unset status
    /// reads as OK.
    /// </summary>
    [Description("Success")]
    BILLING_RESPONSE_RESULT_OK = 0,

    // User pressed back or canceled a dialog
    [Description("User pressed back or canceled a dialog")]
    BILLING_RESPONSE_RESULT_USER_CANCELED = 1,

    // Network connection is down
    [Description("Network connection is down")]
    BILLING_RESPONSE_RESULT_SERVICE_UNAVAILABLE = 2,

    // Billing API version is not supported for the type requested
    [Description("Billing API version is not supported for the type requested")]
    BILLING_RESPONSE_RESULT_BILLING_UNAVAILABLE = 3,

    // Requested product is not available for purchase
    [Description("Requested product is not available for purchase")]
    BILLING_RESPONSE_RESULT_ITEM_UNAVAILABLE = 4,

    // Invalid arguments provided to the API.
    // This error can also indicate that the application was not correctly signed or properly set up for In-app Billing in Aptoide or does not have the necessary permissions in its manifest  
    [Description("Invalid arguments provided to the API. This error can also indicate that the application was not correctly signed or properly set up for In-app Billing in Aptoide, or does not have the necessary permissions in its manifest")]
    BILLING_RESPONSE_RESULT_DEVELOPER_ERROR = 5,

    // Fatal error during the API action
    [Description("Fatal error during the API action")]
    BILLING_RESPONSE_RESULT_ERROR = 6,

    // Failure to purchase since item is already owned
    [Description("Failure to purchase since item is already owned")]
    BILLING_RESPONSE_RESULT_ITEM_ALREADY_OWNED = 7,

    // Failure to consume since item is not owned
    [Description("Failure to consume since item is not owned")]
    BILLING_RESPONSE_RESULT_ITEM_NOT_OWNED = 8
}
