/*
 * Language codes handed to purchase systems; En is the only member.
 */
namespace Sellerix.Purchases.Global.Common.Enums;

public enum LanguageCodeType
{
	En
}
