/*
 * Finds study materials by part of a title or by module, without change tracking.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class StudyMaterialRepository(OnlineEducationContext context) : CrudRepository<StudyMaterial>(context), IStudyMaterialRepository
{
    /// <summary>
    /// A title matches when it contains the text anywhere, e.g. "Algebra" matches "Linear Algebra
    /// Basics".
    /// </summary>
    public async Task<IEnumerable<StudyMaterial>> GetByTitleAsync(string title) =>
        await Set.AsNoTracking().Where(m => m.Title.Contains(title)).ToListAsync();

    public async Task<IEnumerable<StudyMaterial>> GetByModuleIdAsync(Guid moduleId) =>
        await Set.AsNoTracking().Where(m => m.ModuleId == moduleId).ToListAsync();
}
