/*
 * Android acknowledgement states, with values 0 and 1, each carrying a readable Description
 * attribute.
 */
using System.ComponentModel;

namespace Sellerix.Purchases.Common.Models;

internal enum AndroidAcknowledgementStatus
{
    [Description("Not Acknowledged")]
    NotAcknowledged = 0,

    [Description("Acknowledged")]
    Acknowledged = 1
}
