/*
 * Settings for each purchase system, each with IsActive; Android adds a bundle id and Google
 * service account, Aptoide a bundle id and public key.
 */
namespace Sellerix.Purchases.Common.Models;

public class SettingsModel
{
	public bool IsActive { get; set; }
}

public class AndroidSettingsModel : SettingsModel
{
	public string BundleId { get; set; }

	public string GoogleServiceAccount { get; set; }
}

public class AptoideSettingModel : SettingsModel
{
	public string BundleId { get; set; }

	public string PublicKey { get; set; }
}

public class FreeSettingModel : SettingsModel
{
}

public class IOsSettingsModel : SettingsModel
{
}
