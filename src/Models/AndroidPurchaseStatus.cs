/*
 * Android purchase states numbered 0 to 2, each mapped to a readable label through its Description
 * attribute.
 */
using System.ComponentModel;

namespace Sellerix.Purchases.Common.Models;

internal enum AndroidPurchaseStatus
{
    [Description("Purchased")]
    Purchased = 0,

    [Description("Canceled")]
    Cancelled = 1,

    [Description("Pending")]
    Pending = 2
}
