namespace Sellerix.Configuration.Interfaces;

/// <summary>
/// A settings model bound from the configuration section that SectionName names.
/// </summary>
public interface IConfigurationModel
{
    string SectionName { get; }
}
