/*
 * Binds the configuration section named by SectionKey, which SectionName returns unchanged. It
 * holds a required flag for free purchases and four optional, nullable per-store settings objects,
 * with Free explicitly defaulting to null.
 */
using Sellerix.Configuration.Interfaces;
using Sellerix.Purchases.Common.Models;
using System.ComponentModel.DataAnnotations;

namespace Sellerix.Purchases.Web.Area.Areas.Purchase;

public class PurchasesConfiguration : IConfigurationModel
{
    public const string SectionKey = "Purchases";
    public string SectionName => SectionKey;

    [Required]
    public bool IsFreePurchasesOn { get; set; }

    public AndroidSettingsModel? Android { get; set; }

    public IOsSettingsModel? IOs { get; set; }

    public AptoideSettingModel? Aptoide { get; set; }

    public FreeSettingModel? Free { get; set; } = null;
}
