/*
 * Read-only queries over Settings rows. Each query runs with change tracking off, so the objects
 * it returns are not watched by the context. Create, update and delete come from the generic base
 * repository.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class SettingsRepository(OnlineEducationContext context) : CrudRepository<Settings>(context), ISettingsRepository
{
    /// <summary>
    /// More than one row may be active. The row with the latest UpdatedAt is returned, or null when
    /// no row is active.
    /// </summary>
    public async Task<Settings?> GetActiveSettingsAsync() =>
        await Set.AsNoTracking().Where(s => s.IsActive).OrderByDescending(s => s.UpdatedAt).FirstOrDefaultAsync();

    public async Task<IEnumerable<Settings>> GetByPlatformNameAsync(string platformName) =>
        await Set.AsNoTracking().Where(s => s.PlatformName == platformName).ToListAsync();

    public async Task<IEnumerable<Settings>> GetByInstitutionNameAsync(string institutionName) =>
        await Set.AsNoTracking().Where(s => s.InstitutionName == institutionName).ToListAsync();
}
