/*
 * Lists the tests of one module without change tracking. Inactive tests are included because
 * IsActive is not filtered.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class TestRepository(OnlineEducationContext context) : CrudRepository<Test>(context), ITestRepository
{
    public async Task<IEnumerable<Test>> GetByModuleIdAsync(Guid moduleId) =>
        await Set.AsNoTracking().Where(t => t.ModuleId == moduleId).ToListAsync();
}
