/*
 * Untracked module reads by title substring or course id; an empty title matches every module.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class ModuleRepository(OnlineEducationContext context) : CrudRepository<Module>(context), IModuleRepository
{
    public async Task<IEnumerable<Module>> GetByTitleAsync(string title) =>
        await Set.AsNoTracking().Where(m => m.Title.Contains(title)).ToListAsync();

    public async Task<IEnumerable<Module>> GetByCourseIdAsync(Guid courseId) =>
        await Set.AsNoTracking().Where(m => m.CourseId == courseId).ToListAsync();
}
