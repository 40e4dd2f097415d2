/*
 * Adds settings lookups: the active settings row, and rows by platform or institution name.
 */
using Models;

namespace DataLayer.Interfaces;

public interface ISettingsRepository : ICrudRepository<Settings>
{
    Task<Settings?> GetActiveSettingsAsync();
    Task<IEnumerable<Settings>> GetByPlatformNameAsync(string platformName);
    Task<IEnumerable<Settings>> GetByInstitutionNameAsync(string institutionName);
}
