/*
 * Lists the pages under one study material content row, untracked. No ordering is applied, so the
 * pages come back in whatever order the database returns.
 */
using DataLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Models;

namespace DataLayer.Services;

public class StudyMaterialPageRepository(OnlineEducationContext context) : CrudRepository<StudyMaterialPage>(context), IStudyMaterialPageRepository
{
    public async Task<IEnumerable<StudyMaterialPage>> GetByContentIdAsync(Guid contentId) =>
        await Set.AsNoTracking().Where(p => p.StudyMaterialContentId == contentId).ToListAsync();
}
