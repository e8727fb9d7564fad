/*
 * Names each purchase system; FyberIos and FyberAndroid identify the two Fyber subclasses.
 */
namespace Sellerix.Purchases.Global.Common.Enums;

public enum PurchaseSystemType
{
	Android,
	Aptoide,
	Free,
	Fyber,
	FyberAndroid,
	FyberIos
}
